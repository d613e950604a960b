/*
 * Finds, erases and creates the orange text marks that label structural members on a drawing. All
 * work runs inside a document lock and one transaction. Readers and erasers walk model space and
 * the current space for MText and DBText, and match layers by their name after any "|" prefix.
 * Place and RefreshMarks first make sure the label layers exist and are usable, then erase old
 * labels. They then build new MText through ComputePlacement: columns get a fixed 45° slant and
 * offset, beams follow their axis. After committing, they leave the label layers unlocked through
 * SetLabelLayersLocked.
 */
using System.Linq;
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.Colors;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.Geometry;

namespace NorbeZa.AdvanceSteel {
    /// <summary>
    /// Orange GA member marks: orange MText, column labels slanted 45°, beam labels along the member axis.
    /// </summary>
    public static class AsMemberLabeling {
        /// <summary>Legacy combined layer (still read for migration).</summary>
        public const string LayerLegacy = "AP_NUMBER_ORDER";
        /// <summary>
        /// Base layer names that IsLabelLayer accepts and that SetLabelLayersLocked and
        /// UnlockLabelLayers act on. LayerExisting is not in that set, so labels on it survive
        /// EraseLabels and the erase pass in Place.
        /// </summary>
        public const string LayerColumns = "AP_NUMBER_COLUMNS";
        public const string LayerBeams = "AP_NUMBER_BEAMS";
        public const string LayerExisting = "AP_LABEL_EXISTING";

        /// <summary>
        /// Colour given to LayerExisting when Place has to create or reset that layer, which
        /// happens only if some Spec targets it.
        /// </summary>
        public const short ExistingLabelColorAci = 8;
        /// <summary>
        /// Used as the MText height for every created label. The 100 column offset and
        /// BeamLabelOffsetMm are in the same drawing units.
        /// </summary>
        public const double LabelHeightMm = 150.0;
        public const double ColumnLabelAngleDeg = 45.0;
        public const double BeamLabelOffsetMm = 200.0;
        /// <summary>
        /// Default label colour. RefreshMarks always uses it, and Place uses it whenever
        /// Spec.ColorAci is zero or negative.
        /// </summary>
        public const short LabelColorAci = 30;

        /// <summary>
        /// Input for one label. X, Y and Z give the member point the label is anchored near, and Z
        /// is copied unchanged into the MText location. The axis endpoints are read only for beams.
        /// </summary>
        public sealed class Spec {
            public bool IsColumn { get; init; }
            public double X { get; init; }
            public double Y { get; init; }
            public double Z { get; init; }
            /// <summary>
            /// If the distance from (AxisX1, AxisY1) to (AxisX2, AxisY2) is 1 or less,
            /// BeamPlacement treats the beam as having no axis and writes horizontal text.
            /// </summary>
            public double AxisX1 { get; init; }
            public double AxisY1 { get; init; }
            public double AxisX2 { get; init; }
            public double AxisY2 { get; init; }
            /// <summary>Target layer for this label (ETABS column vs beam).</summary>
            public string LayerName { get; init; }
            /// <summary>Text color ACI (column vs beam orange).</summary>
            public short ColorAci { get; init; }
            /// <summary>Tapper-style MText text ("1", "2-3", "%%Csp-5").</summary>
            public string Contents { get; init; } = "";
        }

