using NorbeZa.Models;

namespace NorbeZa.Mezz3D
{
    /// <summary>
    /// Pure geometry helpers for mezzanine column top caps, packers and bolt holes.
    /// </summary>
    public static class MezzTopCapCalculator
    {
        /// <summary>
        /// Axis is ignored. Any mode other than "off", including a null mode, gives the centred
        /// layout. Only "off" looks at the direction.
        /// </summary>
        public static string FromAsColumn(string? mode, string? axis, string? dir)
        {
            _ = axis;
            var m = (mode ?? "mid").Trim().ToLowerInvariant();
            if (m != "off")
            {
                return OrientMid;
            }

            // A null direction counts as "e", so "off" with no direction gives IN+. Directions
            // that are not recognised fall back to MID.
            var d = (dir ?? "e").Trim().ToLowerInvariant();
            return d switch
            {
                "e" or "n" => OrientInPlus,
                "w" or "s" => OrientInMinus,
                _ => OrientMid,
            };
        }

        public const double MinWidthMm = 120.0;

        public const double ThicknessMm = 12.0;
        public const double HoleDiaMm = 18.0;
        public const double ScrewDiaMm = 16.0;
        public const double HoleToleranceMm = 2.0;

        /// <summary>Hole inboard/outboard margin from each end of B/P.</summary>
        public const double EdgeAlongMm = 35.0;

        /// <summary>Hole C/C across along-beam direction.</summary>
        public const double CtcAcrossMm = 60.0;

        /// <summary>Along-beam span of the 4-bolt SHS cluster (small C/C).</summary>
        public const double ClusterAlongMm = 60.0;

        /// <summary>25 mm clear from opening to SHS under loaded beam plate.</summary>
        public const double OffsetClearMm = 25.0;

        /// <summary>Fallback UB depth when section designation unknown.</summary>
        public const double DefaultBeamDepthMm = 305.1; // UB 305x165x40

        public const string OrientMid = "MID";
        public const string OrientInPlus = "IN+";
        public const string OrientInMinus = "IN-";

        /// <summary>Along span used when the B/P size is unknown.</summary>
        public const double DefaultMatchBpAlongMm = 300.0;

        /// <summary>Max beam-to-column distance to still count as supporting this column (tee joints).</summary>
        public const double BeamCoverTolMm = 60.0;

        /// <summary>Steel packer between two beam top-flange elevations (B/P deep sides).</summary>
        public static double PackerThicknessMm(double depthAMm, double depthBMm)
        {
            // Always zero or positive, so it does not say which side is deeper. For example, 305.1
            // against 257.2 gives a 47.9 mm packer.
            return Math.Abs(depthAMm - depthBMm);
        }

        /// <summary>
        /// Packer plate on the along ± side where the other beam is higher.
        /// Same along span as B/P; across = packer width (2×across half).
        /// No packer for the offset (IN+ / IN-) orientations.
        /// </summary>
        public static PackerLayout? BuildHalfPacker(
            double alongMm,
            double acrossMm,
            string orientation,
            double depthOnMinusAlongMm,
            double depthOnPlusAlongMm)
        {
            // Offset caps sit to one side of the column, so they never get a packer.
            var isIn = string.Equals(orientation, OrientInPlus, StringComparison.OrdinalIgnoreCase);
            var isInMinus = string.Equals(orientation, OrientInMinus, StringComparison.OrdinalIgnoreCase);
            if (isIn | isInMinus)
            {
                return null;
            }

            var t = PackerThicknessMm(depthOnMinusAlongMm, depthOnPlusAlongMm);
            // Depth differences under 0.5 mm are treated as equal beams.
            if (t < 0.5)
            {
                return null;
            }

            var half = alongMm * 0.5;
            var aHalf = acrossMm * 0.5;
            // If the plus-side beam is the shallower one, the packer fills 0..+half along. If the
            // minus side is shallower, it fills -half..0. Across, it covers the full ±acrossHalf.
            if (depthOnPlusAlongMm + 0.5 < depthOnMinusAlongMm)
            {
                return new PackerLayout(t, 0.0, half, aHalf);
            }

            if (depthOnMinusAlongMm + 0.5 < depthOnPlusAlongMm)
            {
                return new PackerLayout(t, -half, 0.0, aHalf);
            }

            return null;
        }

        public static bool HoleOnPacker(HoleLocal hole, PackerLayout packer)
        {
            // Only the along extent is tested, with 0.5 mm slack. The across position of the hole
            // is not checked.
            return hole.AlongMm >= packer.AlongMinMm - 0.5
                && hole.AlongMm <= packer.AlongMaxMm + 0.5;
        }

