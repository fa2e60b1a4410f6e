using System;
using System.Runtime.InteropServices;
using System.Text.RegularExpressions;

namespace NorroDor.App.Win;

/// <summary>Reads a Word document's text by automation, not UI scraping.</summary>
/// <remarks>
/// Fully dynamic (Type.GetTypeFromProgId + dynamic) so the project has NO
/// compile-time dependency on Office interop assemblies.
/// </remarks>
public static class WordReader
{
    public sealed class MissingException : Exception { }

    public static string Read(string path)
    {
        // Null when the ProgID is not registered, meaning Word is not installed.
        var t = Type.GetTypeFromProgID("Word.Application") ?? throw new MissingException();
        dynamic? app = null;
        try
        {
            app = Activator.CreateInstance(t) ?? throw new MissingException();
            app.Visible = false;
            app.DisplayAlerts = 0; // wdAlertsNone

            // No conversion prompt, read-only, not added to recent files; the
            // dummy passwords make protected files fail instead of prompting.
            dynamic doc = app.Documents.Open(path, false, true, false, "\x01", "\x01");
            string text = (string)doc.Content.Text;
            // Errors on close are swallowed so the text is still returned; Quit below ends Word
            // anyway.
            try { doc.Close(); } catch { }

            return Clean(text);
        }
        finally
        {
            // Quit and release, otherwise an orphaned WINWORD.EXE stays behind.
            try { if (app != null) app.Quit(); } catch { }
            try { if (app != null) Marshal.FinalReleaseComObject(app); } catch { }
        }
    }

    /// <summary>
    /// Order matters: "\r\a" must go before "\a" and "\r", or a cell end would become a space plus
    /// a paragraph break.
    /// </summary>
    private static string Clean(string s)
    {
        // Word's Range.Text uses these internal control chars.
        s = s.Replace("\r\a", " ")   // end-of-cell marker
             .Replace("\a", " ")
             .Replace("\x0b", "\n")   // vertical tab = line break
             .Replace("\x0c", "\n\n") // new page
             .Replace("\r", "\n\n");
        s = Regex.Replace(s, "[ \t\u00A0]+", " ");
        s = Regex.Replace(s, " *\n *", "\n");
        // For example, "Hi\r\rYou" becomes "Hi\n\n\n\nYou" and then "Hi\n\nYou".
        s = Regex.Replace(s, "\n{3,}", "\n\n");
        return s.Trim();
    }
}
