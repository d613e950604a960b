// Stand-in for the AutoCAD .NET API (Autodesk.AutoCAD.Colors), written from the plug-in's calls: index colours as plain data.
namespace Autodesk.AutoCAD.Colors
{
    public enum ColorMethod
    {
        ByLayer,
        ByBlock,
        ByAci,
    }

    public sealed class Color
    {
        private Color(ColorMethod method, short index) { ColorMethod = method; ColorIndex = index; }

        /// <summary>Index 256 means "by layer", 0 "by block"; 1..255 are the index colours.</summary>
        public static Color FromColorIndex(ColorMethod colorMethod, short colorIndex)
        {
            if (colorIndex < 0 || colorIndex > 256) throw new ArgumentOutOfRangeException(nameof(colorIndex));
            var method = colorIndex == 256 ? ColorMethod.ByLayer : colorIndex == 0 ? ColorMethod.ByBlock : colorMethod;
            return new Color(method, colorIndex);
        }

        public ColorMethod ColorMethod { get; }
        public short ColorIndex { get; }
        public bool IsByLayer => ColorMethod == ColorMethod.ByLayer;

        /// <summary>
        /// RGB of the index colour: 1..9 the basic colours, 10..249 a wheel of 24 hues (15 degrees apart) in five
        /// shades, odd indices paler; 250..255 greys. By layer / by block show as white.
        /// </summary>
        public System.Drawing.Color ColorValue
        {
            get
            {
                int i = ColorIndex;
                if (i is <= 0 or >= 256 or 7) return System.Drawing.Color.FromArgb(255, 255, 255);
                if (i < 10)
                    return i switch
                    {
                        1 => System.Drawing.Color.FromArgb(255, 0, 0), 2 => System.Drawing.Color.FromArgb(255, 255, 0),
                        3 => System.Drawing.Color.FromArgb(0, 255, 0), 4 => System.Drawing.Color.FromArgb(0, 255, 255),
                        5 => System.Drawing.Color.FromArgb(0, 0, 255), 6 => System.Drawing.Color.FromArgb(255, 0, 255),
                        8 => System.Drawing.Color.FromArgb(128, 128, 128), _ => System.Drawing.Color.FromArgb(192, 192, 192),
                    };
                if (i >= 250) { int g = 51 + (i - 250) * 204 / 5; return System.Drawing.Color.FromArgb(g, g, g); }
                double hue = (i / 10 - 1) * 15.0, value = new[] { 1.0, 0.65, 0.5, 0.3, 0.15 }[i % 10 / 2], sat = i % 2 == 0 ? 1.0 : 0.5;
                double c = value * sat, x = c * (1 - Math.Abs(hue / 60 % 2 - 1)), m = value - c;
                var (r, gr, b) = (int)(hue / 60) switch { 0 => (c, x, 0.0), 1 => (x, c, 0.0), 2 => (0.0, c, x), 3 => (0.0, x, c), 4 => (x, 0.0, c), _ => (c, 0.0, x) };
                return System.Drawing.Color.FromArgb((int)Math.Round((r + m) * 255), (int)Math.Round((gr + m) * 255), (int)Math.Round((b + m) * 255));
            }
        }

        public override string ToString() => IsByLayer ? "BYLAYER" : ColorMethod == ColorMethod.ByBlock ? "BYBLOCK" : ColorIndex.ToString();
    }
}
