/*
 * Estimates steel or timber mass for bill-of-materials rows. BeamKg multiplies a kg/m value parsed
 * from the section text by the length in metres, and PlateKg multiplies box volume by density. The
 * section parser tries patterns in a fixed order and returns the first value found, with 0 meaning
 * unknown; results round to three decimals.
 */
using System;
using System.Globalization;
using System.Text.RegularExpressions;

namespace NorbeZa.Bom

{
    /// <summary>Rough tonnage for BOM review — not fabrication / structural certification weights.</summary>
    public static class BomWeightEstimator
    {
        public const double SteelDensityKgPerM3 = 7850.0;

        /// <summary>Timber treads/landings (indicative).</summary>
        public const double TimberChipboardDensityKgPerM3 = 650.0;

        /// <summary>Beam / run / post by member section + total length (mm). 0 if unknown section.</summary>
        public static double BeamKg(string section, double lengthMm)
        {
            // Negative lengths clamp to zero, and anything under 1 mm returns 0. Example: 'UB
            // 254X146X37' over 6000 mm gives 37 × 6 = 222 kg.
            var L = Math.Max(0, lengthMm) / 1000.0;
            if (L < 0.001) return 0;

            var kgM = KgPerMetreFromSection(section);
            if (kgM <= 0) return 0;

            return Math.Round(kgM * L, 3);
        }

        /// <summary>Plate / tread — solid box steel (or timber when flagged).</summary>
        public static double PlateKg(double lengthMm, double widthMm, double thicknessMm, bool timber)
        {
            // Example: 1000 × 300 × 10 mm of steel gives 1 × 0.3 × 0.01 × 7850 = 23.55 kg; any
            // dimension below 0.001 mm returns 0.
            var lm = Math.Max(0, lengthMm) / 1000.0;
            var wm = Math.Max(0, widthMm) / 1000.0;
            var tm = Math.Max(0, thicknessMm) / 1000.0;
            if (lm < 1e-6 || wm < 1e-6 || tm < 1e-6) return 0;
            var rho = timber ? TimberChipboardDensityKgPerM3 : SteelDensityKgPerM3;
            return Math.Round(lm * wm * tm * rho, 3);
        }