        /// <summary>
        /// Reads orange column / beam label texts from the drawing.
        /// Texts on the legacy layer are added to both lists.
        /// </summary>
        public static void ReadOrangeLabelTexts(Document doc,
            System.Collections.Generic.List<string> columnTexts,
            System.Collections.Generic.List<string> beamTexts) {
            if (doc == null) {
                throw new System.ArgumentNullException(nameof(doc));
            }
            if (columnTexts == null) {
                throw new System.ArgumentNullException(nameof(columnTexts));
            }
            if (beamTexts == null) {
                throw new System.ArgumentNullException(nameof(beamTexts));
            }

            Database db = doc.Database;
            using (doc.LockDocument()) {
                using var tr = db.TransactionManager.StartTransaction();
                // Looks in model space and, when a layout is active, also in the current space.
                // The lists are only appended to and never cleared, so text already in them stays.
                foreach (BlockTableRecord btr in LabelBlockRecords(tr, db, forWrite: false)) {
                    foreach (ObjectId id in btr) {
                        if (tr.GetObject(id, OpenMode.ForRead) is not Entity ent) {
                            continue;
                        }
                        if (ent is not MText and not DBText) {
                            continue;
                        }
                        string text = ReadLabelText(ent);
                        if (string.IsNullOrWhiteSpace(text)) {
                            continue;
                        }
                        // A base name can equal only one of the three constants, so a text lands
                        // in one list unless it sits on the legacy layer. Example:
                        // "X|AP_NUMBER_ORDER" becomes "AP_NUMBER_ORDER" and is added to both
                        // lists.
                        string baseLayer = LayerBaseName(ent.Layer);
                        bool col = baseLayer.Equals(LayerColumns, System.StringComparison.OrdinalIgnoreCase);
                        bool beam = baseLayer.Equals(LayerBeams, System.StringComparison.OrdinalIgnoreCase);
                        bool legacyOnly = baseLayer.Equals(LayerLegacy, System.StringComparison.OrdinalIgnoreCase);
                        if (col || legacyOnly) {
                            columnTexts.Add(text);
                        }
                        if (beam || legacyOnly) {
                            beamTexts.Add(text);
                        }
                    }
                }
                tr.Commit();
            }
        }

