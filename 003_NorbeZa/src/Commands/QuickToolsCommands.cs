/*
 * Two command names lead to one helper, which prints a notice and queues APSTOOLBAR on the active
 * drawing rather than opening the panel itself. With no drawing open the helper returns early, and
 * any exception raised while queuing is reported on the command line.
 */
using System;
using NorbeZa.UI;
using Autodesk.AdvanceSteel.Base;
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.ApplicationServices.Core;
using Autodesk.AutoCAD.EditorInput;
using Autodesk.AutoCAD.Runtime;
using Application = Autodesk.AutoCAD.ApplicationServices.Core.Application;

namespace NorbeZa.Commands
{
    /// <summary>Quick Tools panel — opened through the APSTOOLBAR command.</summary>
    public sealed class QuickToolsCommands
    {
        [CommandMethod("APSQUICK", CommandFlags.Session)]
        public void GarmenixQuick()
        {
            OpenStableQuickTools();
        }

        [CommandMethod("APSQUICKTOOLS", CommandFlags.Session)]
        public void GarmenixQuickToolsAlias()
        {
            OpenStableQuickTools();
        }

        private static void OpenStableQuickTools()
        {
            var doc = Application.DocumentManager.MdiActiveDocument;
            var ed = doc?.Editor;
            if (doc is null)
            {
                ed?.WriteMessage("\nOpen a drawing first.\n");
                return;
            }

            try
            {
                ed?.WriteMessage("\nDaldeVex Quick Tools — stable dialog (drawing locks only while the panel is open).\n");
                // The trailing space submits the command. SendStringToExecute queues it to run
                // after this Session command returns rather than running it inline.
                doc.SendStringToExecute("APSTOOLBAR ", true, false, false);
            }
            catch (Exception ex)
            {
                ed?.WriteMessage("\nCould not open Quick Tools: " + ex.Message + "\n");
            }
        }
    }
}
