/*
 * Classifies Advance Steel FilerObjects as beams, plate-like parts or bolt patterns, decides which
 * may be numbered, and builds display names, sizes and bolt counts for them. The filter methods
 * set up a ClassTypeFilter that starts by rejecting everything and then accepts chosen base
 * classes. Each property read has its own try/catch and falls back to an empty string, zero or a
 * generic name such as "Plate" or "Bolt", so a failed read never reaches the caller. Plate length
 * and width are read by property name through reflection.
 */
using System;
using Autodesk.AdvanceSteel.CADAccess;
using Autodesk.AdvanceSteel.Modelling;


namespace NorbeZa.AdvanceSteel
{
    /// <summary>
    /// FilerObject-level object filtering (beams, plates, screw pattern groups) plus
    /// size reads that work without System nodes.
    /// </summary>
    public static class AsModelObjectKinds
    {
        /// <summary>
        /// RejectAllFirst comes before the appends so only the listed base classes are accepted.
        /// </summary>
        public static void AcceptBeamsPlatesAndSpecials(ClassTypeFilter filter)
        {
            filter.RejectAllFirst();
            filter.AppendAcceptedBaseClass(FilerObject.eObjectType.kStraightBeam);
            filter.AppendAcceptedBaseClass(FilerObject.eObjectType.kPlateBase);
            filter.AppendAcceptedBaseClass(FilerObject.eObjectType.kSpecialPart);
        }

        /// <summary>
        /// Same filter as above, with the bolt base class also accepted.
        /// </summary>
        public static void AcceptBeamsPlatesSpecialsAndBolts(ClassTypeFilter filter)
        {
            AcceptBeamsPlatesAndSpecials(filter);
            filter.AppendAcceptedBaseClass(FilerObject.eObjectType.kSummAbstractBolt);
        }

        public static bool IsBeam(FilerObject fo) => fo is Beam;

        /// <summary>
        /// Special parts count as plate-like along with plates.
        /// </summary>
        public static bool IsPlateLike(FilerObject fo)
            => fo is Plate || fo is PlateBase || fo is SpecialPart;

        public static bool IsBolt(FilerObject fo)
            => fo is ScrewBoltPattern;

        /// <summary>
        /// FilerObject types that must not be numbered.
        /// </summary>
        public static bool IsUnsafeToNumber(FilerObject? fo)
        {
            if (fo == null)
                return true;

            try
            {
                // Matches on the runtime type name by case-insensitive substring; a name
                // containing both Feature and Special is allowed.
                string tn = fo.GetType().Name;

                // Welding objects, camera markers and non-special features are not numbered.
                if (tn.Contains("Weld", StringComparison.OrdinalIgnoreCase))
                    return true;
                if (tn.Contains("Camera", StringComparison.OrdinalIgnoreCase))
                    return true;
                if (tn.Contains("Feature", StringComparison.OrdinalIgnoreCase)
                    && !tn.Contains("Special", StringComparison.OrdinalIgnoreCase))
                    return true;
            }
            catch
            {
                // Any failure while inspecting the type counts as unsafe.
                return true;
            }

            return false;
        }

        /// <summary>
        /// The null-forgiving uses are reached only after IsUnsafeToNumber has returned false,
        /// which never happens for null.
        /// </summary>
        public static bool IsNumberablePart(FilerObject? fo)
            => !IsUnsafeToNumber(fo) && (IsBeam(fo!) || IsPlateLike(fo!) || IsBolt(fo!));

        public static int BoltCount(FilerObject fo)
        {
            // Rectangular patterns are checked before the general bolt case and count Nx*Ny, each
            // clamped to at least 1; for Nx 3 and Ny 0 the result is 3. A failed read counts as 1,
            // other bolt patterns count 1 and non-bolts 0.
            if (fo is FinitRectScrewBoltPattern rect)
            {
                int nx = 1;
                int ny = 1;
                try { nx = Math.Max(1, rect.Nx); } catch { nx = 1; }
                try { ny = Math.Max(1, rect.Ny); } catch { ny = 1; }
                return nx * ny;
            }

            return fo is ScrewBoltPattern ? 1 : 0;
        }

