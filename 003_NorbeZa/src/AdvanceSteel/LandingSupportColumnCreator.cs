namespace NorbeZa.AdvanceSteel;

using System;
using System.Collections.Generic;
using System.Linq;
using NorbeZa.Calculations;
using NorbeZa.Configuration;
using NorbeZa.Models;
using Autodesk.AdvanceSteel.CADAccess;
using Autodesk.AdvanceSteel.CADLink.Database;
using Autodesk.AdvanceSteel.Geometry;
using Autodesk.AdvanceSteel.Modelling;
using AcAppServices = Autodesk.AutoCAD.ApplicationServices;

/// <summary>
/// Creates the intermediate-landing support columns: an SHS column on a base plate at FFL, a
/// vertical end plate beside its top bearing on the stringer's inner face, and M16 SET bolts
/// from that end plate into the matching stringer(s).
/// </summary>
public static class LandingSupportColumnCreator
{
    private const string ProfileKeySeparator = "#@\u00a7@#";

    /// <summary>
    /// Returns the columns, base plates and end plates made, the bolt patterns (two M16 each)
    /// laid, the column profile and one message per failed part.
    /// </summary>
    public static (int Columns, int BasePlates, int EndPlates, int HoldBolts, string Profile, IReadOnlyList<string> Errors) Create(
        IReadOnlyList<LandingSupportColumnSpec> columns,
        SectionDefaults sections,
        IReadOnlyList<CreatedStringerRef> stringers)
    {
        ArgumentNullException.ThrowIfNull(columns);
        ArgumentNullException.ThrowIfNull(sections);
        stringers ??= Array.Empty<CreatedStringerRef>();
        if (columns.Count == 0) return (0, 0, 0, 0, string.Empty, Array.Empty<string>());

        EnsureAcadLayersExist();
        var stringerRanges = stringers.Select(s => (s.IsLeft, s.AlongMin, s.AlongMax)).ToList();

        int made = 0, basePlates = 0, endPlates = 0, bolts = 0;
        string profile = string.Empty;
        var errors = new List<string>();
        foreach (LandingSupportColumnSpec spec in columns)
        {
            string tag = $"landing {spec.LandingIndex + 1} {(spec.IsLeft ? "LH" : "RH")}";

            // Column, base plate and end plate each have their own transaction, so one failed
            // part is recorded and the others are still tried.
            try
            {
                string label = string.Empty;
                ModelTransaction.Execute(() => label = CreateColumn(spec, sections));
                made++;
                if (!string.IsNullOrWhiteSpace(label)) profile = label;
            }
            catch (Exception ex)
            {
                errors.Add($"{tag} column: {ex.Message}");
            }

            try
            {
                ModelTransaction.Execute(() => CreateBasePlate(spec));
                basePlates++;
            }
            catch (Exception ex)
            {
                errors.Add($"{tag} base plate: {ex.Message}");
            }

            Plate? endPlate = null;
            try
            {
                ModelTransaction.Execute(() => endPlate = CreateEndPlate(spec));
                endPlates++;
            }
            catch (Exception ex)
            {
                errors.Add($"{tag} end plate: {ex.Message}");
                continue;
            }

            // The bolts are soft: none laid only warns at the caller.
            try
            {
                ModelTransaction.Execute(() => bolts += BoltEndPlate(endPlate!, spec, stringers, stringerRanges));
            }
            catch
            {
            }
        }

        if (made == 0 && basePlates == 0 && endPlates == 0)
        {
            string first = errors.Count > 0 ? errors[0] : "unknown column error";
            throw new InvalidOperationException("Advance Steel landing support column API failed. First error: " + first);
        }

        return (made, basePlates, endPlates, bolts, profile, errors);
    }

    /// <summary>
    /// World point of an end-plate outline vertex on the plate's mid-plane: along is the
    /// developed X of <see cref="LandingSupportColumnSpec.EndPlateXz"/>, z is world Z.
    /// </summary>
    public static Point3d EndPlateWorldPoint(LandingSupportColumnSpec spec, double along, double z)
    {
        ArgumentNullException.ThrowIfNull(spec);
        if (!spec.HasPlanFrame) return new Point3d(along, spec.EndPlateMidY, z);

        var (rx, ry) = RunDir(spec);
        double t = along - spec.EndPlateAlong0;
        return new Point3d(spec.EndPlateOriginX + rx * t, spec.EndPlateOriginY + ry * t, z);
    }

