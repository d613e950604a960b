/*
 * Prompts for a special-part SKU or name, looks it up in the Master Data catalog and inserts the
 * matching DWG at a picked point. An empty answer or "?" instead lists up to 40 handrail entries
 * and the catalog path. A resolved entry supplies the path, block name and SKU. The picked point
 * is converted from UCS to world coordinates and then to an Advance Steel point. TryPlaceFile then
 * runs inside ModelTransaction.Execute with world-axis orientation and fixed property strings.
 */
using System;
using System.Linq;
using NorbeZa.Support;
using Autodesk.AdvanceSteel.Base;
using Autodesk.AdvanceSteel.Geometry;
using NorbeZa.AdvanceSteel;
using Autodesk.AdvanceSteel.Modelling;
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.ApplicationServices.Core;
using Autodesk.AutoCAD.EditorInput;
using Autodesk.AutoCAD.Runtime;
using Application = Autodesk.AutoCAD.ApplicationServices.Core.Application;

namespace NorbeZa.Commands
{
    /// <summary>Places a special part from the Master Data catalog by SKU or name (<c>APSSPART</c>).</summary>
    public sealed class SpecialPartCommands
    {
        [CommandMethod("APSSPART", CommandFlags.Modal)]
        public void Place()
        {
            var doc = Application.DocumentManager.MdiActiveDocument;
            var ed = doc?.Editor;
            if (doc is null || ed is null)
                return;

            var prompt = new PromptStringOptions(
                "\nSpecial part SKU or name [16149B / 25SPI / 34.1620.486.S / ?]: ")
            {
                AllowSpaces = true
            };
            var res = ed.GetString(prompt);
            // Cancel, or any other non-OK status, ends the command without a message.
            if (res.Status != PromptStatus.OK)
                return;

            // A null result counts as empty and surrounding spaces are trimmed, so "  ?  " also
            // triggers the listing.
            string text = (res.StringResult ?? "").Trim();
            if (text.Length == 0 || text == "?")
            {
                var handrails = SpecialPartLibrary.ListHandrail();
                // The printed count is the full list size, even though at most 40 entries follow.
                ed.WriteMessage($"\nHandrail SKUs in Master Data ({handrails.Count}):\n");
                foreach (var h in handrails.Take(40))
                    ed.WriteMessage($"  {h.Sku,-22} {h.Supplier}  {h.File}\n");
                ed.WriteMessage("Catalog: " + SpecialPartLibrary.CatalogPath + "\n");
                return;
            }

            var hit = SpecialPartLibrary.Resolve(text);
            if (hit is null)
            {
                ed.WriteMessage("\nAPSSPART: no DWG for '" + text
                    + "'. Check Master Data special_parts\\catalog.json.\n");
                return;
            }

            var ptRes = ed.GetPoint($"\nInsertion point for {hit.Sku} ({hit.File}): ");
            if (ptRes.Status != PromptStatus.OK)
                return;
            // GetPoint returns UCS coordinates, and transforming by the current UCS matrix gives
            // world coordinates. For example, with the UCS origin at (1000,0,0) and axes aligned
            // to world, a pick at (0,0,0) becomes (1000,0,0).
            var ip = ptRes.Value.TransformBy(ed.CurrentUserCoordinateSystem);
            var origin = new global::Autodesk.AdvanceSteel.Geometry.Point3d(ip.X, ip.Y, ip.Z);

            try
            {
                SpecialPart? sp = null;
                // sp is assigned inside the lambda and read after Execute returns. A null value
                // means TryPlaceFile produced no part, and that is reported as an insert failure.
                ModelTransaction.Execute(() =>
                {
                    sp = NorbeZa.AdvanceSteel.SpecialPartInserter.TryPlaceFile(
                        hit.Path,
                        hit.BlockName,
                        origin,
                        Vector3d.kXAxis,
                        Vector3d.kYAxis,
                        Vector3d.kZAxis,
                        "HR_Fitting",
                        "S275",
                        "Galvanised",
                        "Mezz Handrail joints",
                        "hrm",
                        hit.Sku);
                });

                if (sp is null)
                    ed.WriteMessage($"\nAPSSPART: insert failed for {hit.Path}\n");
                else
                    ed.WriteMessage($"\nAPSSPART: placed {hit.Sku}  {hit.File}\n  {hit.Path}\n");
            }
            catch (Exception ex)
            {
                // Exceptions from the transaction or the insert are caught here and reported on
                // the command line.
                ed.WriteMessage("\nAPSSPART failed: " + ex.Message + "\n");
            }
        }
    }
}
