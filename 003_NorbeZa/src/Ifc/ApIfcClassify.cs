/*
 * Maps a part's plate and bolt flags and its role text to an IFC4 element kind, then to the STEP
 * entity name and predefined-type enum written for that kind. Kind is computed first, and Entity,
 * Predefined and Tail all take its result.
 */
using System;

namespace NorbeZa.Ifc;

/// <summary>IFC4 element kind inferred from role string.</summary>
public static class ApIfcClassify
{
    /// <summary>
    /// The flags win over the role, and bolt beats plate, so both true gives Fastener. A null role,
    /// or one containing neither 'column' nor 'brac', falls through to Beam.
    /// </summary>
    public static ApIfcKind Kind(bool plate, bool bolt, string? role)
    {
        if (bolt)
            return ApIfcKind.Fastener;
        if (plate)
            return ApIfcKind.Plate;
        var r = role ?? "";
        if (r.Contains("column", StringComparison.OrdinalIgnoreCase))
            return ApIfcKind.Column;
        if (r.Contains("brac", StringComparison.OrdinalIgnoreCase))
            return ApIfcKind.Member;
        return ApIfcKind.Beam;
    }

    public static string Entity(ApIfcKind kind) => kind switch
    {
        ApIfcKind.Column => "IFCCOLUMN",
        ApIfcKind.Plate => "IFCPLATE",
        ApIfcKind.Member => "IFCMEMBER",
        ApIfcKind.Fastener => "IFCMECHANICALFASTENER",
        _ => "IFCBEAM",
    };

    public static string Predefined(ApIfcKind kind) => kind switch
    {
        ApIfcKind.Column => ".COLUMN.",
        ApIfcKind.Plate => ".NOTDEFINED.",
        ApIfcKind.Member => ".BRACE.",
        ApIfcKind.Fastener => ".BOLT.",
        _ => ".BEAM.",
    };

    /// <summary>IfcMechanicalFastener requires NominalDiameter + NominalLength before PredefinedType.</summary>
    public static string Tail(ApIfcKind kind) => kind == ApIfcKind.Fastener
        ? "$,$," + Predefined(kind)
        : Predefined(kind);
}