        /// <summary>
        /// Returns steel mass per metre (kg/m) from spec like "203X133X25", "SHS 50X3", "254X146X37", "RSA 50X6".
        /// </summary>
        public static double KgPerMetreFromSection(string section)
        {
            // Before any pattern is tried, the input is trimmed and uppercased, × becomes X and
            // runs of spaces collapse to one; blank input returns 0.
            var s = Normalize(section);
            if (s.Length == 0) return 0;

            // 1) UB / UC / PFC / UBP / CH: "UB 254X146X37" or "203X133X25" (depth × width × kg/m) — common in templates.
            var mUbUc = Regex.Match(
                s,
                @"(?:^|\s)(?:UB|UC|UBP|RSA|PFC|CH)\s*(\d+)\s*[X×]\s*(\d+)\s*[X×]\s*(\d+(?:\.\d+)?)\b",
                RegexOptions.IgnoreCase);
            // For the prefixed sections listed in the pattern, the third number is taken directly
            // as kg/m when it lies strictly between 0 and 500.
            if (mUbUc.Success &&
                double.TryParse(mUbUc.Groups[3].Value, NumberStyles.Float, CultureInfo.InvariantCulture, out var webUb) &&
                webUb > 0 && webUb < 500)
                return webUb;

            // 1b) Bare "D X W X t" fragments (strings often built as "254X146X37")
            var mBare = Regex.Match(s, @"^(\d{2,4})\s*[X×]\s*(\d{2,3})\s*[X×]\s*(\d+(?:\.\d+)?)$");
            // A bare triplet qualifies only when its first number has 2–4 digits and is at least
            // 100, and its second has 2–3 digits. So '254X146X37' returns 37, while '50X50X3'
            // falls through to the hollow-section test.
            if (mBare.Success &&
                double.TryParse(mBare.Groups[3].Value, NumberStyles.Float, CultureInfo.InvariantCulture, out var webLoose) &&
                webLoose > 0 && webLoose < 500 &&
                Parse(mBare.Groups[1].Value) >= 100)
                return webLoose;

            // 2) SHS / RHS: "SHS 50X3" | "SHS 100X100X6" | "RHS 80X40X3"
            var mSq = Regex.Match(
                s,
                @"(?:^|\s)(?:SHS|RHS)\s*(\d+(?:\.\d+)?)\s*[X×]\s*(?:(\d+(?:\.\d+)?)\s*[X×]\s*)?(\d+(?:\.\d+)?)\b",
                RegexOptions.IgnoreCase);
            // Bare D X W X t text not taken above is tried as a rectangular hollow section.
            if (!mSq.Success)
                mSq = Regex.Match(s, @"^(\d+(?:\.\d+)?)\s*[X×]\s*(\d+(?:\.\d+)?)\s*[X×]\s*(\d+(?:\.\d+)?)$");

            if (mSq.Success)
            {
                var a = Parse(mSq.Groups[1].Value);
                // With only two numbers the section is square, so b copies a.
                var b = mSq.Groups[2].Success && !string.IsNullOrEmpty(mSq.Groups[2].Value)
                    ? Parse(mSq.Groups[2].Value) : a;
                var t = Parse(mSq.Groups[3].Value);
                if (!mSq.Groups[2].Success || string.IsNullOrEmpty(mSq.Groups[2].Value))
                    b = a;

                // Wall thickness must be under 40 and under half the smaller side. Example SHS
                // 50X3: 2500 − 44 × 44 = 564 mm², and 564 × 1e-6 × 7850 = 4.427 kg/m.
                if (a > 0 && b > 0 && t > 0 && t * 2 < Math.Min(a, b) && t < 40)
                {
                    var area = a * b;
                    var inner = Math.Max(0, (a - 2 * t) * (b - 2 * t));
                    var areaMm2 = area - inner;
                    return Math.Round(areaMm2 * 1e-6 * SteelDensityKgPerM3, 3);
                }
            }

            // 3) CHS: "CHS 60.3X3.2" | "PIPE 76.1X5"
            var mPipe = Regex.Match(
                s,
                @"(?:^|\s)(?:CHS|PIPE)\s*(\d+(?:\.\d+)?)\s*[X×]\s*(\d+(?:\.\d+)?)\b",
                RegexOptions.IgnoreCase);
            if (mPipe.Success)
            {
                var od = Parse(mPipe.Groups[1].Value);
                var t = Parse(mPipe.Groups[2].Value);
                if (od > 0 && t > 0 && t * 2 < od)
                {
                    var id = od - 2 * t;
                    // Example CHS 60.3X3.2: the bore is 53.9, so the area is π(60.3² − 53.9²)/4 ≈
                    // 574.0 mm², giving 4.506 kg/m.
                    var areaMm2 = Math.PI * (od * od - id * id) / 4.0;
                    return Math.Round(areaMm2 * 1e-6 * SteelDensityKgPerM3, 3);
                }
            }

            // 4) Kingspan-style "KS2506013 SP" fragments where trailing 2 digits look like thickness mm
            if (s.Contains("KS", StringComparison.OrdinalIgnoreCase) ||
                s.Contains("TB", StringComparison.OrdinalIgnoreCase))
            {
                // Reached for any text containing KS or TB once the tube patterns gave nothing; a
                // zero result moves on to the flat-bar check.
                var thk = KingspanApproxKgPerM(s);
                if (thk > 0) return thk;
            }

            // 5) Flat bar / flat plate rectangle  "FL 150X10" (no flange-thick token above)
            var mFl = Regex.Match(s, @"(?:^|\s)FL\s*(\d+(?:\.\d+)?)\s*[X×]\s*(\d+(?:\.\d+)?)\b", RegexOptions.IgnoreCase);
            if (mFl.Success)
            {
                var wMm = Parse(mFl.Groups[1].Value);
                var tMm = Parse(mFl.Groups[2].Value);
                // Width × thickness gives the area. Example FL 150X10: 1500 mm² gives 11.775 kg/m.
                return Math.Round(wMm * tMm * 1e-6 * SteelDensityKgPerM3, 3);
            }

            return 0;
        }

        private static double KingspanApproxKgPerM(string s)
        {
            var u = s.ToUpperInvariant();
            // The listed code fragments return fixed values and are checked in this order.
            if (u.Contains("KS2506013", StringComparison.Ordinal)) return 13.0;
            if (u.Contains("KS25010014", StringComparison.Ordinal)) return 14.0;
            if (u.Contains("KS25010015", StringComparison.Ordinal)) return 15.0;
            if (u.Contains("KS2006013", StringComparison.Ordinal)) return 11.5;
            if (u.Contains("KS3006013", StringComparison.Ordinal)) return 15.0;
            if (u.Contains("TB 12", StringComparison.Ordinal) || u.Contains("TB12", StringComparison.Ordinal)) return 3.5;

            // Otherwise, KS followed by at least seven digits has its last two read as kg/m, but
            // only when they are between 5 and 40.
            var m = Regex.Match(u, @"KS\d{5,}(\d{2})\b");
            if (m.Success && double.TryParse(m.Groups[1].Value, NumberStyles.Integer, CultureInfo.InvariantCulture, out var t)
                && t >= 5 && t <= 40)
                return (double)t;

            return 0;
        }

        private static string Normalize(string section)
        {
            if (string.IsNullOrWhiteSpace(section)) return "";
            var t = section.Trim().Replace("×", "X", StringComparison.Ordinal).Replace("  ", " ", StringComparison.Ordinal);
            while (t.Contains("  ", StringComparison.Ordinal))
                t = t.Replace("  ", " ", StringComparison.Ordinal);
            return t.ToUpperInvariant();
        }

        private static double Parse(string v)
        {
            // Unparseable text becomes 0 instead of throwing.
            if (!double.TryParse(v, NumberStyles.Float, CultureInfo.InvariantCulture, out var x)) return 0;
            return x;
        }
    }
}
