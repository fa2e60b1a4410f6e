/*
 * Turns text into speech from the main window. Speak sends a numbered job to the engine client,
 * whose events and audio arrive on other threads and are passed to the dispatcher. There
 * OnEngineEvent builds the output for the job's sample rate, and OnAudio queues each PCM chunk
 * into AudioQueue, which WaveOutEvent pulls from. The job number is the state these share: Speak
 * and Stop raise it, so chunks of an older job are dropped. A 250 ms timer ends reading once the
 * engine has reported done and the queue has drained.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.IO;
using System.Text.Json;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Threading;
using NAudio.Wave;
using NorroDor.App.Win;

namespace NorroDor.App;

/// <summary>Главное окно: текст, голос, чтение через движок и NAudio.</summary>
public partial class MainWindow : Window
{
    /// <summary>
    /// Reads App.Settings on each use, so changes made by the settings window are seen here.
    /// </summary>
    private static AppSettings S => App.Settings;

    private readonly EngineClient _engine = new();
    private readonly SelectionWatcher _watcher = new();
    private PopupWindow? _popup;
    /// <summary>
    /// Runs only while reading, because SetReading starts and stops it; each tick checks whether
    /// playback has finished.
    /// </summary>
    private readonly DispatcherTimer _playback = new() { Interval = TimeSpan.FromMilliseconds(250) };
    /// <summary>
    /// The device is replaced only when the sample rate changes.
    /// </summary>
    private WaveOutEvent? _out;
    /// <summary>
    /// Null until the first job event creates it, so OnAudio drops any chunk that arrives earlier.
    /// </summary>
    private AudioQueue? _audio;
    private int _job;                 // номер текущего задания; звук старых отбрасывается
    private int _count;               // сколько кусков в текущем задании
    private bool _reading, _done, _paused;
    private bool _shuttingDown, _hiddenOnce;
    /// <summary>
    /// Holds a function rather than a string so ShowStatus can build the text again in a new
    /// language; _statusBrush is a resource key such as Mut, Ok or Rec.
    /// </summary>
    private Func<string> _status = () => "";
    private string _statusBrush = "Mut";
    /// <summary>
    /// The status function that was active when pausing, put back on resume.
    /// </summary>
    private Func<string>? _beforePause;

    /// <summary>Началось или закончилось чтение (для подсказки значка в трее).</summary>
    public event Action<bool>? ReadingChanged;

    public MainWindow()
    {
        // the sliders' ranges change their values while the window is built
        double speed = S.Speed, volume = S.Volume;
        // The saved values were read before this call and are put back after it; the ValueChanged
        // handlers then write them into settings again.
        InitializeComponent();
        txtText.Text = S.Text;
        sldSpeed.Value = speed;
        sldVolume.Value = volume;
        (S.Engine == "xtts" ? rbXtts : rbSilero).IsChecked = true;
        ApplyWindowMode();

        _playback.Tick += (_, _) => Playback_Tick();
        // On a language switch the stored status function is evaluated again.
        Loc.I.LanguageChanged += ShowStatus;
        // EngineClient raises its events on its own thread.
        _engine.Event += (ev, e) => Dispatcher.BeginInvoke(new Action(() => OnEngineEvent(ev, e)));
        _engine.Audio += (job, idx, pcm) => Dispatcher.BeginInvoke(new Action(() => OnAudio(job, idx, pcm)));
        _engine.Exited += why => Dispatcher.BeginInvoke(new Action(() => OnEngineExited(why)));
        App.HotkeyPressed += OnHotkey;
        // the watcher's events come on its own thread
        _watcher.Selected += (x, y) =>
        {
            // Allowed is checked on the watcher's thread, so only accepted selections reach the UI
            // thread.
            if (SelectionWatcher.Allowed(x, y)) Dispatcher.BeginInvoke(new Action(() => ShowPopup(x, y)));
        };
        _watcher.Dismiss += () => Dispatcher.BeginInvoke(new Action(HidePopup));
        // Gives the watcher the Popup and IbeamOnly settings before any selection event.
        ApplySelectionSettings();
        SetStatus(() => Loc.T("StStarting"));
        // Started once: until the engine connects Running is false and Send queues.
        _engine.Start();
    }

    // ----- reading -----

    public void Speak(string text)
    {
        // Whitespace-only text counts as empty: the status turns red and no job starts.
        text = text.Trim();
        if (text == "")
        {
            SetStatus(() => Loc.T("StNoText"), "Rec");
            return;
        }
        // Drops chunks still queued and resumes a paused device, so the new job is audible.
        ClearAudio();
        // A new job number makes OnAudio and OnEngineEvent ignore late output of the previous job;
        // for example, if job 3 is still sending when job 4 starts, its chunks fail the job check.
        _job++;
        // Set again only by the "done" event of this job.
        _done = false;
        // voices is the settings entry for the chosen engine, or the default value when that
        // engine has none.
        _engine.Send(new
        {
            cmd = "speak", job = _job, text, engine = S.Engine, device = S.Device,
            voices = S.Voices.GetValueOrDefault(S.Engine), speed = S.Speed,
        });
        SetReading(true);
        SetStatus(() => Loc.T("StThinking"));
    }

    public void Pause()
    {
        // Nothing to pause when not reading, or before a job event has created the device.
        if (!_reading || _out == null) return;
        // Toggles the state, so a second call resumes.
        _paused = !_paused;
        if (_paused)
        {
            _out.Pause();
            // Resume can only follow this branch, so _beforePause is always set when it is read.
            _beforePause = _status;
            SetStatus(() => Loc.T("StPaused"));
        }
        else
        {
            _out.Play();
            SetStatus(_beforePause!, "Ok");
        }
    }

    public void Stop()
    {
        _engine.Send(new { cmd = "stop" });
        // the stopped job's audio still on its way is dropped
        _job++;
        // ClearAudio also unpauses the device, so the next job does not start silent.
        ClearAudio();
        SetReading(false);
        SetStatus(() => Loc.T("StReady"));
    }

    /// <summary>
    /// An async void event handler; only the read hotkey awaits, because copying the selection runs
    /// off the UI thread.
    /// </summary>
    private async void OnHotkey(int id)
    {
        if (id == App.HkRead) await ReadSelection();
        else if (id == App.HkPause) Pause();
        else if (id == App.HkStop) Stop();
    }

    /// <summary>Скопировать выделение в другой программе и прочитать его.</summary>
    private async Task ReadSelection()
    {
        // Copy waits for the keys to be released and for the clipboard
        string text = await Task.Run(() => SelectionGrabber.Copy());
        // A selection of only whitespace counts as none; the grabber's last error goes to the log.
        if (text.Trim() != "")
        {
            Speak(text);
            return;
        }
        App.Log("selection: " + SelectionGrabber.LastError);
        SetStatus(() => Loc.T("StNoText") + ". " + Loc.T("StNoTextHint"), "Rec");
    }

    // ----- the "Read" button beside a selection -----

    /// <summary>Кнопка у выделения - по настройкам Popup и IbeamOnly.</summary>
    public void ApplySelectionSettings()
    {
        _watcher.Enabled = S.Popup;
        _watcher.IbeamOnly = S.IbeamOnly;
        // Turning the feature off also hides a popup already on screen.
        if (!S.Popup) HidePopup();
    }

    // x, y and the work area are physical pixels, the window's position is in DIPs
    private void ShowPopup(int x, int y)
    {
        // Created once and reused; its click hides it and starts reading without awaiting.
        _popup ??= new PopupWindow(() =>
        {
            HidePopup();
            _ = ReadSelection();
        });
        // The popup's DIP size is scaled to physical pixels so it can be compared with the work
        // area.
        var dpi = VisualTreeHelper.GetDpi(_popup);
        var area = SelectionWatcher.WorkArea(x, y);
        int w = (int)Math.Ceiling(_popup.Width * dpi.DpiScaleX), h = (int)Math.Ceiling(_popup.Height * dpi.DpiScaleY);
        // Placed 12 px right of the point and 16 px below it, then clamped into the work area.
        // Example: x = 1900, area.R = 1920 and w = 100 give min(1912, 1820) = 1820. The Max keeps
        // it from passing the left edge.
        int left = Math.Max(area.L, Math.Min(x + 12, area.R - w));
        int top = Math.Max(area.T, Math.Min(y + 16, area.B - h));
        // Converted back to DIPs, which WPF positions use.
        _popup.Left = left / dpi.DpiScaleX;
        _popup.Top = top / dpi.DpiScaleY;
        _popup.Show();
        // The watcher gets the popup's physical rectangle; HidePopup clears it with null.
        _watcher.SetPopupRect(new Rect32(left, top, left + w, top + h));
    }

    private void HidePopup()
    {
        _popup?.Hide();
        _watcher.SetPopupRect(null);
    }

    private void ClearAudio()
    {
        _audio?.Clear();
        // An empty AudioQueue plays silence, so the device can stay playing between jobs; a paused
        // one is resumed here.
        if (!_paused) return;
        _paused = false;
        _out?.Play();
    }

    private void SetReading(bool on)
    {
        // A repeated value neither restarts the timer nor raises ReadingChanged.
        if (_reading == on) return;
        _reading = on;
        if (on) _playback.Start(); else _playback.Stop();
        ReadingChanged?.Invoke(on);
    }

    // done arrives when the engine has sent everything; reading ends when the queue has played
    private void Playback_Tick()
    {
        // All three conditions are needed. Done only means the engine finished sending, and a
        // paused queue with data left must not end reading. A null queue counts as drained.
        if (_done && !_paused && (_audio == null || _audio.Empty))
        {
            SetReading(false);
            SetStatus(() => Loc.T("StReady"));
        }
    }

    private void OnEngineEvent(string ev, JsonElement e)
    {
        // Events without a job field get 0.
        int job = e.TryGetProperty("job", out var j) ? j.GetInt32() : 0;
        switch (ev)
        {
            case "ready":
                // A ready event during reading keeps the reading status on screen.
                if (_reading) break;
                // A JSON null device counts as cpu; the status names the CPU choice from settings,
                // otherwise the device the engine reports.
                string device = e.GetProperty("device").GetString() ?? "cpu";
                SetStatus(() => S.Device == "cpu" ? Loc.T("CpuChosen")
                    : device == "cpu" ? Loc.T("Cpu") : Loc.F("Gpu", device));
                break;
            // Job and done events are handled only for the current job; those of older jobs fall
            // through the switch.
            case "job" when job == _job:
                _count = e.GetProperty("count").GetInt32();
                // The job event carries the sample rate, and the output is created or rebuilt for
                // it.
                EnsureOutput(e.GetProperty("rate").GetInt32());
                break;
            case "done" when job == _job:
                _done = true;
                break;
            // An error ends reading whatever job it names.
            case "error":
                string msg = e.TryGetProperty("msg", out var m) ? m.GetString() ?? "" : "";
                SetReading(false);
                SetStatus(() => Loc.F("StLoadFailed", msg), "Rec");
                break;
        }
    }

    private void OnAudio(int job, int idx, float[] pcm)
    {
        if (job != _job || _audio == null) return;
        _audio.Add(pcm);
        // Copied so the status lambda keeps this job's total. idx is 0-based: idx 0 of 5 chunks
        // shows "1 of 5".
        int count = _count;
        // While paused, the Paused status stays.
        if (!_paused) SetStatus(() => Loc.T("StReading") + " " + Loc.F("Segment", idx + 1, count), "Ok");
    }

    private void OnEngineExited(string why)
    {
        SetReading(false);
        // A missing engine is not restarted; any other exit shows the engine as down and starts it
        // again.
        if (why == "missing")
        {
            SetStatus(() => Loc.T("StEngineMissing"), "Rec");
            return;
        }
        SetStatus(() => Loc.T("StEngineDown"), "Rec");
        _engine.Start();
    }

    private void EnsureOutput(int rate)
    {
        // An output at the same rate is reused. A new 24000 Hz job keeps the previous 24000 Hz
        // queue, while a different rate replaces both device and queue.
        if (_audio?.WaveFormat.SampleRate == rate) return;
        _out?.Dispose();
        // The new queue takes the current volume; Volume_ValueChanged updates it later.
        var audio = new AudioQueue(rate) { Volume = (float)S.Volume };
        _out = new WaveOutEvent();
        _out.Init(audio);
        _out.Play();
        _audio = audio;
    }

    // ----- status line -----

    private void SetStatus(Func<string> text, string brush = "Mut")
    {
        _status = text;
        _statusBrush = brush;
        ShowStatus();
    }

    // the text is built again when the language changes
    private void ShowStatus()
    {
        txtStatus.Text = _status();
        // The brush name is looked up as a window resource.
        txtStatus.Foreground = (Brush)FindResource(_statusBrush);
    }

    // ----- controls -----

    private void Text_TextChanged(object sender, TextChangedEventArgs e) =>
        txtHint.Visibility = txtText.Text.Length == 0 ? Visibility.Visible : Visibility.Collapsed;

    private void Paste_Click(object sender, RoutedEventArgs e) => txtText.Text = Clipboard.GetText();

    private void Clear_Click(object sender, RoutedEventArgs e) => txtText.Clear();

    private async void OpenFile_Click(object sender, RoutedEventArgs e)
    {
        var dlg = new Microsoft.Win32.OpenFileDialog
        {
            Filter = Loc.T("OpenFilter") + "|*.doc;*.docx;*.rtf;*.odt;*.txt|" + Loc.T("AllFiles") + "|*.*",
        };
        // ShowDialog returns false or null on cancel; only true continues.
        if (dlg.ShowDialog(this) != true) return;
        string path = dlg.FileName;
        try
        {
            string text;
            // .txt files are read directly on the UI thread; other formats go through WordReader
            // on a worker thread.
            if (Path.GetExtension(path).Equals(".txt", StringComparison.OrdinalIgnoreCase))
                text = File.ReadAllText(path);
            else
            {
                SetStatus(() => Loc.T("DocOpening"));
                text = await Task.Run(() => WordReader.Read(path));
            }
            if (text.Trim() == "")
            {
                SetStatus(() => Loc.T("DocEmpty"), "Rec");
                return;
            }
            txtText.Text = text;
            string name = Path.GetFileName(path);
            // name and text are captured so the status can be rebuilt in another language.
            SetStatus(() => Loc.F("DocOpenedInfo", name, text.Length));
        }
        catch (WordReader.MissingException) { SetStatus(() => Loc.T("DocNoWord"), "Rec"); }
        catch (Exception ex) { SetStatus(() => Loc.T("DocFailed") + ": " + ex.Message, "Rec"); }
    }

    private void Dict_Click(object sender, RoutedEventArgs e) => new DictionaryWindow(this) { Owner = this }.Show();

    private void About_Click(object sender, RoutedEventArgs e) => new AboutWindow { Owner = this }.ShowDialog();

    private void Settings_Click(object sender, RoutedEventArgs e) => new SettingsWindow(this) { Owner = this }.ShowDialog();

    /// <summary>
    /// The button's Tag holds the language code; it is stored in settings and set on Loc, which
    /// refreshes the texts.
    /// </summary>
    private void Lang_Click(object sender, RoutedEventArgs e) =>
        Loc.I.Lang = S.Language = (string)((Button)sender).Tag;

    private void Engine_Checked(object sender, RoutedEventArgs e) =>
        S.Engine = rbXtts.IsChecked == true ? "xtts" : "silero";

    private void Speed_ValueChanged(object sender, RoutedPropertyChangedEventArgs<double> e) => S.Speed = e.NewValue;

    private void Volume_ValueChanged(object sender, RoutedPropertyChangedEventArgs<double> e)
    {
        S.Volume = e.NewValue;
        // Takes effect at once, because AudioQueue multiplies each sample by Volume as it reads.
        if (_audio != null) _audio.Volume = (float)e.NewValue;
    }

    /// <summary>
    /// A selection inside the text box is read instead of the whole text.
    /// </summary>
    private void Read_Click(object sender, RoutedEventArgs e) =>
        Speak(txtText.SelectionLength > 0 ? txtText.SelectedText : txtText.Text);

    private void Pause_Click(object sender, RoutedEventArgs e) => Pause();

    private void Stop_Click(object sender, RoutedEventArgs e) => Stop();

    // ----- window -----

    /// <summary>Режим окна из настроек: растягиваемое (содержимое масштабируется) или по содержимому.</summary>
    public void ApplyWindowMode()
    {
        // A saved width is used only in resizable mode and only once it is positive; the height
        // then follows the content.
        bool keepWidth = S.Resizable && S.WindowWidth > 0;
        ResizeMode = S.Resizable ? ResizeMode.CanResize : ResizeMode.CanMinimize;
        SizeToContent = keepWidth ? SizeToContent.Height : SizeToContent.WidthAndHeight;
        if (keepWidth) Width = S.WindowWidth;
        WindowState = S.Resizable && S.Maximized ? WindowState.Maximized : WindowState.Normal;
    }

    private void Window_SizeChanged(object sender, SizeChangedEventArgs e)
    {
        // Width is remembered only in the normal state, so a maximized width never replaces it.
        if (S.Resizable && WindowState == WindowState.Normal) S.WindowWidth = ActualWidth;
    }

    private void Window_StateChanged(object sender, EventArgs e)
    {
        // Minimizing keeps the last maximized flag.
        if (WindowState != WindowState.Minimized) S.Maximized = WindowState == WindowState.Maximized;
    }

    protected override void OnClosing(CancelEventArgs e)
    {
        base.OnClosing(e);
        // ExitApp closes the window after Shutdown: let it close
        if (_shuttingDown || !S.CloseToTray) return;
        // Closing to the tray cancels the close and hides the window; the balloon hint is shown
        // only the first time.
        e.Cancel = true;
        Hide();
        if (_hiddenOnce) return;
        _hiddenOnce = true;
        App.Current.Tray?.ShowHidden();
    }

    protected override void OnClosed(EventArgs e)
    {
        base.OnClosed(e);
        // A close that Shutdown did not start exits the app.
        if (!_shuttingDown) App.Current.ExitApp();
    }

    /// <summary>Перед выходом: сохранить текст, погасить движок, снять перехват мыши, освободить звук.</summary>
    public void Shutdown()
    {
        // Set first, so OnClosing lets the window close and OnClosed does not call ExitApp again.
        _shuttingDown = true;
        S.Text = txtText.Text;
        _playback.Stop();
        _engine.Stop();
        _watcher.Dispose();
        _out?.Dispose();
    }

    /// <summary>Очередь кусков для WaveOutEvent: держит весь звук задания, пока пусто - тишина.</summary>
    private sealed class AudioQueue : ISampleProvider
    {
        /// <summary>
        /// _current is the chunk being played and _pos the next sample in it; all three are guarded
        /// by the _parts lock, because WaveOutEvent calls Read on its own thread.
        /// </summary>
        private readonly Queue<float[]> _parts = new();
        private float[]? _current;
        private int _pos;

        public AudioQueue(int rate) => WaveFormat = WaveFormat.CreateIeeeFloatWaveFormat(rate, 1);

        public WaveFormat WaveFormat { get; }

        /// <summary>
        /// Volatile because the UI thread writes it while Read uses it.
        /// </summary>
        public volatile float Volume;

        public bool Empty { get { lock (_parts) return _current == null && _parts.Count == 0; } }

        public void Add(float[] pcm) { lock (_parts) _parts.Enqueue(pcm); }

        public void Clear() { lock (_parts) { _parts.Clear(); _current = null; } }

        /// <summary>
        /// Copies from chunk to chunk until count samples are filled, scaling each sample by
        /// Volume. Example: count 1000, 600 samples left in the current chunk and a 300-sample next
        /// chunk. It copies 600, then 300, and zeroes the last 100.
        /// </summary>
        public int Read(float[] buffer, int offset, int count)
        {
            lock (_parts)
            {
                int n = 0;
                while (n < count)
                {
                    // A missing or used-up chunk is replaced by the next one; with none left the
                    // loop stops.
                    if (_current == null || _pos == _current.Length)
                    {
                        _pos = 0;
                        if (!_parts.TryDequeue(out _current)) break;
                    }
                    int k = Math.Min(count - n, _current.Length - _pos);
                    for (int i = 0; i < k; i++) buffer[offset + n + i] = _current[_pos + i] * Volume;
                    n += k;
                    _pos += k;
                }
                Array.Clear(buffer, offset + n, count - n);
                // the device keeps playing: silence until the next part
                return count;
            }
        }
    }
}
