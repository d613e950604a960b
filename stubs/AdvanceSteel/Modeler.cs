// Stand-in for the Advance Steel body modeler (Autodesk.AdvanceSteel.Modeler), written from the plug-in's calls; faceted part bodies built from section, contour and bolt data.
using Autodesk.AdvanceSteel.Geometry;
using Autodesk.AdvanceSteel.Profiles;

namespace Autodesk.AdvanceSteel.Modeler
{
    public class BodyContext
    {
        public enum eBodyContext { kNormal, kDetailed }
    }

    /// <summary>One face: 0-based indices into the body's vertices; loops are not closed.</summary>
    public class FaceInfo
    {
        internal FaceInfo(int[] outer, int[][] inner) { OuterContour = outer; InnerContours = inner; }
        public int[] OuterContour { get; }
        public int[][] InnerContours { get; }
    }

    /// <summary>A closed faceted solid in world coordinates (mm).</summary>
    public class ModelerBody
    {
        internal readonly List<Point3d> Vertices = new();
        internal readonly List<FaceInfo> Faces = new();

        public void getBrepInfo(out Point3d[] vertices, out FaceInfo[] faces)
        {
            vertices = Vertices.ToArray();
            faces = Faces.ToArray();
        }

        /// <summary>Extrudes an outline (outer loop plus holes, in the frame's x/y) along the frame's z from z0 to z1.</summary>
        internal void Prism(Matrix3d frame, IReadOnlyList<(double X, double Y)> outer, IReadOnlyList<IReadOnlyList<(double X, double Y)>> holes, double z0, double z1)
        {
            if (outer.Count < 3) return;
            var loops = new List<(int[] Bottom, int[] Top)>();
            foreach (var loop in new[] { outer }.Concat(holes))
            {
                int[] Ring(double z) => loop.Select(p => { Vertices.Add(frame.Transform(new Point3d(p.X, p.Y, z))); return Vertices.Count - 1; }).ToArray();
                loops.Add((Ring(z0), Ring(z1)));
            }
            Faces.Add(new FaceInfo(Enumerable.Reverse(loops[0].Bottom).ToArray(), loops.Skip(1).Select(l => Enumerable.Reverse(l.Bottom).ToArray()).ToArray()));
            Faces.Add(new FaceInfo(loops[0].Top, loops.Skip(1).Select(l => l.Top).ToArray()));
            foreach (var (b, t) in loops)
                for (int i = 0; i < b.Length; i++)
                {
                    int j = (i + 1) % b.Length;
                    Faces.Add(new FaceInfo(new[] { b[i], b[j], t[j], t[i] }, Array.Empty<int[]>()));
                }
        }

        static (double, double)[] Rect(double w, double h) => new[] { (-w / 2, -h / 2), (w / 2, -h / 2), (w / 2, h / 2), (-w / 2, h / 2) };

        static (double, double)[] Circle(double d) => Enumerable.Range(0, 16)
            .Select(i => (d / 2 * Math.Cos(i * Math.PI / 8), d / 2 * Math.Sin(i * Math.PI / 8))).ToArray();

        /// <summary>Section outline in its own x (width) / y (height), with holes for hollow sections.</summary>
        internal static ((double X, double Y)[] Outer, (double X, double Y)[][] Holes) Outline(Section s)
        {
            double h = s.Height, b = s.Width, tw = s.Tw, tf = s.Tf;
            var none = Array.Empty<(double, double)[]>();
            switch (s.Shape)
            {
                case Shape.I when tw > 0 && tf > 0:
                    return (new[] { (-b / 2, -h / 2), (b / 2, -h / 2), (b / 2, -h / 2 + tf), (tw / 2, -h / 2 + tf), (tw / 2, h / 2 - tf), (b / 2, h / 2 - tf),
                        (b / 2, h / 2), (-b / 2, h / 2), (-b / 2, h / 2 - tf), (-tw / 2, h / 2 - tf), (-tw / 2, -h / 2 + tf), (-b / 2, -h / 2 + tf) }, none);
                case Shape.Channel when tw > 0 && tf > 0:
                    return (new[] { (-b / 2, -h / 2), (b / 2, -h / 2), (b / 2, -h / 2 + tf), (-b / 2 + tw, -h / 2 + tf), (-b / 2 + tw, h / 2 - tf), (b / 2, h / 2 - tf),
                        (b / 2, h / 2), (-b / 2, h / 2) }, none);
                case Shape.Box when tw > 0:
                    return (Rect(b, h), new[] { Rect(b - 2 * tw, h - 2 * tw) });
                case Shape.Tube when tw > 0:
                    return (Circle(h), new[] { Circle(h - 2 * tw) });
                case Shape.Bar or Shape.Rod or Shape.Tube:
                    return (Circle(h), none);
                case Shape.Angle when tw > 0:
                    return (new[] { (-b / 2, -h / 2), (b / 2, -h / 2), (b / 2, -h / 2 + tw), (-b / 2 + tw, -h / 2 + tw), (-b / 2 + tw, h / 2), (-b / 2, h / 2) }, none);
                default:
                    return (Rect(b, h), none);
            }
        }
    }
}
