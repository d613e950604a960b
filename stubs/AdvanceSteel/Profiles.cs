// Stand-in for the Advance Steel profile library (Autodesk.AdvanceSteel.Profiles), written from the plug-in's calls; a small section table, sizes parsed from the section names.
using System.Globalization;
using System.Text.RegularExpressions;
using Autodesk.AdvanceSteel.Geometry;

namespace Autodesk.AdvanceSteel.Profiles
{
    public class ProfileName : IDisposable
    {
        internal ProfileName(string name) => Name = name;
        public string Name { get; }
        public void Dispose() { }
    }

    public class ProfileType : IDisposable
    {
        readonly Section _s;
        internal ProfileType(Section s) => _s = s;

        /// <summary>The section's display name.</summary>
        public string RunName => _s.Name;
        /// <summary>The section table's key.</summary>
        public string InternalName => _s.TypeName;

        public void GetSectionClass(out string sectionType, out string sectionName)
        {
            sectionType = _s.TypeName;
            sectionName = _s.Name;
        }

        /// <summary>Bounding box of the cross-section, centred on the section's origin (z = 0).</summary>
        public void GetGeomExtents(out Point3d min, out Point3d max)
        {
            min = new Point3d(-_s.Width / 2, -_s.Height / 2, 0);
            max = new Point3d(_s.Width / 2, _s.Height / 2, 0);
        }

        public void Dispose() { }
    }

    /// <summary>Looks sections up by "type#@§@#name", by name within a section class letter, or the class's default.</summary>
    public static class ProfilesManager
    {
        internal const string Separator = "#@§@#";

        /// <summary>
        /// Answers come from the fixed Family table and from parsing the section name, unlike
        /// Advance Steel, which looks sections up in its installed profile database. A name this
        /// table cannot parse gives null here, even where that database holds the section.
        /// </summary>
        public static ProfileName? GetFirstProfileName(string sectionName, string sectionClass)
        {
            foreach (var f in Family.All.Where(f => f.HasClass(sectionClass)))
                if (f.Parse(sectionName) is { } s)
                    return new ProfileName(Compose(s.TypeName, s.Name));
            return null;
        }

        public static ProfileName? GetProfTypeAsDefault(string sectionClass)
            => Family.All.FirstOrDefault(f => f.HasClass(sectionClass)) is { } f ? new ProfileName(Compose(f.TypeName, f.Default)) : null;

        /// <summary>
        /// The returned type carries sizes read from the name, from the RolledSizes row or from
        /// Estimate. They are not the section values stored in Advance Steel's profile database, so
        /// extents and areas can differ from the real ones.
        /// </summary>
        public static ProfileType? GetProfileType(ProfileName name) => Resolve(name?.Name) is { } s ? new ProfileType(s) : null;

        internal static string Compose(string type, string name) => string.IsNullOrEmpty(type) ? name ?? "" : type + Separator + name;

        internal static void Split(string? profName, out string type, out string name)
        {
            profName = (profName ?? "").Trim();
            int i = profName.IndexOf(Separator, StringComparison.Ordinal);
            type = i < 0 ? "" : profName[..i].Trim();
            name = i < 0 ? profName : profName[(i + Separator.Length)..].Trim();
        }

        /// <summary>The section for a profile name (with or without its type), or null when the table has none.</summary>
        internal static Section? Resolve(string? profName)
        {
            Split(profName, out var type, out var name);
            if (name.Length == 0) return null;
            var families = type.Length == 0 ? Family.All
                : Family.All.Where(f => f.IsNamed(type));
            foreach (var f in families)
                if (f.Parse(name) is { } s) return s;
            return null;
        }
    }

    internal enum Shape { I, Channel, Box, Tube, Angle, Flat, Bar, Sigma, Rod }

    /// <summary>One section: its outer size and its area (the weight per metre follows from steel density 7850 kg/m3).</summary>
    internal sealed record Section(string TypeName, string Name, Shape Shape, double Height, double Width, double AreaMm2, double Tw = 0, double Tf = 0);

    /// <summary>A section type of the table: its key, display name, class letters, name prefixes and how sizes read from the name.</summary>
    internal sealed class Family
    {
        public string TypeName = "", RunName = "", Classes = "", Default = "", Codes = "";
        public Shape Shape;
        public string[] Prefixes = Array.Empty<string>();
        public bool BareDims;
        public Func<double[], string> Format = d => "";

