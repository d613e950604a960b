/*
 * Turns indexed polygon contours into faces, then writes a model made of such faces as IFC4 STEP
 * text. FaceFromContours looks up index lists in a vertex list, drops repeated points and
 * degenerate loops, and returns an ApIfcFace with an outer loop and any usable holes.
 * ApIfcWriter.Build walks the parts of an ApIfcModel and adds each STEP entity through one
 * StepFile. StepFile numbers records from 1 in the order they are added, so each record is added
 * after the records it cites. WriteContext must run before WriteSpatial, which reads the units id
 * that WriteContext stores.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace NorbeZa.Ifc;

public static class ApIfcMesh
{
    /// <summary>
    /// Loops whose area from Area is below this value, in the squared units of the vertices, count
    /// as degenerate and are dropped.
    /// </summary>
    public const double MinAreaMm2 = 0.01;

    /// <summary>
    /// Returns null when there are fewer than three vertices, or when the outer contour fails to
    /// resolve or is too small. A hole that fails the same checks is skipped and the face is still
    /// returned, so the result can have fewer holes than were passed in.
    /// </summary>
    public static ApIfcFace FaceFromContours(
        IReadOnlyList<(double X, double Y, double Z)> vertices,
        IReadOnlyList<int> outer,
        IEnumerable<int[]>? holes)
    {
        if (vertices is null || vertices.Count < 3)
        {
            return null;
        }

        var loop = Resolve(vertices, outer);
        if (loop is null || Area(loop) < MinAreaMm2)
        {
            return null;
        }

        var face = new ApIfcFace { Outer = new ApIfcLoop() };
        face.Outer.Points.AddRange(loop);
        if (holes is null)
        {
            return face;
        }

        // Each hole is resolved on its own, so one hole may be read zero-based and another
        // one-based.
        foreach (var raw in holes)
        {
            var hole = Resolve(vertices, raw);
            if (hole is null || Area(hole) < MinAreaMm2)
            {
                continue;
            }

            var bound = new ApIfcLoop();
            bound.Points.AddRange(hole);
            face.Holes.Add(bound);
        }

        return face;
    }

    /// <summary>
    /// Newell's method: the per-edge terms add up to twice the vector area of the closed polygon,
    /// and half its length is the area of a planar loop in any orientation. For the unit square
    /// (0,0,0),(1,0,0),(1,1,0),(0,1,0) only z gains anything, 0+0+2+0=2, so the area is 0.5·2=1.
    /// </summary>
    public static double Area(IReadOnlyList<(double X, double Y, double Z)> pts)
    {
        if (pts.Count < 3)
        {
            return 0d;
        }

        var x = 0d;
        var y = 0d;
        var z = 0d;
        for (var i = 0; i < pts.Count; i++)
        {
            var a = pts[i];
            // The modulo closes the loop by pairing the last point with the first.
            var b = pts[(i + 1) % pts.Count];
            x += (a.Y - b.Y) * (a.Z + b.Z);
            y += (a.Z - b.Z) * (a.X + b.X);
            z += (a.X - b.X) * (a.Y + b.Y);
        }

        return 0.5 * Math.Sqrt((x * x) + (y * y) + (z * z));
    }

    /// <summary>
    /// Maps indices to points and accepts either zero-based or one-based indices. Returns null for
    /// fewer than three indices, for an index that fits neither reading, or when fewer than three
    /// distinct points remain.
    /// </summary>
    private static List<(double X, double Y, double Z)> Resolve(
        IReadOnlyList<(double X, double Y, double Z)> vertices,
        IReadOnlyList<int> raw)
    {
        if (raw is null || raw.Count < 3)
        {
            return null;
        }

        // zero stays true only if every index is in [0, Count), and one only if every index is in
        // [1, Count]. high records the largest index and hitZero whether 0 appears.
        var zero = true;
        var one = true;
        var high = int.MinValue;
        var hitZero = false;
        foreach (var value in raw)
        {
            if (value > high) high = value;
            if (value == 0) hitZero = true;
            if (value < 0 || value >= vertices.Count) zero = false;
            if (value < 1 || value > vertices.Count) one = false;
        }

        if (!zero && !one) return null;

        // Indices shift down by one only when the one-based reading fits. When both readings fit,
        // every index is below Count, so high cannot equal Count and the list is read zero-based.
        // With four vertices, [1,2,3,4] fails zero-based because 4 is out of range, so it becomes
        // [0,1,2,3]; [1,2,3] fits both readings and is kept as is.
        var convert = one && (!zero || (high == vertices.Count && !hitZero));
        var result = new List<(double X, double Y, double Z)>(raw.Count);
        foreach (var value in raw)
        {
            var index = convert ? value - 1 : value;
            // The unsigned cast also rejects a negative index in the same comparison.
            if ((uint)index >= (uint)vertices.Count) return null;
            var p = vertices[index];
            // Consecutive points within Same's tolerance collapse into one, so a repeated index or
            // two coincident vertices do not make a zero-length edge.
            if (result.Count > 0 && Same(result[result.Count - 1], p)) continue;
            result.Add(p);
        }

        // A closing point equal to the first is removed, because the loop is closed implicitly.
        if (result.Count > 1 && Same(result[0], result[result.Count - 1]))
        {
            result.RemoveAt(result.Count - 1);
        }

        return result.Count >= 3 ? result : null;
    }

    /// <summary>
    /// Two points count as equal when every coordinate differs by less than 0.001.
    /// </summary>
    private static bool Same(
        (double X, double Y, double Z) a,
        (double X, double Y, double Z) b) =>
        Math.Abs(a.X - b.X) < 1.0e-3 &&
        Math.Abs(a.Y - b.Y) < 1.0e-3 &&
        Math.Abs(a.Z - b.Z) < 1.0e-3;
}

public sealed class ApIfcLoop
{
    public List<(double X, double Y, double Z)> Points { get; } = new();
}

/// <summary>
/// The outer boundary and inner boundaries of one planar face; the writer emits Outer as the face's
/// outer bound and each hole as a plain bound.
/// </summary>
public sealed class ApIfcFace
{
    public ApIfcLoop Outer { get; set; } = new();
    public List<ApIfcLoop> Holes { get; } = new();
}

/// <summary>
/// One exported element. Kind selects the IFC entity through ApIfcClassify, and Layer groups the
/// element's geometry for layer assignment. The colour channels are used only when HasColour and
/// the model's ModelColours are both true.
/// </summary>
public sealed class ApIfcPart
{
    public ApIfcKind Kind { get; init; }
    public string Name { get; init; } = "";
    public string Description { get; init; } = "";
    public string ObjectType { get; init; } = "";
    public string Tag { get; init; } = "";
    public string Layer { get; init; } = "";
    public double Red { get; init; }
    public double Green { get; init; }
    public double Blue { get; init; }
    public bool HasColour { get; init; }
    public List<ApIfcFace> Faces { get; } = new();
    public List<(string Name, string Value)> Properties { get; } = new();
}

/// <summary>
/// Options for a whole export; when ModelColours is false, every part is written in
/// ApIfcWriter.Gray.
/// </summary>
public sealed class ApIfcModel
{
    public string ProjectName { get; init; } = "DaldeVex";
    public string FileName { get; init; } = "model.ifc";
    public string ApplicationVersion { get; init; } = BuildInfo.SemanticVersion;
    public bool ModelColours { get; init; } = true;
    public List<ApIfcPart> Parts { get; } = new();
}

/// <summary>
/// Written counts parts that produced a product; Skipped counts parts with no faces, or with no
/// face that survived loop building.
/// </summary>
public sealed class ApIfcWriteResult
{
    public string Text { get; init; } = "";
    public int Written { get; init; }
    public int Skipped { get; init; }
}

/// <summary>
/// Writes a model as an IFC4 step file.
/// </summary>
public static class ApIfcWriter
{
    /// <summary>
    /// Accumulates the DATA section. Add gives each record the next id and returns it so later
    /// records can cite it. Units, Context and BodyContext hold ids set by WriteContext for records
    /// written after it.
    /// </summary>
    private sealed class StepFile
    {
        private readonly System.Text.StringBuilder _sb = new();
        private int _id;
        private int _guid = 1;

        public int Units { get; set; }
        public int Context { get; set; }
        public int BodyContext { get; set; }

        /// <summary>
        /// Post-increment: the first call returns 1, the next 2, and so on, per StepFile.
        /// </summary>
        public int NextGuid => _guid++;
        public string Body => _sb.ToString();

        public int Add(string body)
        {
            var id = ++_id;
            // The invariant culture keeps the id digits plain whatever the machine's locale.
            _sb.Append(WrapStep("#" + id.ToString(System.Globalization.CultureInfo.InvariantCulture) + "=" + body + ";"));
            _sb.Append('\n');
            return id;
        }

        /// <summary>
        /// Folds one STEP record into 240 character lines at argument breaks,
        /// so no line is too long to read.
        /// A comma inside a quoted string is text, not a break.
        /// </summary>
        private static string WrapStep(string record)
        {
            if (record.Length <= 240)
            {
                return record;
            }

            var sb = new System.Text.StringBuilder(record.Length + (record.Length / 240));
            var lineLength = 0;
            var inQuote = false;
            for (var i = 0; i < record.Length; i++)
            {
                var c = record[i];
                sb.Append(c);
                lineLength++;
                // Inside a string, a quote followed by another quote is an escaped quote. Both are
                // copied and the quote state is left unchanged, so the string is not taken as
                // ended.
                if (c == '\'')
                {
                    if (inQuote && i + 1 < record.Length && record[i + 1] == '\'')
                    {
                        sb.Append(record[++i]);
                        lineLength++;
                        continue;
                    }

                    inQuote = !inQuote;
                }

                // The break comes after the first unquoted comma once the line reaches 240
                // characters. A line can therefore run past 240 until such a comma appears, and a
                // record with no such comma stays on one line.
                if (!inQuote && c == ',' && lineLength >= 240)
                {
                    sb.Append('\n');
                    lineLength = 0;
                }
            }

            return sb.ToString();
        }
    }

    /// <summary>
    /// Grey level used for all three channels when colours are off, when the part has no colour, or
    /// when a channel is NaN.
    /// </summary>
    public const double Gray = 0.72;

    /// <summary>
    /// Writes the fixed header entities, context, placement and spatial tree first. For each part
    /// it then writes a brep, a style, a shape and a product with its properties. It ends with one
    /// containment relation and one layer assignment per layer, an order forced by each record
    /// citing ids returned earlier.
    /// </summary>
    public static ApIfcWriteResult Build(ApIfcModel model)
    {
        var step = new StepFile();
        var owner = WriteHeaderEntities(step, model);
        var context = WriteContext(step);
        var placement = WritePlacement(step);
        var spatial = WriteSpatial(step, owner, placement, model.ProjectName, context);
        var ids = new List<int>();
        // Layer names compare case-insensitively, so 'Steel' and 'STEEL' share one assignment; the
        // lists hold brep ids, not product ids.
        var layers = new Dictionary<string, List<int>>(System.StringComparer.OrdinalIgnoreCase);
        // Styles are reused across parts, so each distinct colour is written only once.
        var styles = new Dictionary<(int, int, int), int>();
        var written = 0;
        var skipped = 0;
        foreach (var part in model.Parts)
        {
            if (part.Faces.Count == 0)
            {
                skipped++;
                continue;
            }

            var brep = WriteBrep(step, part);
            if (brep == 0)
            {
                skipped++;
                continue;
            }

            var (r, g, b) = ColourOf(model, part);
            var style = Style(step, styles, r, g, b);
            // The style is attached to the brep item itself, not to the product.
            step.Add($"IFCSTYLEDITEM(#{brep},(#{style}),$)");
            var shape = step.Add($"IFCSHAPEREPRESENTATION(#{step.BodyContext},'Body','Brep',(#{brep}))");
            var def = step.Add($"IFCPRODUCTDEFINITIONSHAPE($,$,(#{shape}))");
            // ApIfcClassify supplies the entity name and trailing arguments for the part's kind;
            // every product uses the same owner history and the one shared local placement.
            var product = step.Add(
                $"{ApIfcClassify.Entity(part.Kind)}(" +
                $"{Guid(step)}," +
                $"#{owner}," +
                $"{Str(part.Name)}," +
                $"{Str(part.Description)}," +
                $"{Str(part.ObjectType)}," +
                $"#{placement}," +
                $"#{def}," +
                $"{Str(part.Tag)}," +
                ApIfcClassify.Tail(part.Kind) + ")");

            WriteProperties(step, owner, product, part);
            ids.Add(product);
            // A blank layer name goes to layer '0'; other names are trimmed.
            var layer = string.IsNullOrWhiteSpace(part.Layer) ? "0" : part.Layer.Trim();
            if (!layers.TryGetValue(layer, out var group))
            {
                group = new List<int>();
                layers[layer] = group;
            }

            group.Add(brep);
            written++;
        }

        // All products go into the storey returned by WriteSpatial in a single relation, which is
        // not written when no part was kept.
        if (ids.Count > 0)
        {
            step.Add(
                $"IFCRELCONTAINEDINSPATIALSTRUCTURE(" +
                $"{Guid(step)},#{owner},$,$,({Join(ids)}),#{spatial})");
        }

        foreach (var item in layers)
        {
            if (item.Value.Count == 0) continue;
            step.Add(
                $"IFCPRESENTATIONLAYERASSIGNMENT(" +
                $"{Str(item.Key)},$,({Join(item.Value)}),$)");
        }

        // The header is added around the data only at the end, because the header cites no entity
        // ids.
        var text = Wrap(model, step.Body);
        return new ApIfcWriteResult { Text = text, Written = written, Skipped = skipped };
    }

    /// <summary>
    /// Builds the text, creates the target folder if the path names one, and writes UTF-8 without a
    /// byte order mark, replacing any existing file.
    /// </summary>
    public static void WriteFile(ApIfcModel model, string path, out ApIfcWriteResult result)
    {
        result = Build(model);
        var folder = System.IO.Path.GetDirectoryName(path);
        if (!string.IsNullOrWhiteSpace(folder))
        {
            System.IO.Directory.CreateDirectory(folder);
        }
        System.IO.File.WriteAllText(path, result.Text, new System.Text.UTF8Encoding(false));
    }

    private static (double R, double G, double B) ColourOf(ApIfcModel model, ApIfcPart part)
    {
        // Colour is kept only when both the model and the part allow it; each channel is clamped
        // to [0,1].
        if (!model.ModelColours || !part.HasColour) return (Gray, Gray, Gray);
        return (Clamp(part.Red), Clamp(part.Green), Clamp(part.Blue));
    }

    /// <summary>
    /// One surface style per distinct colour, shared by every item of that colour.
    /// </summary>
    private static int Style(
        StepFile step,
        Dictionary<(int, int, int), int> styles,
        double r,
        double g,
        double b)
    {
        // Channels are keyed at thousandths, so 0.7204 and 0.7196 both give 720 and share one
        // style; the colour written is the first one seen for that key.
        var key = (
            (int)Math.Round(r * 1000d),
            (int)Math.Round(g * 1000d),
            (int)Math.Round(b * 1000d));
        if (styles.TryGetValue(key, out var existing)) return existing;

        var colour = step.Add($"IFCCOLOURRGB($,{Num(r)},{Num(g)},{Num(b)})");
        var rendering = step.Add($"IFCSURFACESTYLERENDERING(#{colour},$,$,$,$,$,$,$,.NOTDEFINED.)");
        // .BOTH. applies the style to both sides of the surface.
        var style = step.Add($"IFCSURFACESTYLE($,.BOTH.,(#{rendering}))");
        styles[key] = style;
        return style;
    }

    /// <summary>
    /// One brep per part, with faces sharing equal points.
    /// </summary>
    private static int WriteBrep(StepFile step, ApIfcPart part)
    {
        // Point ids are shared only within this part, keyed by coordinates rounded to thousandths,
        // so coincident corners of neighbouring faces cite one IFCCARTESIANPOINT.
        var pointIds = new Dictionary<(long, long, long), int>();
        var faces = new List<int>();
        foreach (var face in part.Faces)
        {
            // A face whose outer loop is unusable is dropped whole, holes included; an unusable
            // hole is dropped alone.
            if (face.Outer.Points.Count < 3) continue;
            var outer = Loop(step, pointIds, face.Outer.Points);
            if (outer == 0) continue;

            var bounds = new List<int>
            {
                step.Add($"IFCFACEOUTERBOUND(#{outer},.T.)")
            };
            foreach (var hole in face.Holes)
            {
                var ring = Loop(step, pointIds, hole.Points);
                if (ring != 0)
                {
                    bounds.Add(step.Add($"IFCFACEBOUND(#{ring},.T.)"));
                }
            }

            faces.Add(step.Add($"IFCFACE((" + Join(bounds) + "))"));
        }

        // Returns 0 when no face survived, which Build counts as a skipped part.
        if (faces.Count == 0) return 0;
        var shell = step.Add($"IFCCLOSEDSHELL((" + Join(faces) + "))");
        return step.Add($"IFCFACETEDBREP(#{shell})");
    }

    private static int Loop(
        StepFile step,
        Dictionary<(long, long, long), int> pointIds,
        List<(double X, double Y, double Z)> pts)
    {
        if (pts.Count < 3) return 0;
        var ids = new List<int>(pts.Count);
        foreach (var p in pts)
        {
            var key = (Scale(p.X), Scale(p.Y), Scale(p.Z));
            if (!pointIds.TryGetValue(key, out var id))
            {
                id = step.Add($"IFCCARTESIANPOINT(({Num(p.X)},{Num(p.Y)},{Num(p.Z)}))");
                pointIds[key] = id;
            }

            // Points that round to the same key get the same id, so consecutive repeats collapse
            // here as well.
            if (ids.Count == 0 || ids[ids.Count - 1] != id) ids.Add(id);
        }

        // A closing repeat of the first point is dropped, and fewer than three distinct ids gives
        // 0 with no loop record.
        if (ids.Count > 1 && ids[0] == ids[ids.Count - 1]) ids.RemoveAt(ids.Count - 1);
        return ids.Count >= 3 ? step.Add($"IFCPOLYLOOP((" + Join(ids) + "))") : 0;
    }

    private static void WriteProperties(StepFile step, int owner, int product, ApIfcPart part)
    {
        if (part.Properties.Count == 0) return;
        var values = new List<int>(part.Properties.Count);
        foreach (var item in part.Properties)
        {
            // Properties with a blank name are left out; an empty value becomes '$', the STEP
            // unset marker.
            if (string.IsNullOrWhiteSpace(item.Name))
            {
                continue;
            }

            var nominal = string.IsNullOrEmpty(item.Value) ? "$" : $"IFCLABEL({Str(item.Value)})";
            values.Add(step.Add(
                $"IFCPROPERTYSINGLEVALUE(" +
                $"{Str(item.Name)},$,{nominal},$)"));
        }

        if (values.Count == 0) return;
        // All of a part's properties go into one set, linked to the product by its own relation;
        // nothing is written when every name was blank.
        var set = step.Add(
            $"IFCPROPERTYSET(" +
            $"{Guid(step)},#{owner},'DaldeVex',$,({Join(values)}))");
        step.Add(
            $"IFCRELDEFINESBYPROPERTIES(" +
            $"{Guid(step)},#{owner},$,$,(#{product}),#{set})");
    }

    /// <summary>
    /// Owner history chain: the organisation and person form the owning user, and the application
    /// record carries the model's ApplicationVersion.
    /// </summary>
    private static int WriteHeaderEntities(StepFile step, ApIfcModel model)
    {
        var org = step.Add("IFCORGANIZATION($,'DaldeVex Design',$,$,$)");
        var person = step.Add("IFCPERSON($,'DaldeVex',$,$,$,$,$,$)");
        var po = step.Add($"IFCPERSONANDORGANIZATION(#{person},#{org},$)");
        var app = step.Add($"IFCAPPLICATION(#{org},{Str(model.ApplicationVersion)},'DaldeVex IFC','DaldeVex')");
        return step.Add($"IFCOWNERHISTORY(#{po},#{app},$,.ADDED.,$,$,$,$)");
    }

    private static int WriteContext(StepFile step)
    {
        var origin = step.Add("IFCCARTESIANPOINT((0.,0.,0.))");
        var up = step.Add("IFCDIRECTION((0.,0.,1.))");
        var axis = step.Add("IFCDIRECTION((1.,0.,0.))");
        var world = step.Add($"IFCAXIS2PLACEMENT3D(#{origin},#{up},#{axis})");
        // Lengths are in millimetres, while area and volume stay in square and cubic metres.
        var length = step.Add("IFCSIUNIT(*,.LENGTHUNIT.,.MILLI.,.METRE.)");
        var area = step.Add("IFCSIUNIT(*,.AREAUNIT.,$,.SQUARE_METRE.)");
        var volume = step.Add("IFCSIUNIT(*,.VOLUMEUNIT.,$,.CUBIC_METRE.)");
        var angle = step.Add("IFCSIUNIT(*,.PLANEANGLEUNIT.,$,.RADIAN.)");
        var units = step.Add($"IFCUNITASSIGNMENT((#{length},#{area},#{volume},#{angle}))");
        // A three-dimensional model context with precision 0.01 on the world axes; the Body
        // subcontext is the one every shape representation cites.
        var project = step.Add($"IFCGEOMETRICREPRESENTATIONCONTEXT($,'Model',3,0.01,#{world},$)");
        var body = step.Add($"IFCGEOMETRICREPRESENTATIONSUBCONTEXT('Body','Model',*,*,*,*,#{project},$,.MODEL_VIEW.,$)");
        step.BodyContext = body;
        step.Units = units;
        step.Context = project;
        return project;
    }

    /// <summary>
    /// One placement at the origin, shared by the site, building, storey and every product, so all
    /// geometry is in one coordinate system.
    /// </summary>
    private static int WritePlacement(StepFile step)
    {
        var origin = step.Add("IFCCARTESIANPOINT((0.,0.,0.))");
        var up = step.Add("IFCDIRECTION((0.,0.,1.))");
        var axis = step.Add("IFCDIRECTION((1.,0.,0.))");
        var world = step.Add($"IFCAXIS2PLACEMENT3D(#{origin},#{up},#{axis})");
        return step.Add($"IFCLOCALPLACEMENT($,#{world})");
    }

    /// <summary>
    /// Writes the project, site, building and storey and links each to the next with an aggregation
    /// relation. Returns the storey id for the containment relation. Reads step.Units, so
    /// WriteContext must run first.
    /// </summary>
    private static int WriteSpatial(
        StepFile step,
        int owner,
        int placement,
        string projectName,
        int context)
    {
        var project = step.Add($"IFCPROJECT({Guid(step)},#{owner},{Str(projectName)},$,$,$,$,(#{context}),#{step.Units})");
        var site = step.Add($"IFCSITE({Guid(step)},#{owner},{Str(projectName)},$,$,#{placement},$,$,.ELEMENT.,$,$,$,$,$)");
        var building = step.Add($"IFCBUILDING({Guid(step)},#{owner},{Str(projectName)},$,$,#{placement},$,$,.ELEMENT.,$,$,$)");
        var storey = step.Add($"IFCBUILDINGSTOREY({Guid(step)},#{owner},'Model',$,$,#{placement},$,$,.ELEMENT.,0.)");
        step.Add($"IFCRELAGGREGATES({Guid(step)},#{owner},$,$,#{project},(#{site}))");
        step.Add($"IFCRELAGGREGATES({Guid(step)},#{owner},$,$,#{site},(#{building}))");
        step.Add($"IFCRELAGGREGATES({Guid(step)},#{owner},$,$,#{building},(#{storey}))");
        return storey;
    }

    private static string Wrap(ApIfcModel model, string data)
    {
        // The timestamp is local time, so the text differs between runs even though entity ids and
        // GUIDs repeat.
        var now = DateTime.Now.ToString("yyyy-MM-ddTHH:mm:ss", System.Globalization.CultureInfo.InvariantCulture);
        var sb = new System.Text.StringBuilder();
        sb.AppendLine("ISO-10303-21;");
        sb.AppendLine("HEADER;");
        sb.AppendLine("FILE_DESCRIPTION(('ViewDefinition [CoordinationView_V2.0]'),'2;1');");
        sb.Append("FILE_NAME(")
            .Append(Str(model.FileName)).Append(',')
            .Append(Str(now)).Append(",('DaldeVex'),('DaldeVex Design'),")
            .Append("'DaldeVex IFC','Advance Steel','');\n");
        sb.AppendLine("FILE_SCHEMA(('IFC4'));");
        sb.AppendLine("ENDSEC;");
        sb.AppendLine("DATA;");
        sb.Append(data);
        sb.AppendLine("ENDSEC;");
        sb.AppendLine("END-ISO-10303-21;");
        return sb.ToString();
    }

    /// <summary>
    /// Writes the counter value as 22 base-64 digits, most significant first, padded with '0' and
    /// quoted for STEP. The first id gives twenty-one '0' characters then '1'; 65 ends in '11'.
    /// </summary>
    private static string Guid(StepFile step)
    {
        // Ids from a counter, so a save gives the same ids every time.
        var v = step.NextGuid;
        const string digits = "0123456789ABCDEFGHIJKLMNOPQRSTUVWXYZabcdefghijklmnopqrstuvwxyz_$";
        Span<char> chars = stackalloc char[22];
        for (var i = 21; i >= 0; i--)
        {
            chars[i] = digits[v % 64];
            v /= 64;
        }

        return "'" + new string(chars) + "'";
    }

    private static string Join(List<int> ids)
    {
        var sb = new System.Text.StringBuilder();
        for (var i = 0; i < ids.Count; i++)
        {
            if (i > 0) sb.Append(',');
            sb.Append('#').Append(ids[i]);
        }

        return sb.ToString();
    }

    /// <summary>
    /// Rounds to thousandths for point keys: 1.0004 and 0.9996 both give 1000.
    /// </summary>
    private static long Scale(double v) => (long)Math.Round(v * 1000d);

    private static double Clamp(double v)
    {
        if (double.IsNaN(v)) return Gray;
        return v < 0d ? 0d : v > 1d ? 1d : v;
    }

    /// <summary>
    /// Non-finite values are written as zero. Up to five decimals are kept, and a trailing point is
    /// added because STEP reals need one: 2 gives '2.' and 0.123456 gives '0.12346'.
    /// </summary>
    private static string Num(double v)
    {
        if (double.IsNaN(v) || double.IsInfinity(v)) return "0.";
        var s = v.ToString("0.#####", System.Globalization.CultureInfo.InvariantCulture);
        return s.Contains('.') ? s : s + ".";
    }

    /// <summary>
    /// Null or empty gives '$', but whitespace-only text trims to '' and is written as an empty
    /// string. The 240 character cap applies before escaping, so the quoted result can be longer.
    /// </summary>
    public static string Str(string value)
    {
        if (string.IsNullOrEmpty(value)) return "$";
        // Step uses '' inside a string and \\ for a backslash.
        // Cap the length so a long name does not overrun a line.
        var clean = value.Replace("\r", " ").Replace("\n", " ").Trim();
        if (clean.Length > 240) clean = clean.Substring(0, 240);
        return "'" + clean.Replace("\\", "\\\\").Replace("'", "''") + "'";
    }
}
