/*
 * Edits the pronunciation dictionary file in a text box: it loads the file or a language-specific
 * template, tracks unsaved edits, and saves with LF endings and no BOM. Listen saves first, then
 * asks the main window to speak the word on the caret's line. Closing saves pending edits, and if
 * the file existed but could not be read, every save is refused.
 */
using System;
using System.IO;
using System.Text;
using System.Windows;
using System.Windows.Controls;
namespace NorroDor.App;

/// <summary>
/// Редактор словаря NorroDor. Формат одной строкой: "слово = как читать", через знак +
/// отметить ударную гласную; строки с "#" - комментарии. Файл лежит в папке данных
/// и редактируется также напрямую.
/// </summary>
public partial class DictionaryWindow : Window
{
    /// <summary>
    /// Held only so Listen can call Speak.
    /// </summary>
    private readonly MainWindow _main;
    private bool _dirty;

    public static string FilePath => Path.Combine(App.DataDir, "dictionary.txt");

    private static string DefaultText => Loc.I.Lang == "en"
        ? "# NorroDor pronunciation dictionary\n# word = how to say it. Lines starting with # are comments.\n# GIF = jif\n\n"
        : "# Словарь произношения NorroDor\n# слово = как читать. Знак + перед ударной гласной - ударение.\n# Строки с # - комментарии.\n# Риджина = Ридж+ина\n\n";

    // перевод строки в TextBox
    private const string NL = "\r\n";

    /// <summary>
    /// Stays true while the constructor fills the box, so that fill does not count as an edit.
    /// </summary>
    private bool _loading = true;
    // dictionary.txt is there but could not be read: Save refuses, so the file keeps its entries.
    private string? _readError;

    public DictionaryWindow(MainWindow main)
    {
        InitializeComponent();
        _main = main;
        string text = DefaultText;
        try
        {
            // With no file, the template is shown but written only on the first save.
            if (File.Exists(FilePath)) text = File.ReadAllText(FilePath, Encoding.UTF8);
        }
        catch (Exception ex)
        {
            App.Log("dictionary read: " + ex.Message);
            _readError = txtStatus.Text = ex.Message;
            txtStatus.Foreground = (System.Windows.Media.Brush)FindResource("Rec");
        }
        // CRLF is first turned into LF and then every LF into CRLF, so mixed endings become
        // uniform without doubling the \r.
        txtDict.Text = text.Replace("\r\n", "\n").Replace("\n", NL);
        _loading = false;
        Loaded += (_, _) =>
        {
            txtDict.Focus();
            txtDict.CaretIndex = txtDict.Text.Length;
            txtDict.ScrollToEnd();
        };
    }

    private bool Save()
    {
        try
        {
            // Throwing here sends a blocked save through the same red status path as a write
            // error.
            if (_readError != null) throw new IOException(_readError);
            // Trailing blank lines are cut to a single newline, for example "a = b\r\n\r\n"
            // becomes "a = b\n".
            string text = txtDict.Text.Replace("\r\n", "\n").TrimEnd() + "\n";
            File.WriteAllText(FilePath, text, new UTF8Encoding(false));
            _dirty = false;
            txtStatus.Text = Loc.T("DictSaved");
            txtStatus.Foreground = (System.Windows.Media.Brush)FindResource("Ok");
            return true;
        }
        catch (Exception ex)
        {
            txtStatus.Text = ex.Message;
            txtStatus.Foreground = (System.Windows.Media.Brush)FindResource("Rec");
            return false;
        }
    }

    private void Dict_TextChanged(object sender, TextChangedEventArgs e)
    {
        if (_loading) return;
        _dirty = true;
        txtStatus.Text = Loc.T("DictFile");
        txtStatus.Foreground = (System.Windows.Media.Brush)FindResource("Mut");
    }

    private void Save_Click(object sender, RoutedEventArgs e) => Save();

    private void Listen_Click(object sender, RoutedEventArgs e)
    {
        if (!Save()) return;
        // The line index can be -1, in which case nothing is spoken.
        int line = txtDict.GetLineIndexFromCharacterIndex(txtDict.CaretIndex);
        string row = line >= 0 ? txtDict.GetLineText(line).Trim() : "";
        if (row.StartsWith('#')) row = "";
        // The part before '=' is taken and '+' marks are removed: "GIF = jif" speaks "GIF", and a
        // line without '=' speaks the whole line.
        string word = (row.Contains('=') ? row[..row.IndexOf('=')] : row).Replace("+", "").Trim();
        if (word != "") _main.Speak(word);
        txtDict.Focus();
    }

    private void Close_Click(object sender, RoutedEventArgs e) => Close();

    protected override void OnClosing(System.ComponentModel.CancelEventArgs e)
    {
        // The close goes ahead whatever Save returns.
        if (_dirty) Save();
        base.OnClosing(e);
    }
}