        /// <summary>A section type argument names this family by its key, display name or short family code ("UB", "SHS"...).</summary>
        public bool IsNamed(string type) => TypeName.Equals(type, StringComparison.OrdinalIgnoreCase) || RunName.Equals(type, StringComparison.OrdinalIgnoreCase)
            || Codes.Split(' ').Contains(type, StringComparer.OrdinalIgnoreCase);

        public bool HasClass(string letter) => !string.IsNullOrWhiteSpace(letter) && Classes.Split(' ').Contains(letter.Trim().ToUpperInvariant());

        static string N(double v) => v.ToString("0.###", CultureInfo.InvariantCulture);
        static readonly Regex Dims = new(@"^(\d+(?:\.\d+)?)(?:[xX×*](\d+(?:\.\d+)?))?(?:[xX×*](\d+(?:\.\d+)?))?$");

        public Section? Parse(string? raw)
        {
            string s = (raw ?? "").Replace(" ", "").Trim();
            string? rest = null;
            foreach (var p in Prefixes.OrderByDescending(p => p.Length))
                if (s.StartsWith(p.Replace(" ", ""), StringComparison.OrdinalIgnoreCase)) { rest = s[p.Replace(" ", "").Length..]; break; }
            if (rest == null && BareDims) rest = s;
            if (rest == null) return null;
            double[] d;
            if (Shape == Shape.Sigma)
            {
                var m = Regex.Match(rest, @"^(?:KS)?(\d{3})(\d{2,3})(\d{2})$", RegexOptions.IgnoreCase);
                if (!m.Success) return null;
                d = new[] { double.Parse(m.Groups[1].Value), double.Parse(m.Groups[2].Value), double.Parse(m.Groups[3].Value) / 10 };
            }
            else if (Shape == Shape.Rod)
            {
                var m = Regex.Match(rest, @"^(\d+(?:\.\d+)?)?$");
                if (!m.Success) return null;
                d = new[] { m.Groups[1].Success ? double.Parse(m.Groups[1].Value, CultureInfo.InvariantCulture) : 12 };
            }
            else
            {
                var m = Dims.Match(rest);
                if (!m.Success) return null;
                d = m.Groups.Cast<Group>().Skip(1).Where(g => g.Success).Select(g => double.Parse(g.Value, CultureInfo.InvariantCulture)).ToArray();
            }
            return Build(d);
        }

        Section? Build(double[] d)
        {
            double h, w, area, tw = 0, tf = 0;
            switch (Shape)
            {
                case Shape.Tube when d.Length == 2 && d[1] * 2 < d[0]:
                    h = w = d[0]; tw = d[1];
                    area = Math.PI / 4 * (d[0] * d[0] - Math.Pow(d[0] - 2 * d[1], 2));
                    break;
                case Shape.Box when d.Length >= 2:
                    h = d[0]; w = d.Length == 3 ? d[1] : d[0];
                    double t = d[^1];
                    if (d.Length == 3 && TypeName.Contains("square", StringComparison.OrdinalIgnoreCase) && h != w) return null;
                    if (t * 2 >= Math.Min(h, w)) return null;
                    area = h * w - (h - 2 * t) * (w - 2 * t);
                    tw = t;
                    d = d.Length == 3 ? d : new[] { h, w, t };
                    break;
                case Shape.Angle when d.Length == 3 && d[2] < Math.Min(d[0], d[1]):
                    h = d[0]; w = d[1]; tw = d[2];
                    area = d[2] * (d[0] + d[1] - d[2]);
                    break;
                case Shape.Flat when d.Length == 2:
                    w = d[0]; h = d[1];
                    area = d[0] * d[1];
                    break;
                case Shape.Bar when d.Length == 1:
                case Shape.Rod:
                    h = w = d[0];
                    area = Math.PI / 4 * d[0] * d[0];
                    break;
                case Shape.Sigma:
                    h = d[0]; w = d[1]; tw = d[2];
                    area = d[2] * (d[0] + 2 * d[1] + 2 * SigmaLipMm);
                    break;
                case Shape.I or Shape.Channel when d.Length == 3:
                    var key = Format(d);
                    (double ht, double bt, tw, tf) = RolledSizes.TryGetValue(key.ToUpperInvariant(), out var row) ? row : Estimate(d);
                    h = ht; w = bt;
                    area = 2 * bt * tf + (ht - 2 * tf) * tw;
                    break;
                default:
                    return null;
            }
            return new Section(TypeName, Format(d), Shape, h, w, area, tw, tf);
        }

