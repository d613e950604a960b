/*
 * Drives and reports the state of the DaldeVex ribbon tab, and exposes the loaded build version
 * both as commands and as LISP functions. APSRIBBON and APSRIBBONENSURE call DaldeVexRibbon.Ensure
 * and then check IsPresent. The command prints a multi-line summary, while the LISP function
 * returns a one-line status string that starts with OK or FAIL. Both catch exceptions and turn
 * them into text instead of letting them propagate.
 */
using Autodesk.AdvanceSteel.Base;
using NorbeZa.UI;
using System;
using System.Text;
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.ApplicationServices.Core;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.EditorInput;
using Autodesk.AutoCAD.Runtime;
using Application = Autodesk.AutoCAD.ApplicationServices.Core.Application;

namespace NorbeZa.Commands
{
    public sealed class RibbonCommands
    {
        [CommandMethod("APSRIBBON", CommandFlags.Session)]
        public void GarmenixRibbon()
        {
            var ed = Application.DocumentManager.MdiActiveDocument?.Editor;
            try
            {
                string summary = RunEnsure();
                ed?.WriteMessage("\n=== APSRIBBON ===\n" + summary + "\n");
            }
            catch (Exception ex)
            {
                ed?.WriteMessage("\nAPSRIBBON failed: " + ex.Message + "\n");
            }
        }

        /// <summary>
        /// Returns the .NET build version loaded in the running AutoCAD.
        /// </summary>
        [LispFunction("APSKITVERSION")]
        public static object? GarmenixKitVersionLisp(ResultBuffer? _)
            => BuildInfo.SemanticVersion;

        /// <summary>
        /// A Modal command that prints nothing when no editor is available.
        /// </summary>
        [CommandMethod("APSKITVER", CommandFlags.Modal)]
        public void GarmenixKitVer()
        {
            var ed = Application.DocumentManager.MdiActiveDocument?.Editor;
            if (ed is null)
                return;
            ed.WriteMessage($"\nDaldeVex .NET in memory: {BuildInfo.SemanticVersion}");
        }

        [LispFunction("APSRIBBONENSURE")]
        public static object? GarmenixRibbonEnsureLisp(ResultBuffer? _)
        {
            try
            {
                DaldeVexRibbon.Ensure();
                // Presence is checked after Ensure. An absent tab still returns an OK-prefixed
                // "deferred" string, so callers can only tell the two cases apart by the text
                // after OK.
                if (DaldeVexRibbon.IsPresent())
                    return $"OK tab ready v{BuildInfo.SemanticVersion}";
                return $"OK deferred v{BuildInfo.SemanticVersion} — auto-retrying until tab sticks";
            }
            catch (Exception ex)
            {
                // The exception message follows the FAIL prefix, so LISP callers get a string in
                // every case rather than an error.
                return "FAIL " + ex.Message;
            }
        }

        private static string RunEnsure()
        {
            // Ensure is called twice in a row before presence is read, so the summary reflects the
            // state after the second call.
            DaldeVexRibbon.Ensure();
            DaldeVexRibbon.Ensure();

            bool ok = DaldeVexRibbon.IsPresent();
            bool icons = DaldeVexRibbon.HasBrandIcons;
            var sb = new StringBuilder();
            sb.Append($"Version: {BuildInfo.SemanticVersion}\n");
            sb.Append($"Tab present: {(ok ? "YES" : "NO")}\n");
            sb.Append($"Icons: {(icons ? "YES" : "NO")}\n");
            sb.Append($"Detail: {DaldeVexRibbon.LastDiag}\n");
            // There are three outcomes: tab with icons, tab without icons, or no tab. The icon
            // flag only affects the message when the tab is present.
            sb.Append(ok
                ? (icons
                    ? "Look for ribbon tab 'DaldeVex' with AP brand logos on buttons."
                    : "Tab present but icons missing — check scripts\\ribbon\\icons\\DaldeVexBrand_32.png")
                : "Tab not ready yet — auto-retry is running; wait a few seconds or type APSRIBBON again.");
            return sb.ToString();
        }
    }
}