        /// <summary>
        /// Split CJL across the column into inboard and outboard lanes along <paramref name="alongUx"/>/<paramref name="alongUy"/>.
        /// </summary>
        public static (MezzMemberLine? Inboard, MezzMemberLine? Outboard) SpliceBeamsAtColumn(
            IReadOnlyList<MezzMemberLine> beams,
            double columnX,
            double columnY,
            double alongUx,
            double alongUy)
        {
            ArgumentNullException.ThrowIfNull(beams);

            MezzMemberLine? inboard = null;
            MezzMemberLine? outboard = null;
            foreach (var beam in beams)
            {
                if (!PrimaryCoversColumn(beam, columnX, columnY))
                {
                    continue;
                }

                var mx = (beam.X1 + beam.X2) * 0.5;
                var my = (beam.Y1 + beam.Y2) * 0.5;
                var px = mx - columnX;
                var py = my - columnY;
                // Only the sign of this projection is used, so the along vector does not need unit
                // length.
                var p = px * alongUx + py * alongUy;
                // A beam whose midpoint lies exactly on the column counts as outboard.
                if (p >= 0.0)
                {
                    // The first covering beam on each side wins. Later beams on the same side are
                    // ignored, so the order of the list matters.
                    outboard ??= beam;
                }
                else
                {
                    inboard ??= beam;
                }
            }

            return (inboard, outboard);
        }

        public static double AlongMm(double basePlateSizeMm)
        {
            // Sizes of 1 mm or less are treated as unknown and replaced by 300 mm.
            return basePlateSizeMm > 1.0 ? basePlateSizeMm : DefaultMatchBpAlongMm;
        }

        public static double AcrossMm(double shsOuterMm)
        {
            // Never narrower than 120 mm. A negative SHS size is treated as zero.
            return Math.Max(MinWidthMm, Math.Max(0.0, shsOuterMm));
        }

        /// <summary>Offset of B/P and 4-bolt centre from column centre (25 mm clear from SHS / opening).</summary>
        public static double BearingOverhangMm(double basePlateSizeMm, double shsOuterMm = 120.0)
        {
            // For example, a 120 SHS gives 60 + 25 = 85 mm.
            return Math.Max(0.0, shsOuterMm) * 0.5 + OffsetClearMm;
        }

        /// <summary>From UB catalogue by section key; else <see cref="DefaultBeamDepthMm"/>.</summary>
        public static double BeamDepthMm(string? primarySection)
        {
            var key = MezzProfileNames.ToUkUbStandardName(primarySection);
            if (string.IsNullOrWhiteSpace(key))
            {
                return DefaultBeamDepthMm;
            }

            var opt = MezzUbCatalog.Find(key);
            if (opt is null)
            {
                // If the keyed lookup misses, a case-insensitive scan by designation is tried.
                foreach (var o in MezzUbCatalog.Options)
                {
                    if (o.Designation.Equals(key, StringComparison.OrdinalIgnoreCase))
                    {
                        opt = o;
                        break;
                    }
                }
            }

            // A catalogue depth of 1 mm or less is treated as missing.
            return opt is { DepthMm: > 1.0 } ? opt.DepthMm : DefaultBeamDepthMm;
        }

        /// <summary>Bottom of primary beams / top of B/P (Z at column).</summary>
        public static double CapTopZ(double primaryTosMm, string? primarySection)
        {
            // For example, TOS 3000 with the 305.1 fallback gives a cap top of 2694.9 and a column
            // top of 2682.9.
            return primaryTosMm - BeamDepthMm(primarySection);
        }

        /// <summary>Top of column = top of B/P less the 12 mm plate.</summary>
        public static double ColumnTopZ(double primaryTosMm, string? primarySection)
        {
            return CapTopZ(primaryTosMm, primarySection) - ThicknessMm;
        }

        /// <summary>Extra stud shorten when deep-seated: beam depth + 12 mm plate.</summary>
        public static double ColumnTopShortenMm(string? primarySection)
        {
            return BeamDepthMm(primarySection) + ThicknessMm;
        }

        /// <summary>Holes of the centred (<see cref="OrientMid"/>) layout.</summary>
        public static IReadOnlyList<HoleLocal> BuildMidHoles(double alongMm, double acrossMm)
        {
            return BuildLayout(alongMm, acrossMm, 0.0, OrientMid).HolesFromColumn;
        }

