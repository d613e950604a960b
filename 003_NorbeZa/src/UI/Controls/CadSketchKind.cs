/*
 * Lists the structural element kinds a CAD sketch can represent.
 */
using System.Text.Json;
using Autodesk.AutoCAD.DatabaseServices;

namespace NorbeZa.UI.Controls;

public enum CadSketchKind
{
    Stair,
    Column,
    Beam,
    Purlin,
    Brace,
    Mezz
}
