/*
 * Runs a caller's Advance Steel model edit inside three nested scopes, released in reverse order:
 * the active AutoCAD document lock, Advance Steel document mode, and an Advance Steel transaction.
 * The action's changes are committed only if it returns normally; an exception aborts the
 * transaction and is rethrown to the caller.
 */
using System;
using AcadApp = Autodesk.AutoCAD.ApplicationServices.Core.Application;
using AsCadTransaction = Autodesk.AdvanceSteel.CADAccess.Transaction;
using AsCadTransactionManager = Autodesk.AdvanceSteel.CADAccess.TransactionManager;
using AsDocMan = Autodesk.AdvanceSteel.DocumentManagement.DocumentManager;

#pragma warning disable CS0618 // DocumentManager is the documented AS document-mode API

namespace NorbeZa.AdvanceSteel;

/// <summary>Runs an action under LockDocument + AS document mode + an AS Transaction.</summary>
public static class ModelTransaction
{
    public static void Execute(Action action)
    {
        ArgumentNullException.ThrowIfNull(action);

        // Without an active document nothing is locked and the action is not run.
        var doc = AcadApp.DocumentManager.MdiActiveDocument
                  ?? throw new InvalidOperationException("No active AutoCAD / Advance Steel document.");

        using (doc.LockDocument())
        {
            // The unlock below runs only when this call returned true.
            bool wasInAsDocumentMode = AsDocMan.LockCurrentDocument();
            try
            {
                using (AsCadTransaction tr = AsCadTransactionManager.StartTransaction())
                {
                    try
                    {
                        action();
                        // Commit is reached only after the action returns without throwing.
                        tr.Commit();
                    }
                    catch
                    {
                        try
                        {
                            tr.Abort();
                        }
                        catch
                        {
                            // Ignore cleanup errors; original exception bubbles up.
                        }
                        // Rethrows the action's exception with its original stack trace after the
                        // abort attempt.
                        throw;
                    }
                }
            }
            finally
            {
                // Runs after the transaction is disposed, even if the action threw.
                if (wasInAsDocumentMode)
                    AsDocMan.UnlockCurrentDocument();
            }
        }
    }
}
