/*
 * Two data holders for a numbering health check: a finding reports one problem on an element, and
 * an item captures that element's marks and numbering context.
 */
using Autodesk.AdvanceSteel.ConstructionTypes;
using Autodesk.AdvanceSteel.CADLink.Database;
using Autodesk.AdvanceSteel.Modelling;

namespace NorbeZa.AdvanceSteel;

/// <summary>
/// All properties are init-only, and the strings default to empty rather than null, so a finding
/// does not change once built.
/// </summary>
public sealed class NumberingHealthFinding
{
    public string Code { get; init; } = "";
    public NumberingHealthSeverity Severity { get; init; }
    public string Message { get; init; } = "";
    public string Handle { get; init; } = "";
    public string SingleMark { get; init; } = "";
    public string AssemblyMark { get; init; } = "";
}

/// <summary>
/// Keeps the numbering mode, the main-part and plate flags, the role and section, and the three
/// marks together, so one element can be checked without reopening it.
/// </summary>
public sealed class NumberingHealthItem
{
    public string Handle { get; init; } = "";
    public string Role { get; init; } = "";
    public AsNumberingMode Mode { get; init; }
    public string Section { get; init; } = "";
    public string SingleMark { get; init; } = "";
    public string AssemblyMark { get; init; } = "";
    public string PreliminaryMark { get; init; } = "";
    public bool IsMainPart { get; init; }
    public bool IsPlate { get; init; }
}
