/*
 * Builds the left and right stair stringers as straight beams inside one ModelTransaction.Execute
 * callback, each from its start and end point. The starting profile name and orientation axis are
 * worked out once, before that callback runs. Each beam is built with that starting profile and
 * switched to a section type and name pair only when both are set. It is then written to the
 * database and tagged through AsElementProps.
 */
using Autodesk.AdvanceSteel.DocumentManagement;
using Autodesk.AdvanceSteel.Geometry;
using Autodesk.AdvanceSteel.Modelling;
using Autodesk.AdvanceSteel.Profiles;
using NorbeZa.Configuration;
using NorbeZa.Models;

namespace NorbeZa.AdvanceSteel;

/// <summary>
/// Creates the stair stringers as native Advance Steel beams. Each is a
/// <see cref="StraightBeam"/> between the derived endpoints, profiled from
/// <see cref="SectionDefaults"/> via <c>ChangeProfile</c>, persisted with WriteToDb,
/// and tagged via AsElementProps.
/// </summary>
public static class BeamCreator
{
    /// <summary>Draws both stringers and applies the configured profile.</summary>
    public static void CreateStraightStringers(StringerGeometry stringers, SectionDefaults sections)
    {
        ArgumentNullException.ThrowIfNull(stringers);
        ArgumentNullException.ThrowIfNull(sections);

        // Resolved before the transaction starts, so an unresolvable default profile throws before
        // either stringer is constructed.
        string initialProfileName = ResolveInitialProfileName(sections);
        Vector3d orientation = ResolveOrientation(sections.StringerOrientationAxis);

        // The left stringer is created before the right one in the same callback, and both use the
        // same profile name and orientation.
        ModelTransaction.Execute(() =>
        {
            CreateOne(
                initialProfileName,
                sections,
                new Point3d(stringers.LeftStartX, stringers.LeftStartY, stringers.LeftStartZ),
                new Point3d(stringers.LeftEndX, stringers.LeftEndY, stringers.LeftEndZ),
                orientation);
            CreateOne(
                initialProfileName,
                sections,
                new Point3d(stringers.RightStartX, stringers.RightStartY, stringers.RightStartZ),
                new Point3d(stringers.RightEndX, stringers.RightEndY, stringers.RightEndZ),
                orientation);
        });
    }

    private static void CreateOne(
        string initialProfileName,
        SectionDefaults sections,
        Point3d start,
        Point3d end,
        Vector3d orientation)
    {
        // The constructor needs a profile name, so the starting profile is used here. If only one
        // of the section type or name is set, this profile is kept.
        var beam = new StraightBeam(initialProfileName, start, end, orientation);

        if (!string.IsNullOrWhiteSpace(sections.StringerSectionType) && !string.IsNullOrWhiteSpace(sections.StringerSectionName))
        {
            int beamErr = beam.ChangeProfile(sections.StringerSectionType.Trim(), sections.StringerSectionName.Trim());
            // Any non-zero code counts as a rejection, and the exception is thrown before
            // WriteToDb runs for this beam.
            if (beamErr != 0)
            {
                throw new InvalidOperationException(
                    $"Advance Steel rejected stringer profile '{sections.StringerSectionType}' / '{sections.StringerSectionName}' " +
                    $"(ChangeProfile returned {beamErr}). Update Configuration\\SectionDefaults.json to match a profile in your AS database.");
            }
        }

        beam.WriteToDb();
        // Apply runs only after WriteToDb. The material grade comes from the configured
        // MaterialName.
        AsElementProps.Apply(beam, roleKey: "Stringer", material: AsElementProps.StructuralGrade(sections.MaterialName), coating: null, layerName: "Stair Stringers");
    }

    private static string ResolveInitialProfileName(SectionDefaults sections)
    {
        if (!string.IsNullOrWhiteSpace(sections.StringerProfileName))
        {
            return sections.StringerProfileName.Trim();
        }

        // A blank or missing class falls back to "I".
        string className = string.IsNullOrWhiteSpace(sections.StringerDefaultProfileClass) ? "I" : sections.StringerDefaultProfileClass.Trim();
        using var pn = ProfilesManager.GetProfTypeAsDefault(className);
        // A null result or a blank name aborts and points the user at StringerProfileName.
        if (pn is null || string.IsNullOrWhiteSpace(pn.Name))
        {
            throw new InvalidOperationException($"Could not resolve a default Advance Steel profile for class '{className}'. Set StringerProfileName in Configuration\\SectionDefaults.json.");
        }

        return pn.Name;
    }

    /// <summary>
    /// Trimmed and case-insensitive, so " z " gives the Z axis. Null, blank or any other text gives
    /// the Y axis.
    /// </summary>
    private static Vector3d ResolveOrientation(string axis)
        => axis?.Trim().ToUpperInvariant() switch
        {
            "X" => Vector3d.kXAxis,
            "Z" => Vector3d.kZAxis,
            _ => Vector3d.kYAxis,
        };
}