    private static string CreateColumn(LandingSupportColumnSpec spec, SectionDefaults sections)
    {
        if (spec.ColumnTopZ - spec.ColumnBottomZ < 1.0)
            throw new InvalidOperationException("Column height too small.");

        string type = string.IsNullOrWhiteSpace(sections.LandingColumnSectionType)
            ? "Sections_square_cold BS EN10210-2 1990"
            : sections.LandingColumnSectionType.Trim();
        string size = string.IsNullOrWhiteSpace(sections.LandingColumnSectionSize)
            ? "SHS80X5"
            : sections.LandingColumnSectionSize.Trim();
        string compound = string.IsNullOrWhiteSpace(sections.LandingColumnProfileName)
            ? type + ProfileKeySeparator + size
            : sections.LandingColumnProfileName.Trim();

        var start = new Point3d(spec.CenterX, spec.CenterY, spec.ColumnBottomZ);
        var end = new Point3d(spec.CenterX, spec.CenterY, spec.ColumnTopZ);
        var (ox, oy) = StairLookingUp.VerticalShsOrientation(spec.RunDirX, spec.RunDirY, spec.HasPlanFrame);
        var orientation = new Vector3d(ox, oy, 0);
        if (orientation.GetLength() < 1e-9) orientation = Vector3d.kYAxis;

        var beam = new StraightBeam(compound, start, end, orientation);
        BindProfile(beam, type, size, compound);
        try { beam.RefAxis = Beam.eRefAxis.kCenter; } catch { }
        try { beam.Offsets = new Vector2d(0, 0); } catch { }

        AsElementProps.TrySetLayer(beam, "Stair Columns");
        beam.WriteToDb();
        AsElementProps.Apply(
            beam,
            "Column",
            AsElementProps.StructuralGrade(sections.MaterialName),
            coating: null,
            layerName: "Stair Columns",
            prefix: null,
            itemNumber: null);
        AsElementProps.TrySetLayer(beam, "Stair Columns");

        string prof = Safe(() => beam.ProfName);
        string section = Safe(() => beam.ProfSectionName);
        // The size must show in the profile or section name, e.g. SHS80X5.
        if (!prof.Contains(size, StringComparison.OrdinalIgnoreCase)
            && !section.Contains(size, StringComparison.OrdinalIgnoreCase))
        {
            throw new InvalidOperationException($"{size} not bound (section='{section}', prof='{prof}').");
        }

        return string.IsNullOrWhiteSpace(section) ? prof : section;
    }

    private static void CreateBasePlate(LandingSupportColumnSpec spec)
    {
        if (spec.BasePlateXy.Count < 3)
            throw new InvalidOperationException("Base plate outline needs at least 3 vertices.");
        if (spec.BasePlateThicknessMm <= 0)
            throw new InvalidOperationException("Base plate thickness must be > 0.");

        // Mid-plane half a thickness above FFL, so with half portioning the underside is on FFL
        // and the top meets the column bottom.
        double z = spec.FflZ + spec.BasePlateThicknessMm * 0.5;
        Point3d[] verts = spec.BasePlateXy.Select(p => new Point3d(p.X, p.Y, z)).ToArray();
        var plate = new Plate(new Plane(verts[0], Vector3d.kXAxis, Vector3d.kYAxis), verts)
        {
            Thickness = spec.BasePlateThicknessMm,
        };
        AsElementProps.TrySetLayer(plate, "Stair Base plates");
        plate.WriteToDb();
        plate.Portioning = 0.5;
        AsElementProps.Apply(plate, "Baseplate", AsElementProps.PlateGrade(null),
            coating: null,
            layerName: "Stair Base plates",
            prefix: null,
            itemNumber: null);
        AsElementProps.TrySetLayer(plate, "Stair Base plates");
    }