        const double SigmaLipMm = 20;

        /// <summary>A rolled size missing from the table: thicknesses (web 0.6 x flange) that give the nominal mass of its name.</summary>
        static (double, double, double, double) Estimate(double[] d)
        {
            double h = d[0], b = d[1], area = d[2] / 7850e-6;
            // area = 2 b tf + (h - 2 tf) 0.6 tf  ->  -1.2 tf^2 + (2b + 0.6h) tf - area = 0
            double qa = -1.2, qb = 2 * b + 0.6 * h, qc = -area;
            double tf = (-qb + Math.Sqrt(qb * qb - 4 * qa * qc)) / (2 * qa);
            return (h, b, 0.6 * tf, tf);
        }

        /// <summary>Depth, width, web and flange thickness (mm) of the rolled sections the plug-in names.</summary>
        static readonly Dictionary<string, (double H, double B, double Tw, double Tf)> RolledSizes = new()
        {
            ["UB203X133X25"] = (203.2, 133.2, 5.7, 7.8),
            ["UB254X102X22"] = (254.0, 101.6, 5.7, 6.8),
            ["UB254X102X25"] = (257.2, 101.9, 6.0, 8.4),
            ["UB254X102X28"] = (260.4, 102.2, 6.3, 10.0),
            ["UB254X146X31"] = (251.4, 146.1, 6.0, 8.6),
            ["UB254X146X37"] = (256.0, 146.4, 6.3, 10.9),
            ["UB305X102X25"] = (305.1, 101.6, 5.8, 7.0),
            ["UB305X102X28"] = (308.7, 101.8, 6.0, 8.8),
            ["UB305X102X33"] = (312.7, 102.4, 6.6, 10.8),
            ["UB305X165X40"] = (303.4, 165.0, 6.0, 10.2),
            ["UB356X127X33"] = (349.0, 125.4, 6.0, 8.5),
            ["UB406X140X39"] = (398.0, 141.8, 6.4, 8.6),
            ["UB406X178X54"] = (402.6, 177.7, 7.7, 10.9),
            ["UB457X152X60"] = (454.6, 152.9, 8.1, 13.3),
            ["UB457X191X67"] = (453.4, 189.9, 8.5, 12.7),
            ["UB533X210X82"] = (528.3, 208.8, 9.6, 13.2),
            ["UB610X229X101"] = (602.6, 227.6, 10.5, 14.8),
            ["UC152X152X37"] = (161.8, 154.4, 8.0, 11.5),
            ["UC203X203X60"] = (209.6, 205.8, 9.4, 14.2),
            ["PFC100X50X10"] = (100, 50, 5.0, 8.5),
            ["PFC150X75X18"] = (150, 75, 5.5, 10.0),
            ["PFC200X90X30"] = (200, 90, 7.0, 14.0),
        };

