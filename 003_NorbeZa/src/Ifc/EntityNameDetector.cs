using System.Text.Json;
using Autodesk.AutoCAD.DatabaseServices;

namespace NorbeZa.Ifc;

/// <summary>
/// Classifies model-space entities as steel beam, column, plate, member, or fastener.
/// </summary>
public enum ApIfcKind
{
    Beam,
    Column,
    Plate,
    Member,
    Fastener
}

/// <summary>
/// WholeModel is the zero member and therefore the default scope.
/// </summary>
public enum IfcExportScope
{
    WholeModel,
    CurrentSelection,
    Pick
}

public enum SteelExportKind
{
    Ifc,
    DwgCopy,
    AdvanceSteel
}