        /// <summary>
        /// A null or blank layer maps to "" through LayerBaseName and returns false. Matching
        /// ignores case and any prefix before the last "|".
        /// </summary>
        public static bool IsLabelLayer(string layer) {
            string baseName = LayerBaseName(layer);
            return baseName.Equals(LayerColumns, System.StringComparison.OrdinalIgnoreCase)
                || baseName.Equals(LayerBeams, System.StringComparison.OrdinalIgnoreCase)
                || baseName.Equals(LayerLegacy, System.StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Returns the layer name after the last pipe ("Prefix|LayerName"),
        /// or the whole name when there is none.
        /// </summary>
        private static string LayerBaseName(string layer) {
            if (string.IsNullOrWhiteSpace(layer)) {
                return "";
            }
            // A trailing pipe is not stripped. For example, "abc|" has its pipe at the last index
            // and comes back whole, while "Ref|AP_NUMBER_BEAMS" becomes "AP_NUMBER_BEAMS".
            int pipe = layer.LastIndexOf('|');
            return pipe >= 0 && pipe < layer.Length - 1
                ? layer[(pipe + 1)..]
                : layer;
        }

        /// <summary>
        /// These four members forward unchanged to MemberLabelText. TextMatchesAnyMark and
        /// RefreshMarks rely on LabelMatchesMark and MarkFromLabelContents to decide which labels a
        /// mark owns.
        /// </summary>
        public static bool IsPrimaryCpMark(string mark) => MemberLabelText.IsPrimaryCpMark(mark);

        public static string NormalizeCpMark(string mark) => MemberLabelText.NormalizeCpMark(mark);

        public static bool LabelMatchesMark(string mtextContents, string mark)
            => MemberLabelText.LabelMatchesMark(mtextContents, mark);

        public static string MarkFromLabelContents(string contents)
            => MemberLabelText.MarkFromLabelContents(contents);

        /// <summary>Erases all MText/DBText on the label layers in the current space.</summary>
        public static int EraseLabels(Document doc) => EraseLabels(doc, null);

        /// <summary>
        /// Erases all MText/DBText on the label layers in the current space, except labels
        /// that mention any of <paramref name="keepMarks"/>.
        /// </summary>
        public static int EraseLabels(Document doc,
            System.Collections.Generic.IReadOnlyCollection<string> keepMarks) {
            int erased = 0;
            Database db = doc.Database;
            using (doc.LockDocument()) {
                using var tr = db.TransactionManager.StartTransaction();
                // The label layers are unlocked first so that UpgradeOpen on a text on a locked
                // layer does not throw. Only the current space is scanned, unlike the two-space
                // readers.
                UnlockLabelLayers(tr, db);

                var ms = (BlockTableRecord)tr.GetObject(db.CurrentSpaceId, OpenMode.ForWrite);
                foreach (ObjectId id in ms) {
                    if (tr.GetObject(id, OpenMode.ForRead) is not Entity ent) {
                        continue;
                    }
                    if (ent is not MText and not DBText) {
                        continue;
                    }
                    if (!IsLabelLayer(ent.Layer)) {
                        continue;
                    }
                    // With a null or empty keepMarks every label-layer text is erased. Otherwise a
                    // label survives when its plain text mentions any kept mark. The returned
                    // count includes only erased entities.
                    if (keepMarks != null && keepMarks.Count > 0
                        && AsExistingRole.LabelMentionsAny(ReadLabelText(ent), keepMarks)) {
                        continue;
                    }
                    ent.UpgradeOpen();
                    ent.Erase();
                    erased++;
                }

                tr.Commit();
                return erased;
            }
        }

        /// <summary>
        /// Erases all text entities on one named layer (any prefix before <c>|</c> is ignored).
        /// </summary>
        public static int EraseLayer(Document doc, string layerName) {
            if (doc == null) {
                throw new System.ArgumentNullException(nameof(doc));
            }
            if (string.IsNullOrWhiteSpace(layerName)) {
                return 0;
            }

            int erased = 0;
            Database db = doc.Database;
            using (doc.LockDocument()) {
                using var tr = db.TransactionManager.StartTransaction();
                var lt = (LayerTable)tr.GetObject(db.LayerTableId, OpenMode.ForRead);
                // The unlock looks up layerName exactly as given. Texts are then matched by base
                // name, so a prefixed layer such as "Ref|name" is erased when not locked but is
                // never unlocked here.
                if (lt.Has(layerName)) {
                    var layer = (LayerTableRecord)tr.GetObject(lt[layerName], OpenMode.ForWrite);
                    layer.IsLocked = false;
                }

                var ms = (BlockTableRecord)tr.GetObject(db.CurrentSpaceId, OpenMode.ForWrite);
                foreach (ObjectId id in ms) {
                    if (tr.GetObject(id, OpenMode.ForRead) is not Entity ent) {
                        continue;
                    }
                    if (ent is not MText and not DBText) {
                        continue;
                    }
                    // Unlike IsLabelLayer, this step accepts any one layer. The caller can clear
                    // the existing-label layer or another text layer by name.
                    if (!LayerBaseName(ent.Layer).Equals(layerName, System.StringComparison.OrdinalIgnoreCase)) {
                        continue;
                    }
                    ent.UpgradeOpen();
                    ent.Erase();
                    erased++;
                }

                tr.Commit();
                return erased;
            }
        }

        /// <summary>
        /// Erases text entities on <paramref name="layerName"/> whose insert point is within
        /// <paramref name="toleranceMm"/> of any <paramref name="points"/>.
        /// </summary>
        public static int EraseLayerNear(Document doc, string layerName,
            System.Collections.Generic.IReadOnlyList<(double X, double Y)> points,
            double toleranceMm) {
            if (doc == null) {
                throw new System.ArgumentNullException(nameof(doc));
            }
            if (points == null || points.Count == 0) {
                return 0;
            }

            int erased = 0;
            // The tolerance is clamped to at least 1, so zero or negative values still erase a
            // text that sits exactly on a point.
            double tol = System.Math.Max(1.0, toleranceMm);
            Database db = doc.Database;
            using (doc.LockDocument()) {
                using var tr = db.TransactionManager.StartTransaction();
                var lt = (LayerTable)tr.GetObject(db.LayerTableId, OpenMode.ForRead);
                if (lt.Has(layerName)) {
                    var layer = (LayerTableRecord)tr.GetObject(lt[layerName], OpenMode.ForWrite);
                    layer.IsLocked = false;
                }

                var ms = (BlockTableRecord)tr.GetObject(db.CurrentSpaceId, OpenMode.ForWrite);
                foreach (ObjectId id in ms) {
                    if (tr.GetObject(id, OpenMode.ForRead) is not Entity ent) {
                        continue;
                    }
                    if (ent is not MText and not DBText) {
                        continue;
                    }
                    if (!LayerBaseName(ent.Layer).Equals(layerName, System.StringComparison.OrdinalIgnoreCase)) {
                        continue;
                    }
                    // Distance is measured from the MText Location or the DBText Position, in XY
                    // only, so Z differences are ignored.
                    Point3d p = ent is MText mt ? mt.Location : ((DBText)ent).Position;
                    bool near = false;
                    foreach ((double x, double y) in points) {
                        double dx = p.X - x;
                        double dy = p.Y - y;
                        // Squared distances are compared so no square root is taken. With tol 50,
                        // a text at (30, 40) from a point has 900 + 1600 = 2500 ≤ 2500 and is
                        // erased.
                        if (dx * dx + dy * dy <= tol * tol) {
                            near = true;
                            break;
                        }
                    }
                    if (!near) {
                        continue;
                    }
                    ent.UpgradeOpen();
                    ent.Erase();
                    erased++;
                }

                tr.Commit();
                return erased;
            }
        }

        /// <summary>Erases labels that mention any Tekla mark in <paramref name="marks"/>.</summary>
        public static int EraseLabelsMatching(Document doc,
            System.Collections.Generic.IReadOnlyCollection<string> marks) {
            if (doc == null) {
                throw new System.ArgumentNullException(nameof(doc));
            }
            if (marks == null || marks.Count == 0) {
                return 0;
            }

            int erased = 0;
            Database db = doc.Database;
            using (doc.LockDocument()) {
                using var tr = db.TransactionManager.StartTransaction();
                UnlockLabelLayers(tr, db);

                // Both model space and the current space are searched, and only texts on the three
                // label layers are removed. This differs from EraseLabelsForMarks, which ignores
                // the layer.
                foreach (BlockTableRecord btr in LabelBlockRecords(tr, db, forWrite: true)) {
                    foreach (ObjectId id in btr) {
                        if (tr.GetObject(id, OpenMode.ForRead) is not Entity ent) {
                            continue;
                        }
                        if (ent is not MText and not DBText) {
                            continue;
                        }
                        if (!IsLabelLayer(ent.Layer)) {
                            continue;
                        }
                        // Matching uses the helper that EraseLabels also uses for keepMarks, so
                        // the mark sets erased here and kept there are judged the same way.
                        if (!AsExistingRole.LabelMentionsAny(ReadLabelText(ent), marks)) {
                            continue;
                        }
                        ent.UpgradeOpen();
                        ent.Erase();
                        erased++;
                    }
                }

                tr.Commit();
                return erased;
            }
        }

        /// <summary>
        /// Replaces only the labels whose marks appear in <paramref name="specs"/>;
        /// other labels stay in place. New labels go to ModelSpace in the default orange.
        /// </summary>
        public static int RefreshMarks(Document doc, System.Collections.Generic.IReadOnlyList<Spec> specs) {
            if (doc == null) {
                throw new System.ArgumentNullException(nameof(doc));
            }
            if (specs == null) {
                throw new System.ArgumentNullException(nameof(specs));
            }
            if (specs.Count == 0) {
                return 0;
            }

            // The set ignores case, so "B1" and "b1" from two specs count as one mark.
            // TextMatchesAnyMark's Contains lookup inherits the same rule.
            var marks = new System.Collections.Generic.HashSet<string>(System.StringComparer.OrdinalIgnoreCase);
            foreach (Spec item in specs) {
                if (string.IsNullOrWhiteSpace(item.Contents)) {
                    continue;
                }
                string mark = MarkFromLabelContents(item.Contents);
                if (mark.Length > 0) {
                    marks.Add(mark);
                }
            }
            // When no spec yields a mark, the method returns before locking the document, and
            // nothing is erased or created.
            if (marks.Count == 0) {
                return 0;
            }

            int created = 0;
            Database db = doc.Database;
            using (doc.LockDocument()) {
                using var tr = db.TransactionManager.StartTransaction();
                var lt = (LayerTable)tr.GetObject(db.LayerTableId, OpenMode.ForRead);
                // Besides creating missing layers, EnsureLayer turns existing ones on, thaws and
                // unlocks them, and resets their colour. The erase and append below then succeed
                // and show up.
                EnsureOrangeLayer(tr, lt, LayerColumns);
                EnsureOrangeLayer(tr, lt, LayerBeams);
                if (lt.Has(LayerLegacy)) {
                    EnsureOrangeLayer(tr, lt, LayerLegacy);
                }

                // Erasure here is by mark only, on any layer in model space and the current space.
                // Labels for marks not in the set stay untouched.
                foreach (BlockTableRecord btr in LabelBlockRecords(tr, db, forWrite: true)) {
                    EraseLabelsForMarks(tr, btr, marks);
                }

                // New labels always go to model space, even when another space is current.
                // Spec.LayerName and Spec.ColorAci are not read here: layer comes from
                // ComputePlacement and colour is always LabelColorAci.
                BlockTableRecord ms = GetModelSpaceBtr(tr, db, OpenMode.ForWrite);
                foreach (Spec item in specs) {
                    if (string.IsNullOrWhiteSpace(item.Contents)) {
                        continue;
                    }

                    // Specs with blank Contents were skipped when the mark set was built and are
                    // skipped again here. A spec whose contents produce no mark is still drawn.
                    ComputePlacement(item, out double lx, out double ly, out double rotDeg,
                        out string layer, out AttachmentPoint attach);

                    var mtext = new MText {
                        Contents = item.Contents,
                        Location = new Point3d(lx, ly, item.Z),
                        TextHeight = LabelHeightMm,
                        Attachment = attach,
                        Rotation = rotDeg * System.Math.PI / 180.0,
                    };
                    mtext.Layer = layer;
                    // MText.Rotation takes radians, so the degrees from ComputePlacement are
                    // converted. For example, 45° becomes about 0.785.
                    mtext.Color = Color.FromColorIndex(ColorMethod.ByAci, LabelColorAci);
                    mtext.TextStyleId = db.Textstyle;
                    ms.AppendEntity(mtext);
                    tr.AddNewlyCreatedDBObject(mtext, true);
                    mtext.RecordGraphicsModified(true);
                    created++;
                }

                tr.Commit();
                // This runs after the commit in its own transaction, leaving the three label
                // layers unlocked, on and thawed.
                SetLabelLayersLocked(doc, false);
                // Any exception from the screen refresh is swallowed, so a display problem cannot
                // change the returned count after the data has been committed.
                try {
                    doc.Editor.UpdateScreen();
                } catch {
                }
                return created;
            }
        }

        /// <summary>
        /// Layers that do not exist are skipped without being created. The caller's transaction
        /// must still be open and must commit for the unlock to stay.
        /// </summary>
        private static void UnlockLabelLayers(Transaction tr, Database db) {
            var lt = (LayerTable)tr.GetObject(db.LayerTableId, OpenMode.ForRead);
            foreach (string name in new[] { LayerColumns, LayerBeams, LayerLegacy }) {
                if (lt.Has(name)) {
                    var layer = (LayerTableRecord)tr.GetObject(lt[name], OpenMode.ForWrite);
                    layer.IsLocked = false;
                }
            }
        }

        /// <summary>
        /// ModelSpace plus the live <c>CurrentSpaceId</c> block (when it differs).
        /// Some drawings keep edited orange labels outside ModelSpace.
        /// </summary>
        private static System.Collections.Generic.IEnumerable<BlockTableRecord> LabelBlockRecords(
            Transaction tr, Database db, bool forWrite) {
            // The records are yielded lazily, so each one is opened inside the caller's
            // transaction only as the loop reaches it.
            BlockTableRecord ms = GetModelSpaceBtr(tr, db, forWrite ? OpenMode.ForWrite : OpenMode.ForRead);
            yield return ms;
            // When model space is current, the IDs are equal and model space is yielded once, so
            // no entity is visited twice.
            if (db.CurrentSpaceId != ms.ObjectId) {
                yield return (BlockTableRecord)tr.GetObject(db.CurrentSpaceId,
                    forWrite ? OpenMode.ForWrite : OpenMode.ForRead);
            }
        }

        private static BlockTableRecord GetModelSpaceBtr(Transaction tr, Database db, OpenMode mode) {
            var bt = (BlockTable)tr.GetObject(db.BlockTableId, OpenMode.ForRead);
            return (BlockTableRecord)tr.GetObject(bt[BlockTableRecord.ModelSpace], mode);
        }

        /// <summary>
        /// Erases every MText or DBText in btr whose text matches a mark, whatever its layer. The
        /// count is returned, though RefreshMarks does not use it.
        /// </summary>
        private static int EraseLabelsForMarks(Transaction tr, BlockTableRecord btr,
            System.Collections.Generic.HashSet<string> marks) {
            int erased = 0;
            foreach (ObjectId id in btr) {
                if (tr.GetObject(id, OpenMode.ForRead) is not Entity ent) {
                    continue;
                }
                if (ent is not MText and not DBText) {
                    continue;
                }
                string text = ReadLabelText(ent);
                if (text == null || !TextMatchesAnyMark(text, marks)) {
                    continue;
                }
                // The entity is reopened for write with the force-open-on-locked-layer flag set,
                // so labels on locked layers are still erased.
                var target = (Entity)tr.GetObject(id, OpenMode.ForWrite, false, true);
                target.Erase();
                erased++;
            }
            return erased;
        }

        /// <summary>
        /// The check has two stages. First, the text is tested against each mark with
        /// LabelMatchesMark. If none match, the mark extracted from the text is looked up directly
        /// in the set.
        /// </summary>
        private static bool TextMatchesAnyMark(string text, System.Collections.Generic.HashSet<string> marks) {
            foreach (string mark in marks) {
                if (LabelMatchesMark(text, mark)) {
                    return true;
                }
            }
            // Continuation lines may not repeat the base mark (e.g. "%%Csp-11").
            string labelMark = MarkFromLabelContents(text);
            return labelMark.Length > 0 && marks.Contains(labelMark);
        }

        /// <summary>
        /// Replaces orange labels: ETABS columns on AP_NUMBER_COLUMNS, beams on AP_NUMBER_BEAMS.
        /// EXISTING keeps its own layer/color.
        /// </summary>
        /// <param name="eraseExisting">When false, append only (call after <see cref="EraseLabels(Document)"/>).</param>
        /// <param name="keepMarks">When erasing, skip erase if the label mentions any of these Tekla marks.</param>
        public static int Place(Document doc, System.Collections.Generic.IReadOnlyList<Spec> specs,
            bool eraseExisting = true,
            System.Collections.Generic.IReadOnlyCollection<string> keepMarks = null) {
            if (doc == null) {
                throw new System.ArgumentNullException(nameof(doc));
            }
            if (specs == null) {
                throw new System.ArgumentNullException(nameof(specs));
            }

            int created = 0;
            Database db = doc.Database;
            using (doc.LockDocument()) {
                using var tr = db.TransactionManager.StartTransaction();
                var lt = (LayerTable)tr.GetObject(db.LayerTableId, OpenMode.ForRead);
                // As in RefreshMarks, layer preparation also resets existing label layers to the
                // orange colour and unlocks them.
                EnsureOrangeLayer(tr, lt, LayerColumns);
                EnsureOrangeLayer(tr, lt, LayerBeams);
                if (lt.Has(LayerLegacy)) {
                    EnsureOrangeLayer(tr, lt, LayerLegacy);
                }
                // The existing-label layer is prepared only when at least one spec asks for it.
                // Its colour becomes ExistingLabelColorAci, not orange.
                if (specs.Any(s => string.Equals(s.LayerName, LayerExisting,
                    System.StringComparison.OrdinalIgnoreCase))) {
                    EnsureLayer(tr, lt, LayerExisting, ExistingLabelColorAci);
                }

                // Place both erases and appends in the current space, unlike RefreshMarks, which
                // appends to model space.
                var ms = (BlockTableRecord)tr.GetObject(db.CurrentSpaceId, OpenMode.ForWrite);

                // The erase pass uses the same layer and keepMarks rules as EraseLabels, but its
                // removals are not counted in the returned value. With eraseExisting false, new
                // labels are added next to any old ones.
                if (eraseExisting) {
                    foreach (ObjectId id in ms) {
                        if (tr.GetObject(id, OpenMode.ForRead) is not Entity ent) {
                            continue;
                        }
                        if (ent is not MText and not DBText) {
                            continue;
                        }
                        if (!IsLabelLayer(ent.Layer)) {
                            continue;
                        }
                        if (keepMarks != null && keepMarks.Count > 0
                            && AsExistingRole.LabelMentionsAny(ReadLabelText(ent), keepMarks)) {
                            continue;
                        }
                        ent.UpgradeOpen();
                        ent.Erase();
                    }
                }

                foreach (Spec item in specs) {
                    if (string.IsNullOrWhiteSpace(item.Contents)) {
                        continue;
                    }

                    ComputePlacement(item, out double lx, out double ly, out double rotDeg,
                        out string layer, out AttachmentPoint attach);

                    // A non-blank Spec.LayerName overrides the layer from ComputePlacement, so a
                    // column spec can be sent to LayerExisting. Position and slant still follow
                    // the column or beam rules.
                    if (!string.IsNullOrWhiteSpace(item.LayerName)) {
                        layer = item.LayerName;
                    }
                    // An ACI of 0 or less falls back to the orange default. For example, 0 gives
                    // 30 and 8 stays 8.
                    short colorAci = item.ColorAci > 0 ? item.ColorAci : LabelColorAci;

                    var mtext = new MText {
                        Contents = item.Contents,
                        Location = new Point3d(lx, ly, item.Z),
                        TextHeight = LabelHeightMm,
                        Attachment = attach,
                        Rotation = rotDeg * System.Math.PI / 180.0,
                    };
                    mtext.Layer = layer;
                    mtext.Color = Color.FromColorIndex(ColorMethod.ByAci, colorAci);
                    mtext.TextStyleId = db.Textstyle;
                    ms.AppendEntity(mtext);
                    tr.AddNewlyCreatedDBObject(mtext, true);
                    created++;
                }

                // Graphics are not flagged and the screen is not refreshed here. After the commit,
                // only the label layers are left unlocked.
                tr.Commit();
                SetLabelLayersLocked(doc, false);
                return created;
            }
        }

        /// <summary>Reads MText or DBText from a generic entity.</summary>
        private static string ReadLabelText(Entity ent) {
            try {
                if (ent is MText mt) {
                    // MText.Text gives the contents with formatting codes removed. When that is
                    // blank, the raw Contents string is used instead.
                    return string.IsNullOrWhiteSpace(mt.Text) ? mt.Contents : mt.Text;
                }
                if (ent is DBText t) {
                    return t.TextString;
                }
                return null;
            } catch {
                // If reading the text throws, the raw contents are returned directly. Any other
                // entity type yields null, which callers treat as no text.
                return ent is MText m2 ? m2.Contents : ent is DBText t2 ? t2.TextString : null;
            }
        }

        private static void ComputePlacement(Spec item,
            out double lx, out double ly, out double rotDeg,
            out string layer, out AttachmentPoint attach) {

            // Columns ignore the axis fields. The label anchor is moved 100 units along 45°: cos
            // 45° × 100 ≈ 70.71, so (1000, 2000) becomes about (1070.71, 2070.71). The text is
            // slanted at ColumnLabelAngleDeg from its bottom-left corner.
            if (item.IsColumn) {
                layer = LayerColumns;
                const double a = 45.0 * System.Math.PI / 180.0;
                const double d = 100.0;
                rotDeg = ColumnLabelAngleDeg;
                lx = item.X + d * System.Math.Cos(a);
                ly = item.Y + d * System.Math.Sin(a);
                attach = AttachmentPoint.BottomLeft;
                return;
            }

            layer = LayerBeams;
            BeamPlacement(item, out lx, out ly, out rotDeg, out attach);
        }

        private static void BeamPlacement(Spec item,
            out double lx, out double ly, out double rotDeg, out AttachmentPoint attach) {
            double px = item.X;
            double py = item.Y;
            double ex = item.AxisX2 - item.AxisX1;
            double ey = item.AxisY2 - item.AxisY1;
            // An axis no longer than 1 unit gives rotation 0. A horizontal label then sits
            // BeamLabelOffsetMm above the point.
            bool hasAxis = System.Math.Sqrt(ex * ex + ey * ey) > 1.0;
            rotDeg = hasAxis
                ? BeamAngleDeg(item.AxisX1, item.AxisY1, item.AxisX2, item.AxisY2)
                : 0.0;

            double rRad = rotDeg * System.Math.PI / 180.0;
            double dx = System.Math.Cos(rRad);
            double dy = System.Math.Sin(rRad);
            // (nx, ny) is the text direction turned 90° counter-clockwise, so the label sits on
            // the text's upper side. At 0° the label goes to (X, Y+200); at 90° it goes to (X−200,
            // Y).
            double nx = -dy;
            double ny = dx;
            lx = px + nx * BeamLabelOffsetMm;
            ly = py + ny * BeamLabelOffsetMm;
            attach = AttachmentPoint.BottomCenter;
        }

        private static double BeamAngleDeg(double x1, double y1, double x2, double y2) {
            double dx = x2 - x1;
            double dy = y2 - y1;
            // This guard returns 0 for coincident endpoints. BeamPlacement only calls this method
            // for axes longer than 1, so the guard matters only for direct use.
            if (System.Math.Abs(dx) < 1e-6 && System.Math.Abs(dy) < 1e-6) {
                return 0.0;
            }
            double angle = System.Math.Atan2(dy, dx) * 180.0 / System.Math.PI;
            // The angle is folded into (−90°, 90°] so text never reads upside down. Example: an
            // axis from (0,0) to (−1000,0) gives 180°, which becomes 0°. An axis from (0,0) to
            // (0,−1000) gives −90°, which becomes 90°.
            if (angle > 90.0) {
                angle -= 180.0;
            } else if (angle <= -90.0) {
                angle += 180.0;
            }
            return angle;
        }

        private static void EnsureOrangeLayer(Transaction tr, LayerTable lt, string name) {
            EnsureLayer(tr, lt, name, LabelColorAci);
        }

        private static void EnsureLayer(Transaction tr, LayerTable lt, string name, short colorAci) {
            if (!lt.Has(name)) {
                // The layer table is upgraded to write only when a layer has to be added, so
                // callers can pass a table opened for read.
                if (!lt.IsWriteEnabled) {
                    lt.UpgradeOpen();
                }
                var rec = new LayerTableRecord {
                    Name = name,
                    Color = Color.FromColorIndex(ColorMethod.ByAci, colorAci),
                };
                lt.Add(rec);
                tr.AddNewlyCreatedDBObject(rec, true);
            } else {
                // An existing layer is forced on, thawed, unlocked, plottable and recoloured every
                // time. This overrides any user changes to these layers.
                var rec = (LayerTableRecord)tr.GetObject(lt[name], OpenMode.ForWrite);
                rec.IsOff = false;
                rec.IsFrozen = false;
                rec.IsLocked = false;
                rec.IsPlottable = true;
                rec.Color = Color.FromColorIndex(ColorMethod.ByAci, colorAci);
                // Exceptions from setting the description are ignored, so a failure there does not
                // abort the caller's transaction work.
                try {
                    rec.Description = "Fabrikam orange GA labels — restore with APLABEL3D";
                } catch {
                    // ignore
                }
            }
        }

        /// <summary>
        /// Sets the lock state of the column, beam and legacy label layers
        /// and turns them on and thaws them.
        /// </summary>
        public static void SetLabelLayersLocked(Document doc, bool locked) {
            // A null document is ignored rather than rejected. Only the three label layers are
            // changed; the existing-label layer keeps its state.
            if (doc == null) {
                return;
            }
            Database db = doc.Database;
            using (doc.LockDocument()) {
                using var tr = db.TransactionManager.StartTransaction();
                var lt = (LayerTable)tr.GetObject(db.LayerTableId, OpenMode.ForRead);
                // Missing layers are skipped, never created. Whatever the locked argument, each
                // existing layer is also turned on and thawed.
                foreach (string name in new[] { LayerColumns, LayerBeams, LayerLegacy }) {
                    if (!lt.Has(name)) {
                        continue;
                    }
                    var rec = (LayerTableRecord)tr.GetObject(lt[name], OpenMode.ForWrite);
                    rec.IsLocked = locked;
                    rec.IsOff = false;
                    rec.IsFrozen = false;
                }
                tr.Commit();
            }
        }
    }
}
