/*
 * Bolts each front stringer plate to a small cleat at every bolt station the calculator yields.
 * Front specs are paired by position with the already created plate references. For each station,
 * a model transaction opens the plate, draws a 10 mm cleat centred on the station and connects
 * cleat and plate with one two-bolt pattern. Cleats and patterns are counted, and per-station
 * failures are collected as messages without being thrown. The Unit and IntoPlate helpers supply
 * the run direction and its signed horizontal normal to both the cleat and the bolt geometry.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using NorbeZa.Calculations;
using NorbeZa.Configuration;
using NorbeZa.Models;
using NorbeZa.Support;
using Autodesk.AdvanceSteel.CADAccess;
using Autodesk.AdvanceSteel.ConstructionTypes;
using Autodesk.AdvanceSteel.Geometry;
using Autodesk.AdvanceSteel.Modelling;

namespace NorbeZa.AdvanceSteel;

/// <summary>
/// Adds a small bolting cleat at each bolt station of a front stringer plate and connects
/// cleat and plate with one Advance Steel bolt pattern of two vertically stacked Set-M16x70 bolts.
/// </summary>
public static class FrontStringerBoltCreator
{
    public static (int plateCount, int boltCount, IReadOnlyList<string> errors) Create(
        IReadOnlyList<StringerPlateSpec> stringers,
        IReadOnlyList<CreatedStringerRef> frontPlates,
        SectionDefaults sections)
    {
        ArgumentNullException.ThrowIfNull(stringers);
        ArgumentNullException.ThrowIfNull(frontPlates);
        ArgumentNullException.ThrowIfNull(sections);

        // With no created plates there is nothing to bolt to, so zeros are returned without
        // filtering the specs.
        if (frontPlates.Count == 0)
        {
            return (0, 0, Array.Empty<string>());
        }

        var fronts = stringers.Where(FrontStringerBoltCalculator.IsFrontPlate).ToList();
        // Pairing is by index, so with 3 front specs and 2 plate references only the first two are
        // bolted.
        int pairs = Math.Min(fronts.Count, frontPlates.Count);
        int plateCount = 0;
        int boltCount = 0;
        var errors = new List<string>();

        for (int i = 0; i < pairs; i++)
        {
            var spec = fronts[i];
            var plateRef = frontPlates[i];
            foreach (var station in FrontStringerBoltCalculator.Stations(spec))
            {
                try
                {
                    int added = 0;
                    ModelTransaction.Execute(() =>
                    {
                        // A reference that does not open as a Plate leaves the station with no
                        // cleat and no bolts.
                        if (DatabaseManager.Open(plateRef.PlateId) is not Plate front)
                        {
                            return;
                        }

                        var cleat = CreateCleat(spec, station, sections);
                        added = Bolt(front, cleat, spec, station);
                    });
                    plateCount++;
                    boltCount += added;
                }
                catch (Exception ex)
                {
                    // The station position is written to whole millimetres so the failing station
                    // can be located.
                    errors.Add($"front stringer bolt at {station.LocalX:0}: {ex.Message}");
                }
            }
        }

        return (plateCount, boltCount, errors);
    }

    // Small 10 mm cleat, 100 long along the run and 120 high, centred on the bolt station.
    private static Plate CreateCleat(StringerPlateSpec front, FrontStringerBoltCalculator.Station station, SectionDefaults sections)
    {
        var (dirX, dirY) = Unit(front.RunDirX, front.RunDirY);
        var (outX, outY) = IntoPlate(dirX, dirY, front.IsLeft);
        const double beamHalf = 50.0;
        const double drop = 60.0;
        // The cleat is centred between the two bolt heights; with ZLower 100 and ZUpper 220 it is
        // centred at 160 and spans 100 to 220 because drop is 60.
        double z = (station.ZLower + station.ZUpper) * 0.5;
        const double cleatT = 10.0;
        // Offset the cleat by half its thickness against the plate.
        double px = front.PlaneOriginX + dirX * station.LocalX - outX * cleatT * 0.5;
        double py = front.PlaneOriginY + dirY * station.LocalX - outY * cleatT * 0.5;

        // The plate plane is spanned by the run direction and Z, so the cleat stands vertical and
        // parallel to the run, not across it.
        var normal = new Vector3d(dirX, dirY, 0);
        var p1 = new Point3d(px - dirX * beamHalf, py - dirY * beamHalf, z - drop);
        var points = new[]
        {
            p1,
            new Point3d(px + dirX * beamHalf, py + dirY * beamHalf, z - drop),
            new Point3d(px + dirX * beamHalf, py + dirY * beamHalf, z + drop),
            new Point3d(px - dirX * beamHalf, py - dirY * beamHalf, z + drop)
        };
        var plate = new Plate(new Plane(p1, normal, Vector3d.kZAxis), points)
        {
            Thickness = cleatT
        };
        plate.WriteToDb();
        // The 0.5 portioning is paired with the half-thickness shift of the reference point above.
        plate.Portioning = 0.5;
        AsElementProps.Apply(plate, "Tab_Plate", AsElementProps.PlateGrade(null), null, "Stair Stringers");
        return plate;
    }

    // One connected pattern: two M16 bolts stacked vertically through cleat and front plate.
    private static int Bolt(Plate front, Plate cleat, StringerPlateSpec spec, FrontStringerBoltCalculator.Station station)
    {
        var (dirX, dirY) = Unit(spec.RunDirX, spec.RunDirY);
        // The same station point as the cleat, but without the half-thickness shift, so the bolts
        // sit on the plate's reference line.
        double px = spec.PlaneOriginX + dirX * station.LocalX;
        double py = spec.PlaneOriginY + dirY * station.LocalX;
        var start = new Point3d(px, py, station.ZLower);
        var end = new Point3d(px, py, station.ZUpper);

        var spec16 = FastenerCatalog.SetM16x70;
        // Nx 1 and Ny 2 with Dy equal to the height difference give one bolt at each station
        // height, for example two bolts 120 apart for heights 100 and 220.
        var pattern = new FinitRectScrewBoltPattern(start, end, new Vector3d(dirX, dirY, 0), Vector3d.kZAxis)
        {
            Nx = 1,
            Ny = 2,
            Dy = station.ZUpper - station.ZLower,
            ScrewDiameter = spec16.DiameterMm,
            Standard = spec16.AstorStandard,
            Grade = spec16.Grade,
            BoltAssembly = spec16.Assembly,
            HoleTolerance = 2.0,
            IgnoreMaxGap = true
        };
        pattern.WriteToDb();
        // The cleat and the front plate are both passed to Connect, so one pattern joins them as
        // an on-site assembly.
        pattern.Connect(new FilerObject[] { cleat, front }, AtomicElement.eAssemblyLocation.kOnSite);
        try
        {
            // On-site assembly and the max-gap override are set again after connecting, with any
            // failure ignored.
            pattern.AssemblyLocation = AtomicElement.eAssemblyLocation.kOnSite;
        }
        catch
        {
        }

        try
        {
            pattern.IgnoreMaxGap = true;
        }
        catch
        {
        }

        BoltCreator.StampCatalog(pattern, "Stair Bolts", spec16, true);
        // The return value counts patterns, not bolts, so each station adds 1 to boltCount.
        return 1;
    }

    private static (double x, double y) Unit(double x, double y)
    {
        double len = Math.Sqrt((x * x) + (y * y));
        // A zero-length run direction falls back to the X axis instead of dividing by zero.
        return len < 1e-9 ? (1.0, 0.0) : (x / len, y / len);
    }

    // Horizontal normal of the run, signed by handedness.
    private static (double x, double y) IntoPlate(double dirX, double dirY, bool isLeft)
    {
        // This rotates the run 90 degrees anticlockwise in plan, so a run of (1,0) gives (0,1)
        // before the outboard sign is applied.
        double rx = -dirY;
        double ry = dirX;
        double sign = StairLookingUp.OutboardSign(isLeft);
        return (rx * sign, ry * sign);
    }
}
