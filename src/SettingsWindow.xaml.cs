/*
 * Edits the stored settings from a dialog. Each checkbox and radio handler writes App.Settings at
 * once, calls the main window where the change affects it, and saves. Hotkeys are caught in three
 * text boxes mapped by id through _keys. Focusing a box unregisters all hotkeys; a key press
 * records the new combination and clears focus; losing focus registers, saves and redraws the
 * notes. Autostart is applied through App.Autostart and is not saved with the settings.
 */
using System;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using NorroDor.App.Win;

namespace NorroDor.App;

/// <summary>Настройки: кнопка у выделения, горячие клавиши, устройство, окно, автозапуск.</summary>
public partial class SettingsWindow : Window
{
    private static AppSettings S => App.Settings;

    private readonly MainWindow _main;
    /// <summary>
    /// Maps each hotkey id to its row of controls, so the handlers shared by the three rows find
    /// their id from the sender.
    /// </summary>
    private readonly Dictionary<int, (TextBox Box, Button Clear, TextBlock Note)> _keys;

    public SettingsWindow(MainWindow main)
    {
        InitializeComponent();
        _main = main;
        _keys = new()
        {
            [App.HkRead] = (keyRead, clearRead, noteRead),
            [App.HkPause] = (keyPause, clearPause, notePause),
            [App.HkStop] = (keyStop, clearStop, noteStop),
        };
        chkPopup.IsChecked = S.Popup;
        chkIbeam.IsChecked = S.IbeamOnly;
        (S.Device == "cpu" ? rbCpu : rbGpu).IsChecked = true;
        chkResize.IsChecked = S.Resizable;
        chkTray.IsChecked = S.CloseToTray;
        // Read from App.Autostart rather than from settings.
        chkAutostart.IsChecked = App.Autostart.IsEnabled;
        ShowKeys();
    }

    // ----- hotkeys -----

    private static string Get(int id) => id switch
    {
        App.HkRead => S.HotkeyRead,
        App.HkPause => S.HotkeyPause,
        _ => S.HotkeyStop,
    };

    /// <summary>
    /// Any id other than read or pause is treated as stop.
    /// </summary>
    private static void Set(int id, string text)
    {
        if (id == App.HkRead) S.HotkeyRead = text;
        else if (id == App.HkPause) S.HotkeyPause = text;
        else S.HotkeyStop = text;
    }

    /// <summary>
    /// Matches the text box or its clear button by reference; any other control throws.
    /// </summary>
    private int IdOf(object control)
    {
        foreach (var (id, row) in _keys)
            if (row.Box == control || row.Clear == control) return id;
        throw new ArgumentException("not a hotkey row", nameof(control));
    }

    private void ShowKeys()
    {
        foreach (var (id, row) in _keys)
        {
            string text = Get(id);
            // An empty string means no hotkey and shows HkNone.
            row.Box.Text = text == "" ? Loc.T("HkNone") : text;
            // A failed registration outranks the risky warning; an id missing from HotkeyOk counts
            // as registered.
            row.Note.Text = !App.HotkeyOk.GetValueOrDefault(id, true) ? Loc.T("HkTaken")
                : TypesText(text) ? Loc.T("HkRisky") : "";
        }
    }

    // a key without modifiers that types text: letters, digits, space
    private static bool TypesText(string text)
    {
        try
        {
            var key = Hotkey.Parse(text);
            // Virtual-key codes 0x30 to 0x39 are digits, 0x41 to 0x5A letters and 0x20 space. So
            // plain "A" is risky, "Ctrl+A" is not, and an unparseable string is not.
            return key.Modifiers == KeyModifiers.None && key.VirtualKey is >= 0x30 and <= 0x39 or >= 0x41 and <= 0x5A or 0x20;
        }
        catch (FormatException) { return false; }
    }

    // the hotkeys are off while one is being caught, else pressing it would read instead
    private void Key_GotKeyboardFocus(object sender, KeyboardFocusChangedEventArgs e)
    {
        App.UnregisterHotkeys();
        ((TextBox)sender).Text = Loc.T("HkPress");
    }

    /// <summary>
    /// Leaving the box, whether after a captured key, Escape or a click elsewhere, registers the
    /// hotkeys again.
    /// </summary>
    private void Key_LostKeyboardFocus(object sender, KeyboardFocusChangedEventArgs e) => Apply();

    private void Key_PreviewKeyDown(object sender, KeyEventArgs e)
    {
        // Handling every key keeps it from being typed into the box.
        e.Handled = true;
        // With Alt held, WPF reports Key.System and puts the real key in SystemKey.
        var key = e.Key == Key.System ? e.SystemKey : e.Key;
        // A lone modifier press is ignored, so the box keeps waiting for the main key.
        if (key is Key.LeftCtrl or Key.RightCtrl or Key.LeftAlt or Key.RightAlt
            or Key.LeftShift or Key.RightShift or Key.LWin or Key.RWin) return;
        // WPF's ModifierKeys have KeyModifiers' values
        if (key != Key.Escape)
            Set(IdOf(sender), new Hotkey((KeyModifiers)Keyboard.Modifiers, KeyInterop.VirtualKeyFromKey(key)).ToString());
        // Escape leaves the setting unchanged; clearing focus runs Apply through
        // LostKeyboardFocus.
        Keyboard.ClearFocus();
    }

    private void Clear_Click(object sender, RoutedEventArgs e)
    {
        // Stores an empty hotkey, which ShowKeys shows as HkNone.
        Set(IdOf(sender), "");
        Apply();
    }

    private void Apply()
    {
        App.RegisterHotkeys();
        App.SaveSettings();
        ShowKeys();
    }

    // ----- the other settings -----

    private void Selection_Click(object sender, RoutedEventArgs e)
    {
        S.Popup = chkPopup.IsChecked == true;
        S.IbeamOnly = chkIbeam.IsChecked == true;
        _main.ApplySelectionSettings();
        App.SaveSettings();
    }

    private void Device_Click(object sender, RoutedEventArgs e)
    {
        S.Device = rbCpu.IsChecked == true ? "cpu" : "gpu";
        App.SaveSettings();
    }

    private void Resize_Click(object sender, RoutedEventArgs e)
    {
        S.Resizable = chkResize.IsChecked == true;
        _main.ApplyWindowMode();
        App.SaveSettings();
    }

    private void Tray_Click(object sender, RoutedEventArgs e)
    {
        S.CloseToTray = chkTray.IsChecked == true;
        App.SaveSettings();
    }

    private void Autostart_Click(object sender, RoutedEventArgs e)
    {
        if (chkAutostart.IsChecked == true) App.Autostart.Enable(Environment.ProcessPath!);
        else App.Autostart.Disable();
    }
}
