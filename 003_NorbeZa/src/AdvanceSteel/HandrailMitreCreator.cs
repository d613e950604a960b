/*
 * Joins top handrail beams at corners with mitre joints. The calculator finds corner joints
 * between segments, each joint is mapped to two created beams by segment index, and a
 * "FitterJoint2" construction is created for each pair in its own model transaction. It returns
 * how many were placed and appends failures to the caller's list instead of throwing.
 */
using System;
using System.Collections.Generic;
using Autodesk.AdvanceSteel.CADAccess;
using Autodesk.AdvanceSteel.CADLink.Database;
using Autodesk.AdvanceSteel.ConstructionTypes;
using Autodesk.AdvanceSteel.Geometry;
using Autodesk.AdvanceSteel.Modelling;
using NorbeZa.Calculations;
using NorbeZa.Models;

namespace NorbeZa.AdvanceSteel;

public static class HandrailMitreCreator
{
    public static int Place(
        IReadOnlyList<CreatedHandrailRef> rails,
        IReadOnlyList<HandrailSegment> segments,
        IList<string> errors)
    {
        ArgumentNullException.ThrowIfNull(rails);
        ArgumentNullException.ThrowIfNull(segments);
        ArgumentNullException.ThrowIfNull(errors);
        // Fewer than two rails or segments returns 0 without adding an error.
        if (rails.Count < 2 || segments.Count < 2) return 0;

        IReadOnlyList<HandrailCornerMitre> joints = TopHandrailCalculator.FindCornerJoints(segments, 2d);
        if (joints.Count == 0) return 0;

        // Index the created rails by their segment index so a joint resolves to
        // the two actual beams.
        var railBySegment = new Dictionary<int, CreatedHandrailRef>();
        foreach (CreatedHandrailRef of in rails)
        {
            // Rails with a null beam are left out, and a later rail with the same segment index
            // replaces an earlier one.
            if (!of.BeamId.IsNull()) railBySegment[of.SegmentIndex] = of;
        }

        int placed = 0;
        foreach (HandrailCornerMitre joint in joints)
        {
            // A joint whose segment has no created beam is skipped silently, with no error.
            if (!railBySegment.TryGetValue(joint.IndexA, out CreatedHandrailRef first) ||
                !railBySegment.TryGetValue(joint.IndexB, out CreatedHandrailRef second))
                continue;

            try
            {
                bool ok = false;
                ModelTransaction.Execute(() =>
                {
                    ok = TryCreateMitre(first.BeamId, second.BeamId, joint);
                });

                if (ok)
                    placed++;
                else
                    errors.Add($"mitre at ({joint.X:0},{joint.Y:0},{joint.Z:0}): FitterJoint2 returned empty");
            }
            catch (Exception exception)
            {
                errors.Add($"mitre at ({joint.X:0},{joint.Y:0},{joint.Z:0}): {exception.Message}");
            }
        }

        return placed;
    }

    /// <summary>
    /// Each construction step is best-effort. Success is judged only by a non-null object id at the
    /// end, and an id that does not open as a straight beam returns false, which the caller reports
    /// as an empty result.
    /// </summary>
    private static bool TryCreateMitre(ObjectId idAgainst, ObjectId idCut, HandrailCornerMitre joint)
    {
        if (DatabaseManager.Open(idAgainst) is not StraightBeam against) return false;
        if (DatabaseManager.Open(idCut) is not StraightBeam cut) return false;

        var joinPoint = new Point3d(joint.X, joint.Y, joint.Z);
        // The first beam is listed as the one cut against and the second as the one cut, both
        // picked at the same joint point.
        var selected = new System.Collections.Generic.List<Tuple<FilerObject, Point3d>> {
            Tuple.Create((FilerObject)against, joinPoint),
            Tuple.Create((FilerObject)cut, joinPoint),
        };

        var construction = new UserAutoConstructionObject(
            "FitterJoint2", selected, new System.Collections.Generic.List<Point3d>());
        try { construction.AutoUpdate = true; } catch { }
        try { construction.WriteToDb(); } catch { }
        try { construction.UpdateDrivenConstruction(); } catch { }

        try { construction.upgradeToPrimary(); } catch { }

        try { if (!construction.GetObjectId().IsNull()) return true; } catch { }
        return false;
    }
}
