/*
 * Holds the options picked for a steel export and decides from them whether one part is exported.
 * Include checks the part's flags in a fixed order, existing first, then bolt, then plate, and
 * only then looks at the role text.
 */
using System;
using System.Collections.Generic;

namespace NorbeZa.Ifc;

public sealed class IfcExportChoice
{
    public IfcExportScope Scope { get; init; }
    public bool ModelColours { get; init; } = true;
    public bool Columns { get; init; } = true;
    public bool Beams { get; init; } = true;
    public bool Bracing { get; init; } = true;
    public bool Ties { get; init; } = true;
    public bool Plates { get; init; } = true;
    public bool Bolts { get; init; } = true;
    public bool Existing { get; init; } = true;
    public bool WriteIfc { get; init; } = true;
    public bool WriteDwg { get; init; }
    public string OutputFolder { get; init; } = "";
    public IReadOnlyList<string> NativeCommands { get; init; } = Array.Empty<string>();
}

/// <summary>
/// Which parts a check box lets through.
/// </summary>
public static class IfcExportFilter
{
    /// <summary>
    /// Role matching is by case-insensitive substring, checked column, then brac, then tie. A role
    /// containing both 'column' and 'brac' follows Columns, and a null or unmatched role follows
    /// Beams.
    /// </summary>
    public static bool Include(
        IfcExportChoice choice,
        bool plate,
        bool bolt,
        bool existing,
        string role)
    {
        if (existing) return choice.Existing;
        if (bolt) return choice.Bolts;
        if (plate) return choice.Plates;

        var text = role ?? "";
        if (text.Contains("column", StringComparison.OrdinalIgnoreCase)) return choice.Columns;
        if (text.Contains("brac", StringComparison.OrdinalIgnoreCase)) return choice.Bracing;
        if (text.Contains("tie", StringComparison.OrdinalIgnoreCase)) return choice.Ties;
        return choice.Beams;
    }
}
