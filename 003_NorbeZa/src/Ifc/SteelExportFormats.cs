/*
 * Lists the export dialog entries as a fixed, ordered table of SteelExportFormat records. Each
 * entry pairs an id and label with a short description, a kind and an optional command string, and
 * only the IFC entry starts switched on. The IFC and DWG kinds describe files made without a
 * command. Each AdvanceSteel entry names its command text instead.
 */
using System.Collections.Generic;

namespace NorbeZa.Ifc;

/// <summary>
/// One item in the Export dialog. Every entry is a check box, so any
/// set of files can be made in one run.
/// </summary>
public sealed class SteelExportFormat
{
    /// <summary>
    /// Short key for the entry; the ids in All are all different.
    /// </summary>
    public required string Id { get; init; }
    public required string Label { get; init; }
    public required string Detail { get; init; }
    /// <summary>
    /// Separates the DaldeVex IFC export, the drawing copy and the Advance Steel command exports.
    /// </summary>
    public SteelExportKind Kind { get; init; }
    /// <summary>
    /// Null for the IFC and DWG entries in All, and set for each AdvanceSteel entry.
    /// </summary>
    public string? Command { get; init; }
    /// <summary>
    /// Initial state of the check box; false unless set.
    /// </summary>
    public bool DefaultOn { get; init; }
}

public static class SteelExportFormats
{
    /// <summary>
    /// Built once, when the class is first used; the order of the list is the order of the entries
    /// here.
    /// </summary>
    public static IReadOnlyList<SteelExportFormat> All { get; } = new[]
    {
        new SteelExportFormat
        {
            Id = "ifc",
            Label = "IFC",
            Detail = "DaldeVex mesh. Webs stay visible in Autodesk Viewer.",
            Kind = SteelExportKind.Ifc,
            DefaultOn = true
        },
        new SteelExportFormat
        {
            Id = "dwg",
            Label = "DWG",
            Detail = "A copy of this drawing, from the last save.",
            Kind = SteelExportKind.DwgCopy
        },
        new SteelExportFormat
        {
            Id = "cis2",
            Label = "CIS/2",
            Detail = "Advance Steel exchange.",
            Kind = SteelExportKind.AdvanceSteel,
            Command = "_AstM4CommAstorToCIS2New"
        },
        new SteelExportFormat
        {
            Id = "sdnf",
            Label = "SDNF",
            Detail = "Steel detailing neutral format.",
            Kind = SteelExportKind.AdvanceSteel,
            Command = "_AstM5CommAstorToSDNF"
        },
        new SteelExportFormat
        {
            Id = "kiss",
            Label = "KISS",
            Detail = "Advance Steel KISS file.",
            Kind = SteelExportKind.AdvanceSteel,
            Command = "_AstM4CommAstorToKiss"
        },
        new SteelExportFormat
        {
            Id = "pss",
            Label = "PSS",
            Detail = "DSTV product interface.",
            Kind = SteelExportKind.AdvanceSteel,
            Command = "_AstM8CommAstorToPSS"
        },
        new SteelExportFormat
        {
            Id = "std",
            Label = "STD",
            Detail = "Advance Steel STD file.",
            Kind = SteelExportKind.AdvanceSteel,
            Command = "_AstM4CommAstorToSTD"
        },
        new SteelExportFormat
        {
            Id = "smlx",
            Label = "SMLX",
            Detail = "Revit and Advance transfer.",
            Kind = SteelExportKind.AdvanceSteel,
            Command = "_AstM4CommAstorToGREXModel"
        },
        new SteelExportFormat
        {
            Id = "navis",
            Label = "Navisworks",
            Detail = "Advance Steel 3D DWF for Navisworks.",
            Kind = SteelExportKind.AdvanceSteel,
            Command = "_ExportToNav"
        },
        new SteelExportFormat
        {
            Id = "dwf",
            Label = "3D DWF",
            Detail = "AutoCAD 3D DWF publish.",
            Kind = SteelExportKind.AdvanceSteel,
            Command = "_3DDWF"
        },
        new SteelExportFormat
        {
            Id = "sfr",
            Label = "SFR",
            Detail = "Structural fabrication report.",
            Kind = SteelExportKind.AdvanceSteel,
            Command = "_ExportToSFR"
        },
        new SteelExportFormat
        {
            Id = "solids",
            Label = "Model to solids",
            Detail = "PowerPack solids, one file.",
            Kind = SteelExportKind.AdvanceSteel,
            Command = "_GRTCExportModelACISToFile"
        },
        new SteelExportFormat
        {
            Id = "pml",
            Label = "PML",
            Detail = "Advance Steel PML file.",
            Kind = SteelExportKind.AdvanceSteel,
            Command = "_AstorLoadVLX hype_Pml_Export"
        }
    };
}