    private static Plate CreateEndPlate(LandingSupportColumnSpec spec)
    {
        if (spec.EndPlateXz.Count < 3)
            throw new InvalidOperationException("End plate outline needs at least 3 vertices.");
        if (spec.EndPlateThicknessMm <= 0)
            throw new InvalidOperationException("End plate thickness must be > 0.");

        // The outline lies on the plate's mid-plane, half a thickness off the stringer face.
        Point3d[] verts = spec.EndPlateXz.Select(p => EndPlateWorldPoint(spec, p.X, p.Z)).ToArray();
        var (rx, ry) = spec.HasPlanFrame ? RunDir(spec) : (1.0, 0.0);
        var plate = new Plate(new Plane(verts[0], new Vector3d(rx, ry, 0), Vector3d.kZAxis), verts)
        {
            Thickness = spec.EndPlateThicknessMm,
        };
        AsElementProps.TrySetLayer(plate, "Stair Column plates");
        plate.WriteToDb();
        plate.Portioning = 0.5;
        AsElementProps.Apply(plate, "Endplate", AsElementProps.PlateGrade(null),
            coating: null,
            layerName: "Stair Column plates",
            prefix: null,
            itemNumber: null);
        AsElementProps.TrySetLayer(plate, "Stair Column plates");
        return plate;
    }

    /// <summary>
    /// Two bolt columns, 150 apart, each of two M16 60 apart; each column goes into the first
    /// matching same-side stringer whose bolt range holds it. Returns the patterns laid.
    /// </summary>
    private static int BoltEndPlate(
        Plate endPlate,
        LandingSupportColumnSpec spec,
        IReadOnlyList<CreatedStringerRef> stringers,
        IReadOnlyList<(bool IsLeft, double AlongMin, double AlongMax)> ranges)
    {
        IReadOnlyList<LandingEndPlateBoltCalculator.Column> boltColumns =
            LandingEndPlateBoltCalculator.BuildColumns(spec.EndPlateXz);
        if (boltColumns.Count == 0 || ranges.Count == 0) return 0;

        IReadOnlyList<int> matched = LandingEndPlateBoltCalculator.MatchStringerIndices(
            ranges, spec.IsLeft, spec.EndPlateXz.Min(p => p.X), spec.EndPlateXz.Max(p => p.X));

        int laid = 0;
        foreach (LandingEndPlateBoltCalculator.Column column in boltColumns)
        {
            foreach (int k in matched)
            {
                CreatedStringerRef s = stringers[k];
                if (column.Along < s.AlongMin - 1.0 || column.Along > s.AlongMax + 1.0 || s.PlateId.IsNull())
                    continue;
                if (DatabaseManager.Open(s.PlateId) is not Plate stringer) continue;
                laid += BoltCreator.ConnectLandingEndPlateToStringer(endPlate, stringer, spec, column);
                break;
            }
        }

        return laid;
    }

    private static (double X, double Y) RunDir(LandingSupportColumnSpec spec)
    {
        double rx = spec.RunDirX, ry = spec.RunDirY;
        double len = Math.Sqrt(rx * rx + ry * ry);
        // A zero-length run direction falls back to world +X.
        return len < 1e-9 ? (1.0, 0.0) : (rx / len, ry / len);
    }

    private static void BindProfile(StraightBeam beam, string type, string size, string compound)
    {
        try
        {
            if (beam.ChangeProfile(type, size) == 0) return;
        }
        catch { }

        try { beam.ProfName = compound; } catch { }
    }

    private static string Safe(Func<string?> get)
    {
        try { return get()?.Trim() ?? string.Empty; } catch { return string.Empty; }
    }

    private static void EnsureAcadLayersExist()
    {
        var doc = AcAppServices.Core.Application.DocumentManager.MdiActiveDocument;
        if (doc is null) return;
        var db = doc.Database;
        using (doc.LockDocument())
        {
            using var tr = db.TransactionManager.StartTransaction();
            LayerHelper.EnsureLayers(db, tr);
            tr.Commit();
        }
    }
}
