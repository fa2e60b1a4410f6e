/*
 * Keeps a notification-area icon whose menu calls the main window's Speak, Pause and Stop, toggles
 * the selection popup setting and exits the app. The menu is rebuilt on each language change, and
 * the tooltip follows the main window's ReadingChanged event.
 */
using System;
using NorroDor.App.Win;
using Forms = System.Windows.Forms;

namespace NorroDor.App;

/// <summary>Значок в трее и его меню.</summary>
public sealed class TrayIcon : IDisposable
{
    private readonly Forms.NotifyIcon _icon;
    private readonly Action _show;
    private readonly MainWindow _main;
    private bool _reading;

    public TrayIcon(Action show, MainWindow main)
    {
        _show = show;
        _main = main;
        _icon = new Forms.NotifyIcon { Icon = System.Drawing.SystemIcons.Application, Visible = true };
        _icon.DoubleClick += (_, _) => _show();
        _main.ReadingChanged += reading =>
        {
            _reading = reading;
            UpdateText();
        };
        Loc.I.LanguageChanged += Build;
        Build();
    }

    // the menu's texts are not bound: built again for a new language
    private void Build()
    {
        var menu = new Forms.ContextMenuStrip();
        menu.Items.Add(Loc.T("TrayShow"), null, (_, _) => _show());
        menu.Items.Add(Loc.T("TrayClipboard"), null, (_, _) => _main.Speak(SelectionGrabber.Text()));
        menu.Items.Add(Loc.T("TrayPause"), null, (_, _) => _main.Pause());
        menu.Items.Add(Loc.T("TrayStop"), null, (_, _) => _main.Stop());
        var popup = new Forms.ToolStripMenuItem(Loc.T("TrayPopup"));
        popup.Click += (_, _) =>
        {
            App.Settings.Popup = !App.Settings.Popup;
            _main.ApplySelectionSettings();
            App.SaveSettings();
        };
        // The check mark is refreshed each time the menu opens, so a change made in the settings
        // window shows.
        menu.Opening += (_, _) => popup.Checked = App.Settings.Popup;
        menu.Items.Add(popup);
        menu.Items.Add(new Forms.ToolStripSeparator());
        menu.Items.Add(Loc.T("TrayExit"), null, (_, _) => App.Current.ExitApp());
        // The old menu is disposed only after the new one is attached.
        var old = _icon.ContextMenuStrip;
        _icon.ContextMenuStrip = menu;
        old?.Dispose();
        UpdateText();
    }

    private void UpdateText() => _icon.Text = _reading ? "NorroDor - " + Loc.T("TrayReading") : "NorroDor";

    /// <summary>Окно спрятано в трей: подсказать, где программа.</summary>
    public void ShowHidden() => _icon.ShowBalloonTip(4000, "NorroDor", Loc.T("TrayHidden"), Forms.ToolTipIcon.Info);

    public void Dispose()
    {
        // Unsubscribes from the process-wide Loc, so Build is not called on a disposed icon.
        Loc.I.LanguageChanged -= Build;
        _icon.Visible = false;
        _icon.ContextMenuStrip?.Dispose();
        _icon.Dispose();
    }
}
