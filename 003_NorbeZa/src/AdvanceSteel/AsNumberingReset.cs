/*
 * Resets numbering on the given parts inside one model transaction, then commits the document
 * access. First it can ungroup equal parts through AsNumberingNativeSync. Then it can clear the
 * chosen mark channels on each part through AsNumberingWriter. The result reports the number of
 * distinct ids, the parts cleared without error and the ungroup count, and echoes the delete
 * flags.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace NorbeZa.AdvanceSteel;

/// <summary>
/// Ungroups equal parts and deletes the chosen mark channels on the given parts.
/// </summary>
public static class AsNumberingReset
{
    public static ModelBrowserResetResult Apply(
        IReadOnlyList<ModelBrowserPart> parts,
        ModelBrowserResetOptions options)
    {
        // Null options throw. Null parts are treated as an empty list.
        ArgumentNullException.ThrowIfNull(options);

        var list = parts?.Where(p => !p.FilerId.IsNull()).ToList()
                   ?? new List<ModelBrowserPart>();
        // With no usable parts or no requested action, this returns zero counts but still echoes
        // the delete flags, and it opens no document access.
        if (list.Count == 0 || !options.AnyAction)
            return new ModelBrowserResetResult(0, 0, 0,
                options.DeleteSingle, options.DeleteAssembly,
                options.DeletePreliminary, 0);

        // Duplicate parts that share a filer id are processed once.
        var ids = list.Select(p => p.FilerId).Distinct().ToList();
        int ungrouped = 0;
        int cleared = 0;

        using var access = new Autodesk.AdvanceSteel.DocumentManagement.DocumentAccess(
            Autodesk.AdvanceSteel.DocumentManagement.DocumentManager.GetCurrentDocument());

        // Ungrouping runs before clearing, so channels are deleted on objects that are already
        // ungrouped.
        ModelTransaction.Execute(() =>
        {
            if (options.AnyUngroup)
            {
                ungrouped = AsNumberingNativeSync.UngroupNativeEqualParts(
                    ids,
                    parts: options.UngroupParts,
                    assemblies: options.UngroupAssemblies);
            }
            if (options.AnyDelete)
            {
                // clearLocationIdentity is passed as true whenever either ungroup option was requested.
                bool ungroupOnly = options.UngroupParts || options.UngroupAssemblies;
                foreach (var id in ids)
                {
                    try
                    {
                        var atom = Autodesk.AdvanceSteel.CADAccess.DatabaseManager.Open(id)
                            as Autodesk.AdvanceSteel.ConstructionTypes.AtomicElement;
                        if (atom == null) continue;

                        AsNumberingWriter.ClearChannels(
                            atom,
                            single: options.DeleteSingle,
                            main: options.DeleteAssembly,
                            preliminary: options.DeletePreliminary,
                            clearLocationIdentity: ungroupOnly);
                        // Counts only objects that opened as AtomicElement and cleared without
                        // throwing. A failure on one part does not stop the rest.
                        cleared++;
                    }
                    catch
                    {
                        // keep processing remaining parts
                    }
                }
            }
        });

        // Commits after the transaction returns. The using statement disposes the access when the
        // method exits.
        access.Commit();

        return new ModelBrowserResetResult(
            ids.Count, cleared, ungrouped,
            options.DeleteSingle, options.DeleteAssembly, options.DeletePreliminary, 0);
    }
}