        /// <summary>
        /// Display name: bolt order description, beam section, special part block or item
        /// number, or plate size.
        /// </summary>
        public static string ObjectName(FilerObject fo)
        {
            if (fo is ScrewBoltPattern bolt)
                return FormatBolt(bolt);

            if (fo is Beam beam)
            {
                try
                {
                    // Section name is preferred; a blank or whitespace name falls back to the
                    // section type.
                    string sec = (beam.ProfSectionName ?? string.Empty).Trim();
                    if (sec.Length > 0)
                        return sec;
                    return (beam.ProfSectionType ?? string.Empty).Trim();
                }
                catch
                {
                    return string.Empty;
                }
            }

            if (fo is SpecialPart sp)
                return FormatSpecialPart(sp);

            if (fo is Plate plate)
                return FormatPlate(plate);

            // Only plate-like objects that are neither Plate nor SpecialPart reach here and get
            // "Plate"; any other object gets an empty name.
            if (!IsPlateLike(fo))
                return string.Empty;

            return "Plate";
        }

        public static void TrySize(FilerObject fo, out double lengthMm, out double widthMm, out double thickMm)
        {
            // Only Plate yields sizes, with thickness read directly and length and width by
            // reflection; everything else keeps zeros.
            lengthMm = widthMm = thickMm = 0;
            try
            {
                if (fo is Plate plate)
                {
                    thickMm = plate.Thickness;
                    lengthMm = ReadDouble(plate, "Length");
                    widthMm = ReadDouble(plate, "Width");
                }
            }
            catch { }
        }

        private static string FormatPlate(Plate plate)
        {
            try
            {
                double t = plate.Thickness;
                double l = ReadDouble(plate, "Length");
                // Both values must be positive; thickness 10 and length 250.5 give "PLT10x250.5".
                if (t > 0 && l > 0)
                    return $"PLT{Round(t)}x{Round(l)}";
            }
            catch { }

            return "Plate";
        }

        private static string FormatBolt(ScrewBoltPattern bolt)
        {
            try
            {
                // Each property has its own catch, so one failed read keeps its default and the
                // catalogue lookup still runs.
                string itemNo = string.Empty;
                try { itemNo = (bolt.ItemNumber ?? string.Empty).Trim(); } catch { }
                double diaMm = 0;
                try { diaMm = bolt.ScrewDiameter; } catch { }
                string standard = string.Empty;
                try { standard = bolt.Standard ?? string.Empty; } catch { }

                // Looked up without a cap through the flange and without FOH stainless. Any exception gives "Bolt".
                var row = NorbeZa.Support.FastenerCatalog.Lookup(
                    itemNo, diaMm, standard, capThroughFlange: false, fohStainless: false);
                return row.OrderDescription;
            }
            catch
            {
                return "Bolt";
            }
        }

        private static string FormatSpecialPart(SpecialPart sp)
        {
            try
            {
                // Block name comes first, then item number, then the fixed text.
                string block = (sp.BlockName ?? string.Empty).Trim();
                if (block.Length > 0)
                    return block;
            }
            catch { }

            try
            {
                string item = (sp.ItemNumber ?? string.Empty).Trim();
                if (item.Length > 0)
                    return item;
            }
            catch { }

            return "Special part";
        }

        private static double ReadDouble(object obj, string prop)
        {
            try
            {
                // Reads a public property by name; a double, float or int value is returned, and a
                // missing property, null or any other type gives 0.
                var pi = obj.GetType().GetProperty(prop);
                if (pi == null)
                    return 0;
                var v = pi.GetValue(obj);
                return v switch
                {
                    double d => d,
                    float f => f,
                    int i => i,
                    _ => 0
                };
            }
            catch
            {
                return 0;
            }
        }

        private static string Round(double v)
        {
            // Rounds to two decimals and drops decimals for whole values: 12.004 gives "12" and
            // 12.5 gives "12.5".
            double r = Math.Round(v, 2);
            if (Math.Abs(r - Math.Round(r)) < 0.001)
                return Math.Round(r).ToString("0");
            return r.ToString("0.##");
        }
    }
}