        /// <summary>The table, in lookup order (class letters are this stand-in's own grouping).</summary>
        public static readonly Family[] All =
        {
            new() { TypeName = "Universal Beam BS EN10210-2 1990", RunName = "UK Universal Beam", Classes = "I B", Shape = Shape.I, Prefixes = new[] { "UB", "UBP" }, BareDims = true, Format = d => $"UB{N(d[0])}x{N(d[1])}x{N(d[2])}", Codes = "UB", Default = "UB305x102x25" },
            new() { TypeName = "Universal Column BS EN10210-2 1990", RunName = "UK Universal Column", Classes = "H", Shape = Shape.I, Prefixes = new[] { "UC" }, Format = d => $"UC{N(d[0])}x{N(d[1])}x{N(d[2])}", Codes = "UC", Default = "UC203x203x60" },
            new() { TypeName = "Channel PFC BS EN10210-2 1990", RunName = "UK Parallel Flange Channel", Classes = "U C", Shape = Shape.Channel, Prefixes = new[] { "PFC" }, Format = d => $"PFC{N(d[0])}x{N(d[1])}x{N(d[2])}", Codes = "PFC", Default = "PFC150x75x18" },
            new() { TypeName = "Sections_square_cold BS EN10210-2 1990", RunName = "UK SHS", Classes = "W", Shape = Shape.Box, Prefixes = new[] { "SHS", "SHScf", "SHC" }, BareDims = true, Format = d => $"SHS{N(d[1])}X{N(d[2])}", Codes = "SHS", Default = "SHS50X4" },
            new() { TypeName = "UK Advance Celsius SHS", RunName = "Celsius SHS", Classes = "W", Shape = Shape.Box, Prefixes = new[] { "SHSc", "Celsius SHS", "CelsiusSHS" }, Format = d => $"SHSc{N(d[1])}x{N(d[2])}", Codes = "Celsius", Default = "SHSc50x4" },
            new() { TypeName = "Sections_rectangular BS EN10210-2 1990", RunName = "UK RHS", Classes = "W R", Shape = Shape.Box, Prefixes = new[] { "RHS", "RHC" }, Format = d => $"RHS{N(d[0])}X{N(d[1])}X{N(d[2])}", Codes = "RHS", Default = "RHS100X50X4" },
            new() { TypeName = "CircularHollow BS EN10210-2 1990", RunName = "UK CHS", Classes = "O P R W", Shape = Shape.Tube, Prefixes = new[] { "CHS", "Ch" }, Format = d => $"Ch{N(d[0])}x{N(d[1])}", Codes = "CHS", Default = "Ch48.3x3.2" },
            new() { TypeName = "CircularHollow BS EN10219-2 1997", RunName = "UK CHS cold formed", Classes = "O P", Shape = Shape.Tube, Prefixes = new[] { "Cc", "CHSc" }, Format = d => $"Cc{N(d[0])}x{N(d[1])}", Default = "Cc48.3x2.5" },
            new() { TypeName = "Angle_eq BS EN10210-2 1990", RunName = "UK Equal Angle", Classes = "L A", Shape = Shape.Angle, Prefixes = new[] { "RSEA", "RSA", "EA", "L" }, Format = d => $"RSEA {N(d[0])}x{N(d[1])}x{N(d[2])}", Codes = "RSA Angle", Default = "RSEA 50x50x5" },
            new() { TypeName = "Advance UKA Equal", RunName = "UK Advance Angle", Classes = "L A", Shape = Shape.Angle, Prefixes = new[] { "UKEA" }, Format = d => $"UKEA{N(d[0])}x{N(d[1])}x{N(d[2])}", Default = "UKEA50x50x5" },
            new() { TypeName = "Flat nach DIN", RunName = "Flat", Classes = "F", Shape = Shape.Flat, Prefixes = new[] { "FL", "FLAT" }, Format = d => $"FL{N(d[0])}X{N(d[1])}", Codes = "FL Flat", Default = "FL80X10" },
            new() { TypeName = "Round nach DIN", RunName = "Round bar", Classes = "D R", Shape = Shape.Bar, Prefixes = new[] { "RD", "ROND" }, Format = d => $"RD{N(d[0])}", Codes = "RD", Default = "RD16" },
            new() { TypeName = "RoundBar EN 10060", RunName = "Round bar EN 10060", Classes = "D", Shape = Shape.Bar, Prefixes = new[] { "RB" }, Format = d => $"RB {N(d[0])}", Default = "RB 16" },
            new() { TypeName = "Usr Kingspan SBS - Sigma Sections", RunName = "Kingspan Sigma", Classes = "Z C S", Shape = Shape.Sigma, Prefixes = new[] { "KSB KS", "KSB", "KS" }, Format = d => $"KSB KS{N(d[0])}{N(d[1])}{(int)Math.Round(d[2] * 10):00}", Codes = "Sigma", Default = "KSB KS2506013" },
            new() { TypeName = "Kingspan Offsite Sigma Section", RunName = "Kingspan Offsite Sigma", Classes = "Z S", Shape = Shape.Sigma, Prefixes = new[] { "KS" }, Format = d => $"KS{N(d[0])}{N(d[1])}{(int)Math.Round(d[2] * 10):00}", Default = "KS2506013" },
            new() { TypeName = "KSP Rod Accessories", RunName = "Threaded rod", Classes = "T", Shape = Shape.Rod, Prefixes = new[] { "KSP TR" }, Format = d => "KSP TR", Default = "KSP TR" },
        };
    }
}
