/*
 * Warns when geometry would land inside a block or xref edit session, and hands off to bundled
 * AutoLISP commands. WarnIfNestedEdit reads the BLOCKEDITOR and REFEDITNAME system variables.
 * LoadThenCall builds one LISP form and queues it on the document's command line. That form loads
 * the module only when the dialog and command symbols are not both defined functions, then runs
 * the command or prints the missing message.
 */
using Autodesk.AutoCAD.ApplicationServices;

namespace NorbeZa.Support;

/// <summary>Loads bundled AutoLISP modules and hands off to their DCL commands.</summary>
internal static class LispCommandBridge
{
    public static void WarnIfNestedEdit(Document doc, string toolName)
    {
        // Any failure while reading the system variables is swallowed, so the warning can never
        // stop the calling tool.
        try
        {
            if (IsOn(Autodesk.AutoCAD.ApplicationServices.Core.Application.GetSystemVariable("BLOCKEDITOR")))
            {
                doc.Editor?.WriteMessage(
                    $"\n{toolName}: Block Editor is open — geometry will go into the block. BCLOSE first if you meant the host drawing.\n");
            }

            var refName = Autodesk.AutoCAD.ApplicationServices.Core.Application.GetSystemVariable("REFEDITNAME") as string ?? "";
            if (!string.IsNullOrWhiteSpace(refName))
            {
                doc.Editor?.WriteMessage(
                    $"\n{toolName}: REFEDIT is active ({refName}) — geometry will go into the xref working set. REFCLOSE first if you meant the host drawing.\n");
            }
        }
        catch
        {
        }
    }

    /// <summary>
    /// A system variable can arrive boxed as short, int, long, double or string. A double counts as
    /// on above 0.5 in magnitude, and any other type reads as off.
    /// </summary>
    private static bool IsOn(object value) => value switch
    {
        short n => n != 0,
        int n => n != 0,
        long n => n != 0,
        double n => Math.Abs(n) > 0.5,
        string s => s == "1" || s == "On",
        _ => false,
    };

    /// <summary>
    /// Loads the bundled AutoLISP module when its symbols are missing, then queues its command
    /// through the document's command line.
    /// </summary>
    public static void LoadThenCall(Document doc, string lispPath, string dialogSymbol, string commandSymbol, string missingMessage)
    {
        if (!File.Exists(lispPath))
        {
            doc.Editor?.WriteMessage($"\n{missingMessage}\n  Missing: {lispPath}\n");
            return;
        }

        // The path becomes a LISP string literal, so backslashes turn into forward slashes and
        // quotes are escaped; for example C:\x\m.lsp becomes C:/x/m.lsp.
        var escapedPath = lispPath.Replace("\\", "/").Replace("\"", "\\\"");
        // Load runs under vl-catch-all-apply, so a load error does not abort the form. The command
        // symbol is tested again afterwards, so a failed load prints missingMessage rather than
        // calling an undefined function.
        var form =
            "(progn " +
            "(vl-load-com) " +
            $"(if (not (and (boundp '{dialogSymbol}) (member (type {dialogSymbol}) '(SUBR USUBR)) " +
            $"(boundp '{commandSymbol}) (member (type {commandSymbol}) '(SUBR USUBR)))) " +
            $"(vl-catch-all-apply 'load (list \"{escapedPath}\"))) " +
            $"(if (and (boundp '{commandSymbol}) (member (type {commandSymbol}) '(SUBR USUBR))) " +
            $"({commandSymbol}) (princ \"\\n{missingMessage}\"))) ";

        // SendStringToExecute only queues the form, so it runs after this method has returned.
        doc.SendStringToExecute(form, true, false, false);
    }
}
