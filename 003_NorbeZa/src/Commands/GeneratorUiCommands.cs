/*
 * Registers several command names for each of four LISP-based generator tools and routes every one
 * through a shared helper. Each command builds the path to its LISP file from a DaldeVexPaths
 * directory. It hands that path to OpenLisp together with a tool label and two LISP symbol names.
 * OpenLisp needs an active drawing. It first issues the nested-edit warning, then asks
 * LispCommandBridge to load the file and call the symbols, passing along the text to show when the
 * dialog is not loaded.
 */
using Autodesk.AdvanceSteel.Base;
using NorbeZa.Support;
using System;
using System.IO;
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.ApplicationServices.Core;
using Autodesk.AutoCAD.EditorInput;
using Autodesk.AutoCAD.Runtime;
using Application = Autodesk.AutoCAD.ApplicationServices.Core.Application;

namespace NorbeZa.Commands
{
    /// <summary>
    /// DaldeVex workflow tools — each command loads its LISP dialog, then calls it.
    /// Column / Beam / Purlin / Brace run <c>AS_*.lsp</c> via LoadThenCall.
    /// </summary>
    public sealed class GeneratorUiCommands
    {
        /// <summary>
        /// All four names run the same method. The Session flag runs the command in application
        /// context rather than in one document's command context.
        /// </summary>
        [CommandMethod("APCOLUMN", CommandFlags.Session)]
        [CommandMethod("ASCOLUMN", CommandFlags.Session)]
        [CommandMethod("DALDEVEXCOLUMN", CommandFlags.Session)]
        [CommandMethod("APSCOLUMN", CommandFlags.Session)]
        public void GarmenixColumn()
        {
            // The first symbol is passed as the dialog entry and the second as the command body;
            // LoadThenCall receives both.
            OpenLisp("2D Column",
                Path.Combine(DaldeVexPaths.ColumnDir, "AS_COLUMN.lsp"),
                "ASC:run-modal-loop",
                "ASC:command-body");
        }

        [CommandMethod("APBEAM", CommandFlags.Session)]
        [CommandMethod("ASBEAM", CommandFlags.Session)]
        [CommandMethod("APSBEAM", CommandFlags.Session)]
        public void GarmenixBeam()
        {
            OpenLisp("Primary Beam",
                Path.Combine(DaldeVexPaths.BeamDir, "AS_BEAM.lsp"),
                "ASB:run-modal-loop",
                "ASB:command-body");
        }

        [CommandMethod("APPURLIN", CommandFlags.Session)]
        [CommandMethod("ASPURLIN", CommandFlags.Session)]
        [CommandMethod("APSECBEAM", CommandFlags.Session)]
        [CommandMethod("APSPURLINUI", CommandFlags.Session)]
        public void GarmenixPurlin()
        {
            // Both symbol arguments name the same LISP function here, so the dialog step and the
            // command step resolve to one symbol.
            OpenLisp("Secondary Purlin",
                Path.Combine(DaldeVexPaths.PurlinDir, "AS_SEC_BEAM.lsp"),
                "ASSB:run-modal-loop",
                "ASSB:run-modal-loop");
        }

        [CommandMethod("APBRACE", CommandFlags.Session)]
        [CommandMethod("ASBRACE", CommandFlags.Session)]
        [CommandMethod("APSBRACEUI", CommandFlags.Session)]
        public void GarmenixBrace()
        {
            OpenLisp("2D Brace",
                Path.Combine(DaldeVexPaths.BraceDir, "AS_BRACE.lsp"),
                "ASBR:run-modal",
                "ASBR:run-modal");
        }

        private static void OpenLisp(string toolName, string lispPath, string dialogSymbol, string commandSymbol)
        {
            // With no drawing open, the method returns without any warning or message.
            Document doc = Application.DocumentManager.MdiActiveDocument;
            if (doc is null)
                return;

            // The warning is issued ahead of the load-and-call step, and the tool label identifies
            // which tool raised it.
            LispCommandBridge.WarnIfNestedEdit(doc, toolName);
            LispCommandBridge.LoadThenCall(
                doc,
                lispPath,
                dialogSymbol,
                commandSymbol,
                toolName + ": LISP dialog not loaded. Type APSRELOAD, then try again.");
        }
    }
}
