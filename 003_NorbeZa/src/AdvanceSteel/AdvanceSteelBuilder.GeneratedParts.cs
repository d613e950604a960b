/*
 * Record structs pair the object id of each created Advance Steel element with the plan data or
 * position it came from. EqualPartMarking decides whether an assembly prefix uses
 * equal-fabrication-part numbering, gives matching part keys a shared mark number, and builds
 * plate size keys that ignore length/width orientation.
 */
using NorbeZa.Models;
using Autodesk.AdvanceSteel.CADLink.Database;
using Autodesk.AdvanceSteel.Modelling;
using Autodesk.AutoCAD.BoundaryRepresentation;
using Autodesk.AutoCAD.Geometry;
using Autodesk.AutoCAD.Runtime;

#nullable enable

namespace NorbeZa.AdvanceSteel;
public readonly record struct CreatedTreadDeckRef(ObjectId BodyId, int TreadIndex);
public readonly record struct CreatedSupportAngleRef(ObjectId BeamId, SupportAnglePlan Plan);
public readonly record struct CreatedLadderRailRef(ObjectId PlateId, LandingLadderRailSpec Rail);
public readonly record struct CreatedStringerRef(ObjectId PlateId, bool IsLeft, int FlightIndex, double AlongMin, double AlongMax);
public readonly record struct CreatedHandrailRef(ObjectId BeamId, int SegmentIndex);
public readonly record struct CreatedPostRef(ObjectId BeamId, double CenterX, double CenterY, bool IsLeft);
public static class EqualPartMarking
{
    /// <summary>
    /// UniqueLocation is passed as the default mode, and only an EqualFabricationPart result
    /// returns true.
    /// </summary>
    public static bool IsEqualPartAssemblyPrefix(string? assemblyPrefix)
        => AsNumberingPolicy.ModeForPrefix(assemblyPrefix, AsNumberingMode.UniqueLocation) == AsNumberingMode.EqualFabricationPart;
    /// <summary>
    /// Keys matching after trimming, ignoring case, share one number, and each new key takes the
    /// lowest unused number from start upward; keys ["A","B","a"] with start 1 and reserved {2}
    /// give [1,3,1].
    /// </summary>
    public static IReadOnlyList<int> AssignNumbers(IReadOnlyList<string> equalKeysInOrder, int start, IReadOnlySet<int>? reserved = null)
    {
        ArgumentNullException.ThrowIfNull(equalKeysInOrder);
        if (start < 1) start = 1;
        var map = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase);
        var used = new HashSet<int>();
        if (reserved != null)
        {
            foreach (var n in reserved)
            {
                // Reserved values of zero or below are ignored.
                if (n > 0) used.Add(n);
            }
        }

        int next = start;
        while (used.Contains(next))
        {
            next++;
        }

        var numbers = new int[equalKeysInOrder.Count];
        for (int i = 0; i < equalKeysInOrder.Count; i++)
        {
            string? rawKey = equalKeysInOrder[i];
            // Each blank key gets an index-based key, so it never shares a number.
            string key = string.IsNullOrWhiteSpace(rawKey) ? $"solo:{i}" : rawKey.Trim();
            if (!map.TryGetValue(key, out int number))
            {
                // This skip is repeated because incrementing next can land on a reserved number.
                while (used.Contains(next))
                {
                    next++;
                }
                number = next;
                map[key] = number;
                used.Add(next);
                next++;
            }
            numbers[i] = number;
        }
        return numbers;
    }
    /// <summary>
    /// Sizes (199.6, 500.2, 10) and (500, 200, 10) both give "500x200x10", since length and width
    /// are rounded and put larger-first.
    /// </summary>
    public static string PlateSizeKey(double lengthMm, double widthMm, double thicknessMm)
    {
        double len = Math.Round(Math.Abs(lengthMm));
        double wid = Math.Round(Math.Abs(widthMm));
        if (len < wid)
        {
            var swap = wid;
            wid = len;
            len = swap;
        }

        double thk = Math.Round(Math.Abs(thicknessMm), 3);
        return $"{len:0}x{wid:0}x{thk:0.###}";
    }
}
