/*
 * Works out the plan layout of one straight handrail run between two picked points, with no CAD
 * calls. It produces posts, rail and kick pieces, glass panels and connector parts. Build cleans
 * up the input and finds the run direction and its perpendicular. It then settles heights and post
 * pitch, spaces the posts evenly, and passes shared lists to private helpers that append rail
 * pieces, kick pieces, glass and connectors. SplitStock cuts each straight length into stock
 * pieces. FOH runs get no mid or kick rail, a pitch capped at 1100 and glass infill; other runs
 * get sleeve, elbow and kick-clamp joints. The two Format methods turn a result into short status
 * text.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using NorbeZa.Support;

namespace NorbeZa.Talnevel
{
    /// <summary>
    /// Layout math only (no CAD). CHS + pierced plates; Fastec toughened glass for FOH.
    /// </summary>
    public static class TalnevelCalculator
    {
        /// <summary>
        /// Used as the maximum post centres for non-FOH runs when the input value is not above
        /// MinRunMm. FOH falls back to 1100 instead.
        /// </summary>
        public const double DefaultMaxCentresMm = 1500.0;
        public const double DefaultDeckMm = 38.0;
        public const double DefaultFloorBoardGapMm = 3.0;
        /// <summary>
        /// Only used when the set-down worked out in Build comes out below 1 mm.
        /// </summary>
        public const double DefaultBeamSetDownMm = 41.0;
        public const double BeamBoltDiameterMm = 10.0;
        /// <summary>Bolt hole ±1 mm both sides → slot / cut = bolt + 2.</summary>
        public const double BeamBoltHoleToleranceMm = 2.0;
        /// <summary>Depth of plate into the top rail for ≥50 mm end grip.</summary>
        public const double BeamBoltGripIncreaseMm = 50.0;
        public const double DefaultRailHeightMm = 1088.0;
        public const double DefaultMidRailHeightMm = 588.0;
        public const double DefaultKickHeightMm = 150.0;
        public const double DefaultKickThicknessMm = 6.0;
        public const double DefaultTubeStockMm = 6500.0;
        public const double DefaultKickStockMm = 3000.0;
        public const double DefaultLoopReturnMm = 150.0;
        /// <summary>
        /// Besides the post inset at an end without a loop, Build uses this as the floor a user
        /// rail height must exceed.
        /// </summary>
        public const double EndInsetNoLoopMm = 100.0;
        /// <summary>
        /// Besides the post inset at a looped end, this is the minimum kick stock length and the
        /// lower bound for a reset mid-rail height.
        /// </summary>
        public const double EndInsetLoopMm = 200.0;
        public const double DefaultBasePlateThicknessMm = 8.0;
        public const double PostHeightWithoutCapMm = 1130.0;
        public const double PassThroughHoleDiaMm = 35.0;
        public const double PassThroughHoleRadiusMm = PassThroughHoleDiaMm * 0.5;
        public const double DefaultPostSizeMm = 50.0;
        public const double KickSlotClearanceMm = 5.0;
        public const double KickSlotWidthMm = 13.0;
        public const double SleeveLengthMm = 89.0;
        public const double ElbowLegMm = 48.0;
        public const double KickClampAlongMm = 80.0;
        public const double KickClampHeightMm = 30.0;
        /// <summary>
        /// Runs shorter than this are rejected in Build. A user maximum pitch must also exceed it
        /// to be used.
        /// </summary>
        public const double MinRunMm = 50.0;

        /// <summary>
        /// Sleeve and elbow codes are written into connectors and quoted in Build's summary
        /// message.
        /// </summary>
        public const string SleeveCode = "16149B";
        public const string ElbowCode = "16125B";
        public const string PostCapCode = "3201502";
        public const double PostCapThicknessMm = 5.0;
        public const string KickStraightCode = "25KCB3";
        public const string KickCornerInternalCode = "25KCB1";
        public const string KickCornerExternalCode = "25KCB2";

        /// <summary>Pierced plate height (mm) for a rail bolt at the given kick segment top (mm).</summary>
        public static double KickSlotHeightMm(double kickHeightMm)
        {
            // A kick height at or below the bolt diameter falls back to 150 mm. For example, 0
            // gives 150 + 5 = 155 and 200 gives 205.
            double rail = kickHeightMm > BeamBoltDiameterMm ? kickHeightMm : DefaultKickHeightMm;
            return rail + KickSlotClearanceMm;
        }

        /// <summary>Slot center Z for a plate sitting on the floor with height <paramref name="slotHeightMm"/>.</summary>
        public static double KickSlotCenterZ(double kickBottomZ, double slotHeightMm)
        {
            // The plate stands on the floor, so its slot is at half its height. For example, a
            // floor at 0 with a 155 slot height gives 77.5.
            return kickBottomZ + slotHeightMm * 0.5;
        }

        public static TalnevelResult Build(TalnevelInput input)
        {
            // The two normalising calls run before any input field is read, so every value below
            // reflects their adjustments.
            if (input == null) throw new ArgumentNullException(nameof(input));
            input.ApplyLockedSystemDefaults();
            input.NormalizeLoopFlags();

            bool foh = input.IsFoh;
            string tubeSku = HandrailCatalog.TubeSku(input.System);
            double dx = input.X2 - input.X1;
            double dy = input.Y2 - input.Y1;
            // Only the plan (X/Y) distance counts as run length. Z1 and Z2 are averaged later into
            // the floor level.
            double totalLen = Math.Sqrt(dx * dx + dy * dy);
            if (totalLen < MinRunMm)
            {
                // This early result sets only LengthMm and Message. No posts, rails or connectors
                // are produced.
                return new TalnevelResult { LengthMm = totalLen,
                    Message = $"Run too short ({totalLen:0} mm). Pick two points ≥ {MinRunMm} mm apart." };
            }

            // (ux,uy) is the unit run direction and (px,py) is it turned 90° anticlockwise.
            // (lx,ly) is the loop side: it equals (px,py) unless LoopOutboard flips it.
            double ux = dx / totalLen;
            double uy = dy / totalLen;
            double px = -uy;
            double py = ux;
            double lx = input.LoopOutboard ? uy : -uy;
            double ly = input.LoopOutboard ? -ux : ux;

            // A user pitch is used only above 50 mm. FOH is then capped at 1100 even when the user
            // asks for more; for example, an FOH input of 1500 becomes 1100.
            double maxPitch = input.MaxPostCentresMm > MinRunMm
                ? input.MaxPostCentresMm
                : (foh ? 1100.0 : DefaultMaxCentresMm);
            if (foh && maxPitch > 1100.0)
            {
                maxPitch = 1100.0;
            }
            // Negative deck or gap values select the defaults, but zero is kept. A positive
            // BeamSetDownMm wins over deck + gap, which is 38 + 3 = 41 by default.
            double deck = input.DeckThicknessMm >= 0.0 ? input.DeckThicknessMm : DefaultDeckMm;
            double gap = input.FloorBoardGapMm >= 0.0 ? input.FloorBoardGapMm : DefaultFloorBoardGapMm;
            double setDown = input.BeamSetDownMm > 0.0 ? input.BeamSetDownMm : deck + gap;
            // Catches deck and gap both zero (sum 0), so a beam-top pick still drops by a real 41
            // mm.
            if (setDown < 1.0) setDown = DefaultBeamSetDownMm;

            // The rail height must exceed 100 mm, or the 1088 default is used.
            double railAbove = input.RailHeightAboveFflMm > EndInsetNoLoopMm ? input.RailHeightAboveFflMm : DefaultRailHeightMm;
            // FOH replaces the NORLATRA default height (1088) or 980 with its own fixed rail height.
            // Any other value the user gives is kept.
            if (foh)
            {
                // Matches within 0.5 mm, so only values at the two preset heights are swapped. A
                // user value such as 1000 stays 1000.
                if (railAbove < EndInsetNoLoopMm
                    || Math.Abs(railAbove - DefaultRailHeightMm) < 0.5
                    || Math.Abs(railAbove - 980.0) < 0.5)
                {
                    railAbove = 1075.85;
                }
            }

            // The mid rail must exceed 50 mm, or 588 is used. If it comes within 50 mm of the top
            // rail, it is reset to half the rail height, but not below 200. For example, a rail of
            // 300 with a mid of 588 gives max(200, 150) = 200.
            double midAbove = input.MidRailHeightAboveFflMm > 50.0 ? input.MidRailHeightAboveFflMm : DefaultMidRailHeightMm;
            if (midAbove >= railAbove - 50)
            {
                midAbove = Math.Max(EndInsetLoopMm, railAbove * 0.5);
            }

            // Each length falls back to its default when at or below its threshold: kick 0, tube
            // stock 500, kick stock 200, loop return 20.
            double kickH = input.KickHeightMm > 0.0 ? input.KickHeightMm : DefaultKickHeightMm;
            double tubeStock = input.TubeStockLengthMm > 500.0 ? input.TubeStockLengthMm : DefaultTubeStockMm;
            double kickStock = input.KickStockLengthMm > EndInsetLoopMm ? input.KickStockLengthMm : DefaultKickStockMm;
            double loopRet = input.LoopReturnMm > 20.0 ? input.LoopReturnMm : DefaultLoopReturnMm;
            // FOH never builds mid or kick rails, whatever the input flags say.
            bool createMid = !foh && input.CreateMidRail;
            bool createKick = !foh && input.CreateKickRail;

            // Floor level is the mean of the two picked Zs. A beam-top pick raises the deck by the
            // set-down. For example, Z1 = 0, Z2 = 10 and set-down 41 give ffl 5, deck 46 and a
            // rail at 46 + 1088 = 1134.
            double ffl = 0.5 * (input.Z1 + input.Z2);
            double deckZ = input.PickIsBeamTop ? ffl + setDown : ffl;
            double railZ = deckZ + railAbove;
            double midZ = deckZ + midAbove;
            double kickBot = deckZ;
            double kickTop = deckZ + kickH;

            double postH = foh ? 980.0 : PostHeightWithoutCapMm;
            // Posts start on top of the 8 mm base plate, not at the deck surface.
            double basePlateZ = deckZ + DefaultBasePlateThicknessMm;
            // The FOH post top is 980 above the deck. The NORLATRA post top is 1130 above the deck,
            // without the cap.
            double postTop = foh ? deckZ + postH : deckZ + PostHeightWithoutCapMm;

            // Insets pull the end posts in from the picked points. If both insets would take up
            // the whole run less 1 mm, they are dropped and the posts sit on the picks. For
            // example, a 350 mm run with two loops needs 400 ≥ 349, so both insets become 0.
            double insetStart = input.LoopAtStart ? EndInsetLoopMm : EndInsetNoLoopMm;
            double insetEnd = input.LoopAtEnd ? EndInsetLoopMm : EndInsetNoLoopMm;
            if (insetStart + insetEnd >= totalLen - 1.0)
            {
                insetStart = 0.0;
                insetEnd = 0.0;
            }

            double internalLen = totalLen - insetStart - insetEnd;
            // Gives the fewest equal bays not wider than maxPitch, and at least one. The 1e-9
            // keeps an exact multiple from gaining a bay. For example, 5000 mm with no loops
            // leaves 4800 internal; 4800/1500 = 3.2 rounds up to 4 bays of 1200, with posts at
            // 100, 1300, 2500, 3700 and 4900.
            int spaces = Math.Max(1, (int)Math.Ceiling(internalLen / maxPitch - 1e-9));
            double pitch = internalLen / spaces;

            var posts = new List<TalnevelPostStation>(spaces + 1);
            for (int i = 0; i <= spaces; i++)
            {
                // a is the distance along the run from the first picked point.
                double a = insetStart + i * pitch;
                // Only the first and last stations are ends. That flag, with FohUseCornerEnds,
                // chooses the post SKU.
                bool isEnd = i == 0 || i == spaces;
                posts.Add(new TalnevelPostStation
                {
                    Index = i,
                    X = input.X1 + ux * a,
                    Y = input.Y1 + uy * a,
                    DeckTopZ = deckZ,
                    BottomZ = basePlateZ,
                    TopZ = postTop,
                    IsEnd = isEnd,
                    ItemNumber = HandrailCatalog.PostSku(input.System, isEnd, input.FohUseCornerEnds),
                });
            }

            var first = posts[0];
            var last = posts[posts.Count - 1];
            // The kick offset is applied along (px,py), not the loop-side vector.
            double off = input.KickOffsetMm;
            // A NORLATRA run with a mid rail ends in vertical risers set in line with the run. So the
            // top and mid rail chains are lengthened by loopRet past each looped end post to meet
            // the riser.
            bool loopPlanarForCentre = !foh && createMid;
            // Rail chains run between the end posts and are stretched by loopRet only where a
            // vertical loop riser will stand.
            double chainSx = first.X;
            double chainSy = first.Y;
            double chainEx = last.X;
            double chainEy = last.Y;
            if (loopPlanarForCentre && input.LoopAtStart) { chainSx += -ux * loopRet; chainSy += -uy * loopRet; }
            if (loopPlanarForCentre && input.LoopAtEnd) { chainEx += ux * loopRet; chainEy += uy * loopRet; }

            var rails = new List<TalnevelRailSegment>();
            var kicks = new List<TalnevelKickSegment>();
            var glass = new List<TalnevelGlassPanel>();
            var conns = new List<TalnevelConnector>();

            // One set of pipes per main rail — same X/Y centre-line (no kick offset on top/mid).
            AddStockRails(rails, conns, chainSx, chainSy, chainEx, chainEy, railZ, ux, uy, tubeStock, TalnevelRailKind.Top, "top", tubeSku, addSleeves: !foh);
            if (createMid)
            {
                AddStockRails(rails, conns, chainSx, chainSy, chainEx, chainEy, midZ, ux, uy, tubeStock, TalnevelRailKind.Mid, "mid", tubeSku, addSleeves: true);
            }

            if (createKick)
            {
                // The kick line runs only between the end posts, shifted sideways by the offset.
                // Loop extensions are not applied to it.
                double k0x = first.X + px * off, k0y = first.Y + py * off;
                double k1x = last.X + px * off, k1y = last.Y + py * off;
                AddStockKicks(kicks, conns, k0x, k0y, k1x, k1y, kickBot, kickTop, ux, uy, kickStock);
            }

            if (foh)
            {
                // The top rail height bounds the glass and places the weld saddles.
                AddFohInfill(posts, glass, conns, deckZ, railZ, ux, uy, px, py);
            }

            if (loopRet > 20.0)
            {
                if (input.LoopAtStart)
                {
                    double hx = first.X, hy = first.Y;
                    // The outward direction points away from the standing length: backwards along
                    // the run at the start, forwards at the end.
                    double outUx = -ux, outUy = -uy;
                    if (loopPlanarForCentre)
                    {
                        // A non-FOH run with a mid rail gets a riser at the end of the stretched
                        // chains. Any other run gets a flat return to the loop side.
                        AddVerticalLoop(rails, conns, hx, hy, outUx, outUy, railZ, midZ, loopRet, "start", tubeSku);
                    }
                    else
                    {
                        AddLoopEnd(rails, kicks, conns, input, hx, hy, outUx, outUy, lx, ly, railZ, midZ,
                            kickBot, kickTop, off, loopRet, "start", tubeSku, foh, createMid, createKick);
                    }
                }
                if (input.LoopAtEnd)
                {
                    double hx = last.X, hy = last.Y;
                    double outUx = ux, outUy = uy;
                    if (loopPlanarForCentre)
                    {
                        AddVerticalLoop(rails, conns, hx, hy, outUx, outUy, railZ, midZ, loopRet, "end", tubeSku);
                    }
                    else
                    {
                        AddLoopEnd(rails, kicks, conns, input, hx, hy, outUx, outUy, lx, ly, railZ, midZ,
                            kickBot, kickTop, off, loopRet, "end", tubeSku, foh, createMid, createKick);
                    }
                }
            }

            // Sleeve, elbow and kick-clamp totals count connector entries. The glass clamp total
            // sums Quantity instead.
            int sleevesAdded = conns.Count(c => c.Kind == TalnevelConnectorKind.TubeSleeve);
            int elbowsAdded = conns.Count(c => c.Kind == TalnevelConnectorKind.TubeElbow
                                               || c.Kind == TalnevelConnectorKind.SmoothElbow);
            int clampsAdded = conns.Count(c => c.Kind == TalnevelConnectorKind.KickStraight
                                               || c.Kind == TalnevelConnectorKind.KickCornerInternal
                                               || c.Kind == TalnevelConnectorKind.KickCornerExternal);
            int glassClamps = conns.Where(c => c.Kind == TalnevelConnectorKind.GlassClamp)
                                   .Sum(c => c.Quantity);

            string label = foh ? "FOH Fastec" : "NORLATRA Talnevel";
            // The summary's second half depends on mode: glass and clamp counts for FOH, joint
            // counts otherwise.
            string extra = foh
                ? $"{glass.Count} glass; "
                  + $"{glassClamps}×34.3210.480.S clamp(s)"
                : $"joints: {sleevesAdded}×{SleeveCode} sleeve, "
                  + $"{elbowsAdded}×{ElbowCode} elbow, {clampsAdded} kick clamp(s)";
            // Run direction and perpendicular are returned so callers can orient parts without
            // recomputing them from the picks.
            return new TalnevelResult
            {
                LengthMm = totalLen,
                FflZ = deckZ,
                ActualPitchMm = pitch,
                SpaceCount = spaces,
                RunDirX = ux,
                RunDirY = uy,
                PerpX = px,
                PerpY = py,
                Posts = posts,
                RailSegments = rails,
                KickSegments = kicks,
                GlassPanels = glass,
                Connectors = conns,
                TopRailZ = railZ,
                MidRailZ = midZ,
                KickBottomZ = kickBot,
                KickTopZ = kickTop,
                Message = $"{label}: {posts.Count} posts @ {pitch:0.#} mm (max {maxPitch:0}); "
                          + $"{rails.Count} CHS piece(s); {kicks.Count} kick piece(s); "
                          + $"{extra}; FFL Z={deckZ:0.#}.",
            };
        }

        /// <summary>Live endpoint inset: 100 mm without end loops, 200 mm with loops.</summary>
        public static double EndInsetFor(bool loop)
        {
            // Uses the same inset choice Build makes for each end.
            return loop ? EndInsetLoopMm : EndInsetNoLoopMm;
        }

        public static string FormatLiveUpdated(TalnevelInput input, TalnevelResult layout)
        {
            if (input == null) throw new ArgumentNullException(nameof(input));
            if (layout == null) throw new ArgumentNullException(nameof(layout));
            string label = input.IsFoh ? "FOH" : "NORLATRA";
            // Pitch and FFL are rounded to whole millimetres for the status line.
            return $"Updated — {label} {layout.Posts.Count} posts @ {layout.ActualPitchMm:0} mm · "
                   + $"FFL {layout.FflZ:0} · {layout.RailSegments.Count} CHS. Still linked.";
        }

        public static string FormatLivePreview(TalnevelResult layout)
        {
            // A normal Build result always has at least two posts, since there are spaces + 1
            // stations and spaces ≥ 1. A lower count means the short-run result, whose Message is
            // shown instead.
            if (layout.Posts.Count >= 2)
            {
                return $"This run → {layout.Posts.Count} posts @ {layout.ActualPitchMm:0} mm  ·  "
                       + $"{layout.RailSegments.Count} CHS · {layout.KickSegments.Count} kick.";
            }
            return string.IsNullOrWhiteSpace(layout.Message) ? "Run too short." : layout.Message;
        }

        private static void AddStockRails(List<TalnevelRailSegment> rails, List<TalnevelConnector> connectors,
            double x0, double y0, double x1, double y1, double z, double ux, double uy,
            double stockMm, TalnevelRailKind kind, string label, string itemNumber, bool addSleeves)
        {
            // Pieces are laid along (ux,uy) from (x0,y0), so the chain must lie along the run
            // direction. Chains under 10 mm add nothing.
            double dx = x1 - x0, dy = y1 - y0;
            double len = Math.Sqrt(dx * dx + dy * dy);
            if (len < BeamBoltDiameterMm) return;

            var lens = SplitStock(len, stockMm);
            for (int i = 0; i < lens.Count; i++)
            {
                var seg = lens[i];
                double a = seg.Item1, b = seg.Item2;
                // Index follows the shared list's count, so numbering carries on across top, mid
                // and loop pieces.
                rails.Add(new TalnevelRailSegment
                {
                    Kind = kind,
                    Index = rails.Count,
                    X0 = x0 + ux * a,
                    Y0 = y0 + uy * a,
                    Z0 = z,
                    X1 = x0 + ux * b,
                    Y1 = y0 + uy * b,
                    Z1 = z,
                    LengthMm = b - a,
                    ItemNumber = itemNumber,
                });

                // A sleeve goes at each joint between consecutive pieces, never after the last
                // one. For example, an 8000 mm chain on 6500 stock gives pieces 0–6500 and
                // 6500–8000, with one sleeve at 6500.
                if (addSleeves && i < lens.Count - 1)
                {
                    double j = b;
                    connectors.Add(new TalnevelConnector
                    {
                        Kind = TalnevelConnectorKind.TubeSleeve,
                        PartCode = SleeveCode,
                        CadName = "Sleeve Joint NORLATRA",
                        X = x0 + ux * j,
                        Y = y0 + uy * j,
                        Z = z,
                        DirX = ux, DirY = uy,
                        Quantity = 1,
                        Note = $"{label} stock splice @ {j:0} mm",
                    });
                }
            }
        }

        private static void AddStockKicks(List<TalnevelKickSegment> kicks, List<TalnevelConnector> connectors,
            double x0, double y0, double x1, double y1, double zBot, double zTop,
            double ux, double uy, double stockMm)
        {
            double dx = x1 - x0, dy = y1 - y0;
            double len = Math.Sqrt(dx * dx + dy * dy);
            // Kick lines under 10 mm add no pieces or clamps.
            if (len < BeamBoltDiameterMm) return;

            var lens = SplitStock(len, stockMm);
            for (int i = 0; i < lens.Count; i++)
            {
                var seg = lens[i];
                double a = seg.Item1, b = seg.Item2;
                kicks.Add(new TalnevelKickSegment
                {
                    Index = kicks.Count,
                    X0 = x0 + ux * a, Y0 = y0 + uy * a,
                    X1 = x0 + ux * b, Y1 = y0 + uy * b,
                    BottomZ = zBot,
                    TopZ = zTop,
                    LengthMm = b - a,
                });

                // Kick joints always get a straight clamp, with no flag to turn it off. It is
                // placed at the kick's mid-height.
                if (i < lens.Count - 1)
                {
                    double j = b;
                    connectors.Add(new TalnevelConnector
                    {
                        Kind = TalnevelConnectorKind.KickStraight,
                        PartCode = KickStraightCode,
                        CadName = "Straight Kick Plate Clamp NORLATRA",
                        X = x0 + ux * j,
                        Y = y0 + uy * j,
                        Z = 0.5 * (zBot + zTop),
                        DirX = ux, DirY = uy,
                        Quantity = 1,
                        Note = $"kick stock splice @ {j:0} mm",
                    });
                }
            }
        }

        /// <summary>Glass between posts + Fastec clamps on post faces, weld saddle on top and base cover at the floor.</summary>
        private static void AddFohInfill(List<TalnevelPostStation> posts, List<TalnevelGlassPanel> glass,
            List<TalnevelConnector> connectors, double ffl, double topZ,
            double ux, double uy, double px, double py)
        {
            // The glass starts 50 mm above the deck and stops 24.15 + 80 mm below the top rail. If
            // that leaves 50 mm or less, a height based on the 980 post top is used. For example,
            // deck 0 and rail 1075.85 give glass from 50 to 971.7.
            double glassBot = ffl + 50.0;
            double glassTop = topZ - 24.15 - KickClampAlongMm;
            if (glassTop <= glassBot + 50.0)
            {
                glassTop = ffl + 980.0 - KickClampAlongMm;
            }
            // Clamp rows sit at equal fractions of the glass height, 1/3 and 2/3 for two rows. In
            // the example above they fall at about 357.2 and 664.5.
            int clampRows = 2;
            // Each bay gets one panel and clamps on both its posts, facing into the bay. Inner
            // posts therefore collect clamps from both neighbouring bays, four per bay in all.
            for (int i = 0; i < posts.Count - 1; i++)
            {
                var a = posts[i];
                var b = posts[i + 1];
                glass.Add(new TalnevelGlassPanel
                {
                    Index = glass.Count,
                    X0 = a.X, Y0 = a.Y, X1 = b.X, Y1 = b.Y,
                    BottomZ = glassBot,
                    TopZ = glassTop,
                    ThicknessMm = 10.0,
                    ItemNumber = "GLASS-10-TOUGH",
                });

                for (int r = 1; r <= clampRows; r++)
                {
                    double frac = r / (double)(clampRows + 1);
                    double cz = glassBot + frac * (glassTop - glassBot);
                    connectors.Add(new TalnevelConnector
                    {
                        Kind = TalnevelConnectorKind.GlassClamp,
                        PartCode = "34.3210.480.S",
                        CadName = "Glass Clamp FOH",
                        X = a.X, Y = a.Y, Z = cz,
                        DirX = ux, DirY = uy, Dir2X = px, Dir2Y = py,
                        Quantity = 1,
                        Note = $"glass clamp post {a.Index} bay {i} #{r}",
                    });
                    connectors.Add(new TalnevelConnector
                    {
                        Kind = TalnevelConnectorKind.GlassClamp,
                        PartCode = "34.3210.480.S",
                        CadName = "Glass Clamp FOH",
                        X = b.X, Y = b.Y, Z = cz,
                        DirX = -ux, DirY = -uy, Dir2X = px, Dir2Y = py,
                        Quantity = 1,
                        Note = $"glass clamp post {b.Index} bay {i} #{r}",
                    });
                }
            }

            // Every post, ends included, gets one weld saddle at top-rail height and one base
            // cover at deck level.
            foreach (var post in posts)
            {
                connectors.Add(new TalnevelConnector
                {
                    Kind = TalnevelConnectorKind.WeldSaddle,
                    PartCode = "34.0140.486.S",
                    CadName = "Weld Saddle FOH",
                    X = post.X,
                    Y = post.Y,
                    Z = topZ,
                    DirX = ux, DirY = uy,
                    Quantity = 1,
                    Note = $"weld saddle post {post.Index}",
                });
                connectors.Add(new TalnevelConnector
                {
                    Kind = TalnevelConnectorKind.BaseCover,
                    PartCode = "34.1101.480.S",
                    CadName = "Base Cover FOH",
                    X = post.X,
                    Y = post.Y,
                    Z = ffl,
                    DirX = ux, DirY = uy,
                    Quantity = 1,
                    Note = $"base cover post {post.Index}",
                });
            }
        }

        /// <summary>Single vertical tube from top rail down to mid rail, with an elbow at each end.</summary>
        private static void AddVerticalLoop(List<TalnevelRailSegment> rails, List<TalnevelConnector> connectors,
            double hx, double hy, double outUx, double outUy,
            double topZ, double midZ, double loopRet, string tag, string tubeSku)
        {
            // The riser stands loopRet beyond the end post, outward. That is where Build stretched
            // the top and mid chains to end.
            double ex = hx + outUx * loopRet;
            double ey = hy + outUy * loopRet;

            void Elbow(double z, double downOrUp, string railLabel)
            {
                connectors.Add(new TalnevelConnector
                {
                    Kind = TalnevelConnectorKind.TubeElbow,
                    PartCode = ElbowCode,
                    CadName = "90 Degree Elbow NORLATRA",
                    X = ex, Y = ey, Z = z,
                    DirX = -outUx, DirY = -outUy, DirZ = 0.0,
                    Dir2X = 0.0, Dir2Y = 0.0, Dir2Z = downOrUp,
                    Quantity = 1,
                    Note = railLabel + " loop " + tag,
                });
            }

            // The top elbow turns down and the mid elbow turns up. Both face back toward the run.
            Elbow(topZ, -1.0, "top");
            Elbow(midZ, 1.0, "mid");

            // The riser fills the gap between the elbow legs. For example, a mid at 588 and a top
            // at 1088 give 636 to 1040, a 404 mm tube. Under 10 mm no riser is added, but the
            // elbows stay.
            double zLow = midZ + ElbowLegMm;
            double zHigh = topZ - ElbowLegMm;
            if (zHigh - zLow < BeamBoltDiameterMm) return;

            rails.Add(new TalnevelRailSegment
            {
                Kind = TalnevelRailKind.LoopRiser,
                Index = rails.Count,
                X0 = ex, Y0 = ey, Z0 = zLow,
                X1 = ex, Y1 = ey, Z1 = zHigh,
                LengthMm = zHigh - zLow,
                ItemNumber = tubeSku,
            });
        }

        /// <summary>
        /// End return. NORLATRA = 90 elbows + stub tubes. FOH = smooth elbow + stub tube + end cap.
        /// <paramref name="outUx"/>,<paramref name="outUy"/> is the outboard run direction (pointing away
        /// from the standing length).
        /// </summary>
        private static void AddLoopEnd(List<TalnevelRailSegment> rails, List<TalnevelKickSegment> kicks,
            List<TalnevelConnector> connectors, TalnevelInput input,
            double hx, double hy, double outUx, double outUy, double px, double py,
            double topZ, double midZ, double kickBot, double kickTop, double kickOff,
            double loopRet, string tag, string tubeSku, bool foh,
            bool createMid, bool createKick)
        {
            // Elbows sit on the end post itself, with Dir pointing outward and Dir2 along the loop
            // side.
            void Elbow(double z, string railLabel)
            {
                connectors.Add(new TalnevelConnector
                {
                    Kind = foh ? TalnevelConnectorKind.SmoothElbow : TalnevelConnectorKind.TubeElbow,
                    PartCode = foh ? "34.0610.482.S" : ElbowCode,
                    CadName = foh
                        ? "Smooth Elbow FOH"
                        : "90 Degree Elbow NORLATRA",
                    X = hx, Y = hy, Z = z,
                    DirX = outUx, DirY = outUy, Dir2X = px, Dir2Y = py,
                    Quantity = 1,
                    Note = railLabel + " loop " + tag,
                });
            }

            // px,py here carry the loop-side vector from Build, so the return runs loopRet
            // sideways from the end post.
            double ex = hx + px * loopRet;
            double ey = hy + py * loopRet;

            // Top return always comes off the main rail.
            Elbow(topZ, "top");
            rails.Add(new TalnevelRailSegment
            {
                Kind = TalnevelRailKind.LoopTop, Index = rails.Count,
                X0 = hx, Y0 = hy, Z0 = topZ,
                X1 = ex, Y1 = ey, Z1 = topZ,
                LengthMm = loopRet, ItemNumber = tubeSku,
            });
            if (foh)
            {
                // FOH return end closed with the standard FOH end cap.
                connectors.Add(new TalnevelConnector
                {
                    Kind = TalnevelConnectorKind.EndCap,
                    PartCode = "34.0850.482.S",
                    CadName = "End Cap FOH",
                    X = ex, Y = ey, Z = topZ,
                    DirX = px, DirY = py,
                    Quantity = 1,
                    Note = "end cap loop " + tag,
                });
            }

            if (createMid)
            {
                Elbow(midZ, "mid");
                rails.Add(new TalnevelRailSegment
                {
                    Kind = TalnevelRailKind.LoopMid, Index = rails.Count,
                    X0 = hx, Y0 = hy, Z0 = midZ,
                    X1 = ex, Y1 = ey, Z1 = midZ,
                    LengthMm = loopRet, ItemNumber = tubeSku,
                });
            }

            if (createKick)
            {
                // The loop side is the reverse of the run perpendicular when outboard, so the
                // offset is reversed to keep the return on the main kick line.
                double ek = input.LoopOutboard ? -kickOff : kickOff;
                // Both kick return ends move by the same sideways offset, so the return piece is
                // exactly loopRet long.
                double ax = hx + px * ek, ay = hy + py * ek;
                double bx = ex + px * ek, by = ey + py * ek;
                kicks.Add(new TalnevelKickSegment
                {
                    Index = kicks.Count,
                    X0 = ax, Y0 = ay, X1 = bx, Y1 = by,
                    BottomZ = kickBot,
                    TopZ = kickTop,
                    LengthMm = loopRet,
                });

                // An outboard loop takes the external corner clamp with Quantity 2; otherwise it
                // is the internal clamp with Quantity 1.
                bool external = input.LoopOutboard;
                connectors.Add(new TalnevelConnector
                {
                    Kind = external
                        ? TalnevelConnectorKind.KickCornerExternal
                        : TalnevelConnectorKind.KickCornerInternal,
                    PartCode = external ? KickCornerExternalCode : KickCornerInternalCode,
                    CadName = external
                        ? "Corner Kick Plate Clamp NORLATRA"
                        : "Internal Corner Kick Plate Clamp",
                    X = ax, Y = ay, Z = 0.5 * (kickBot + kickTop),
                    DirX = px, DirY = py,
                    Quantity = external ? 2 : 1,
                    Note = "kick loop corner " + tag,
                });
            }
        }

        /// <summary>Splits a length into consecutive stock pieces (start/end offsets in mm).</summary>
        public static List<(double startMm, double endMm)> SplitStock(double lengthMm, double stockMm)
        {
            var outList = new List<(double, double)>();
            // A length or stock under 10 mm gives an empty list, so callers add no pieces.
            if (lengthMm < BeamBoltDiameterMm || stockMm < BeamBoltDiameterMm) return outList;
            double s = 0.0;
            // Every piece is a full stock length except the last, which takes the remainder. The
            // 1e-6 stops rounding from adding a sliver. For example, 13000 on 6500 gives two
            // pieces, and 14000 gives a third from 13000 to 14000.
            while (s < lengthMm - 1e-6)
            {
                double e = Math.Min(lengthMm, s + stockMm);
                outList.Add((s, e));
                s = e;
            }
            return outList;
        }
    }
}
