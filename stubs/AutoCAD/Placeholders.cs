// Stand-in for the AutoCAD .NET API (Autodesk.AutoCAD.BoundaryRepresentation): the plug-in imports this namespace but uses nothing in it, so it only holds a placeholder.
namespace Autodesk.AutoCAD.BoundaryRepresentation
{
    internal static class NamespacePlaceholder { }
}