        /// <summary>
        /// Optional offset stack-up: <see cref="OrientMid"/> on column centre-line;
        /// <see cref="OrientInPlus"/> / <see cref="OrientInMinus"/> 25 mm clear from SHS opening.
        /// </summary>
        public static CapLayout BuildLayout(double alongMm, double acrossMm, double shsOuterMm, string orientation)
        {
            var across = AcrossHalf(acrossMm);
            var isIn = string.Equals(orientation, OrientInPlus, StringComparison.OrdinalIgnoreCase);
            var isInMinus = string.Equals(orientation, OrientInMinus, StringComparison.OrdinalIgnoreCase);
            if (!isIn && !isInMinus)
            {
                var half = alongMm * 0.5;
                var innerA = half - EdgeAlongMm;
                // For plates shorter than 72 mm along, the 35 mm edge margin does not fit, so the
                // holes move to ±quarter length instead. For example, 300 mm along gives holes at
                // ±115.
                if (innerA < 1.0)
                {
                    innerA = Math.Max(0.0, half * 0.5);
                }

                return new CapLayout(
                    OffsetInboard: false,
                    PlateAlongFromColumnMm: 0.0,
                    HolesFromColumn: FourFromPair(-innerA, innerA, across));
            }

            // Distance from the column centre to the plate centre. For example, 300 along with a
            // 120 SHS gives 150 − 60 − 25 = 65, and the result is clamped at zero.
            var offset = Math.Max(0.0, alongMm * 0.5 - Math.Max(0.0, shsOuterMm) * 0.5 - OffsetClearMm);
            var o = isIn ? offset : -offset;
            var negEdge = alongMm * 0.5;
            var cc = CtcAcrossMm;
            // Caps the pair spacing so both holes stay 35 mm inside the plate ends.
            var clusterMax = Math.Max(0.0, alongMm - 2 * EdgeAlongMm);
            if (cc > clusterMax)
            {
                cc = clusterMax;
            }

            double b1;
            double b2;
            // IN+ packs the hole pair against the plus end of the plate, and IN- against the minus
            // end. For example, 300/120 IN+ gives b1 = 55 and b2 = 115, so the holes sit at 120
            // and 180 from the column.
            if (isIn)
            {
                b2 = negEdge - EdgeAlongMm;
                b1 = b2 - cc;
            }
            else
            {
                b1 = -negEdge + EdgeAlongMm;
                b2 = b1 + cc;
            }

            return new CapLayout(
                OffsetInboard: true,
                PlateAlongFromColumnMm: o,
                HolesFromColumn: FourFromPair(b1 + o, b2 + o, across));
        }

        private static IReadOnlyList<HoleLocal> FourFromPair(double a1, double a2, double across)
        {
            return new[]
            {
                new HoleLocal(a1, -across),
                new HoleLocal(a1, across),
                new HoleLocal(a2, -across),
                new HoleLocal(a2, across),
            };
        }

        private static double AcrossHalf(double acrossMm)
        {
            // At most 30 mm either side of the centre-line, less on a narrow B/P.
            const double edge = 30.0;
            // Keeps the hole edge 1 mm inside the plate edge. For example, 120 across gives 60 − 9
            // − 1 = 50, which is capped to 30.
            var halfWithin = acrossMm * 0.5 - (HoleDiaMm * 0.5) - 1.0;
            // A zero result puts both hole rows on the centre-line, so each pair of holes
            // coincides.
            if (halfWithin < 1.0)
            {
                return 0.0;
            }

            return Math.Min(edge, halfWithin);
        }

        public static bool PrimaryCoversColumn(MezzMemberLine beam, double columnX, double columnY)
        {
            return PrimaryCoversPoint(beam, columnX, columnY);
        }

        /// <summary>
        /// True when the centre-line passes through/near <paramref name="x"/>,<paramref name="y"/>
        /// (tee joint: beam along +Y, column at X on the line between ends).
        /// </summary>
        public static bool PrimaryCoversPoint(MezzMemberLine beam, double x, double y)
        {
            ArgumentNullException.ThrowIfNull(beam);
            var ux = beam.X2 - beam.X1;
            var uy = beam.Y2 - beam.Y1;
            var len2 = ux * ux + uy * uy;
            // Beams under 1 mm long are tested by their distance from the first end point.
            if (len2 < 1.0)
            {
                return Hypot(beam.X1 - x, beam.Y1 - y) <= BeamCoverTolMm;
            }

            // t is the fraction along the beam. The 2% pad lets a column just past an end still
            // count; on a 6000 mm beam that is 120 mm.
            var t = ((x - beam.X1) * ux + (y - beam.Y1) * uy) / len2;
            const double endPad = 0.02;
            if (t < -endPad || t > 1.0 + endPad)
            {
                return false;
            }

            var cpX = beam.X1 + t * ux;
            var cpY = beam.Y1 + t * uy;
            var dx = cpX - x;
            var dy = cpY - y;
            return Math.Sqrt(dx * dx + dy * dy) <= BeamCoverTolMm;
        }

        public static int IndexOfBeamForHole(
            IReadOnlyList<MezzMemberLine> beams,
            double holeX,
            double holeY)
        {
            ArgumentNullException.ThrowIfNull(beams);
            for (var i = 0; i < beams.Count; i++)
            {
                if (PrimaryCoversPoint(beams[i], holeX, holeY))
                {
                    return i;
                }
            }

            // -1 means no beam covers the point. Otherwise this is the first covering beam in list
            // order.
            return -1;
        }

        private static double Hypot(double x, double y)
        {
            return Math.Sqrt(x * x + y * y);
        }

        /// <param name="PlateAlongFromColumnMm">Along-beam offset of the B/P centre from the column CJL.</param>
        public readonly record struct CapLayout(
            bool OffsetInboard,
            double PlateAlongFromColumnMm,
            IReadOnlyList<HoleLocal> HolesFromColumn);

        /// <summary>Filler packer between unequal beam tops at the column (across the beam direction).</summary>
        public readonly record struct PackerLayout(
            double ThicknessMm,
            double AlongMinMm,
            double AlongMaxMm,
            double AcrossHalfMm);

        public readonly record struct HoleLocal(double AlongMm, double AcrossMm);
    }
}
