/*
 * Fills the About window's version line and its shortened wallet text, toggles a QR panel, opens
 * hyperlinks in the shell and copies the contact handle or the full wallet address to the
 * clipboard. Each copy shows a "Copied" mark that a one-shot timer removes after 1.5 seconds.
 */
using System;
using System.Diagnostics;
using System.Windows;

namespace NorroDor.App;

public partial class AboutWindow : Window
{
    private const string Discord = "@reader_author";
    private const string UsdtTrc20 = "TExampleWalletAddress0000000000000";

    // сокращение для вывода (первые и последние 6); в буфер уходит весь адрес
    private static string UsdtShort => UsdtTrc20[..6] + "…" + UsdtTrc20[^6..] + "  ⧉";

    public AboutWindow()
    {
        InitializeComponent();
        txtVersion.Text = Loc.F("Version", App.Current.GetType().Assembly.GetName().Version?.ToString(3) ?? "1.0.0");
        runUsdt.Text = UsdtShort;
        // The tooltip carries the full address, because the button text only shows its first and
        // last six characters.
        lnkUsdt.ToolTip = UsdtTrc20 + "\n" + Loc.T("UsdtTip");
    }

    private void Qr_Click(object sender, RoutedEventArgs e)
    {
        // Any state other than Visible, including Hidden, counts as closed, so every click flips
        // the panel between shown and collapsed.
        bool show = panelQr.Visibility != Visibility.Visible;
        panelQr.Visibility = show ? Visibility.Visible : Visibility.Collapsed;
        runQr.Text = show ? Loc.T("QrHide") : "QR";
    }

    private void Usdt_Click(object sender, RoutedEventArgs e)
    {
        // If the clipboard call throws, the handler returns before the checkmark, so "Copied" only
        // appears after a successful copy.
        try { Clipboard.SetText(UsdtTrc20); } catch { return; }
        runUsdt.Text = UsdtShort + "  ✓ " + Loc.T("Copied");
        // Every click makes its own timer, which stops after its first tick; overlapping clicks
        // each restore the same plain text.
        var t = new System.Windows.Threading.DispatcherTimer { Interval = TimeSpan.FromSeconds(1.5) };
        t.Tick += (_, _) =>
        {
            runUsdt.Text = UsdtShort;
            t.Stop();
        };
        t.Start();
    }

    private void Link_Click(object sender, RoutedEventArgs e)
    {
        var uri = ((System.Windows.Documents.Hyperlink)sender).NavigateUri;
        try
        {
            // UseShellExecute hands the URL to the system's default handler; a failure to launch
            // is ignored.
            Process.Start(new ProcessStartInfo(uri.AbsoluteUri) { UseShellExecute = true });
        }
        catch { }
    }

    private void Discord_Click(object sender, RoutedEventArgs e)
    {
        try { Clipboard.SetText(Discord); } catch { return; }
        runDiscord.Text = Discord + "  ✓ " + Loc.T("Copied");
        var t = new System.Windows.Threading.DispatcherTimer { Interval = TimeSpan.FromSeconds(1.5) };
        t.Tick += (_, _) =>
        {
            runDiscord.Text = Discord;
            t.Stop();
        };
        t.Start();
    }

    private void Close_Click(object sender, RoutedEventArgs e)
        => Close();
}
