/*
 * Launches the engine process, passing it a loopback port picked by the OS, and waits on a
 * background thread for it to connect back. Traffic is newline-delimited JSON: Send writes
 * commands, queuing them until the connection exists, and ReadLoop turns incoming lines into Event
 * or, for audio, into float samples. Stop and Dispose send quit, wait, then kill the process tree.
 * Exited fires when files are missing or the connection ends, unless the client was stopped or
 * disposed.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Text.Json;
using System.Threading;

namespace NorroDor.App;

/// <summary>
/// Клиент engine.py: JSON-строки по TCP на loopback.
/// </summary>
public sealed class EngineClient : IDisposable
{
    /// <summary>
    /// Guards _writer and _pending together, so queuing and flushing cannot interleave.
    /// </summary>
    private readonly object _sendLock = new();
    private readonly List<object> _pending = new();      // до подключения
    private Process? _proc;
    private TcpClient? _client;
    private StreamWriter? _writer;
    private volatile bool _disposed;
    /// <summary>
    /// Both flags are written on the caller's thread and read in the reader thread's finally, where
    /// they silence Exited.
    /// </summary>
    private volatile bool _stopped;

    public event Action<string, JsonElement>? Event;
    public event Action<int, int, float[]>? Audio;   // job,idx,float-PCM
    public event Action<string>? Exited;

    /// <summary>
    /// False before the engine connects and again after the connection drops, even while the
    /// process still runs.
    /// </summary>
    public bool Running => _proc is { HasExited: false } && _writer != null;

    public static string PythonPath => Path.Combine(App.DataDir, "runtime", "NorroDorEngine.exe");
    public static string ScriptPath => Path.Combine(App.DataDir, "app", "engine.py");

    public void Start()
    {
        if (Running) return;
        _stopped = false;
        if (!File.Exists(PythonPath) || !File.Exists(ScriptPath))
        {
            // Raised on the caller's thread, and no process is started.
            Exited?.Invoke("missing");
            return;
        }
        // Port 0 lets the OS choose a free port, which is read back and passed as --port.
        var listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        int port = ((IPEndPoint)listener.LocalEndpoint).Port;

        var psi = new ProcessStartInfo(PythonPath)
        {
            UseShellExecute = false,
            CreateNoWindow = true,
            WorkingDirectory = App.DataDir,
        };
        // Python's -u flag turns off output buffering in the child.
        psi.ArgumentList.Add("-u");
        psi.ArgumentList.Add(ScriptPath);
        psi.ArgumentList.Add("--port");
        psi.ArgumentList.Add(port.ToString());
        // пользовательские site-packages и PYTHONPATH/PYTHONHOME внутрь не тянем
        psi.Environment["PYTHONNOUSERSITE"] = "1";
        psi.Environment.Remove("PYTHONPATH");
        psi.Environment.Remove("PYTHONHOME");
        _proc = Process.Start(psi);

        new Thread(() =>
        {
            try
            {
                var accepting = listener.AcceptTcpClientAsync();
                // If the engine has not connected within 60 seconds, the exception lands in catch
                // and finally raises Exited.
                if (!accepting.Wait(TimeSpan.FromSeconds(60))) throw new TimeoutException("engine did not connect");
                _client = accepting.Result;
                // NoDelay sends each short command line immediately instead of batching it.
                _client.NoDelay = true;
                listener.Stop();
                var stream = _client.GetStream();
                // Writer is set and the queue flushed under the lock, so Send either queues or writes
                // after the queued messages, and Stop cannot clear the queue while it is flushed.
                lock (_sendLock)
                {
                    _writer = new StreamWriter(stream, new UTF8Encoding(false)) { AutoFlush = true, NewLine = "\n" };
                    // The lock is re-entrant, so Send runs inside it and writes directly now that
                    // _writer is set.
                    foreach (var m in _pending) Send(m);
                    _pending.Clear();
                }
                // Blocks until the engine closes the stream or the socket is closed.
                ReadLoop(stream);
            }
            catch (Exception ex)
            {
                App.Log("engine: " + ex.Message);
            }
            finally
            {
                try { listener.Stop(); } catch (Exception) { }
                // With the writer cleared, later Send calls go back to queuing.
                lock (_sendLock) _writer = null;
                if (!_disposed && !_stopped) Exited?.Invoke("exited");
            }
        })
        { IsBackground = true, Name = "EngineClient" }.Start();
    }

    public void Send(object msg)
    {
        lock (_sendLock)
        {
            if (_writer == null) { _pending.Add(msg); return; }
            // Each message becomes one JSON line; a failed write is logged and that message is
            // lost.
            try { _writer.WriteLine(JsonSerializer.Serialize(msg)); }
            catch (Exception ex) { App.Log("engine send: " + ex.Message); }
        }
    }

    private void ReadLoop(Stream stream)
    {
        using var reader = new StreamReader(stream, Encoding.UTF8);
        string? line;
        while ((line = reader.ReadLine()) != null)
        {
            try
            {
                // Each line is parsed on its own, so a malformed line is logged and skipped
                // without ending the loop.
                using var doc = JsonDocument.Parse(line);
                var root = doc.RootElement;
                string ev = root.GetProperty("ev").GetString() ?? "";
                if (ev == "audio")
                {
                    int job = root.GetProperty("job").GetInt32();
                    int idx = root.GetProperty("idx").GetInt32();
                    byte[] raw = Convert.FromBase64String(root.GetProperty("pcm").GetString() ?? "");
                    // Two bytes make one signed 16-bit sample in machine byte order, scaled by
                    // 1/32768: 16384 becomes 0.5 and -32768 becomes -1.0; an odd trailing byte is
                    // dropped.
                    var pcm = new float[raw.Length / 2];
                    for (int i = 0; i < pcm.Length; i++) pcm[i] = BitConverter.ToInt16(raw, i * 2) / 32768f;
                    Audio?.Invoke(job, idx, pcm);
                }
                else Event?.Invoke(ev, root.Clone());
            }
            catch (Exception ex) { App.Log("engine read: " + ex.Message); }
        }
    }

    /// <summary>Мягко завершить движок: команда quit, затем ждём выхода и при необходимости
    /// завершаем процесс принудительно.</summary>
    public void Stop()
    {
        // Set first, so the reader thread's finally does not report this shutdown as an unexpected
        // exit.
        _stopped = true;
        lock (_sendLock)
        {
            _pending.Clear();
            // Commands that were still queued are dropped, and quit is written directly; if no
            // connection exists yet, nothing is sent.
            try { _writer?.WriteLine(JsonSerializer.Serialize(new { cmd = "quit" })); } catch (Exception) { }
        }
        try
        {
            // The process gets 3 seconds after quit before it and its child processes are killed.
            if (_proc is { HasExited: false })
                if (!_proc.WaitForExit(3000)) _proc.Kill(entireProcessTree: true);
        }
        catch (Exception) { }
        // Closing the socket ends ReadLoop on the reader thread.
        try { _client?.Close(); } catch (Exception) { }
    }

    public void Dispose()
    {
        _disposed = true;
        // Unlike Stop, this goes through Send, so before connecting the quit is only queued; the
        // process then has 1.5 seconds before it is killed.
        try { Send(new { cmd = "quit" }); } catch (Exception) { }
        try
        {
            if (_proc is { HasExited: false })
                if (!_proc.WaitForExit(1500))
                    _proc.Kill(entireProcessTree: true);
        }
        catch (Exception) { }
        try { _client?.Close(); } catch (Exception) { }
    }
}
