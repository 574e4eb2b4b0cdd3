/*
 * Lines given to Write or WriteFileOnly are queued in LogLines. A background thread wakes on the
 * event and appends each pending batch to the file. Start launches that thread and also flushes
 * once on process exit, while TrimIfLarge shrinks the file on its own. One lock serializes appends
 * and trims.
 */
using BepInEx.Logging;
using Stacking.Core;

namespace Stacking.Adapters;

/// <summary>
/// Writes the plugin's own log file; <see cref="Write"/> also copies each line to
/// BepInEx's log, failures as errors.
///
/// Lines are appended on a thread whose only job is that write, so a caller never waits
/// on the disk.
/// </summary>
internal sealed class StackLog
{
    /// <remarks>
    /// Above this size the file is cut down to its last <see cref="KeepBytes"/>, starting
    /// at a whole line.
    /// </remarks>
    private const long TrimAboveBytes = 1 << 20;
    /// <summary>
    /// For example, a 1.5 MB file keeps its last 200 KB, starting from the first newline inside
    /// them.
    /// </summary>
    private const int KeepBytes = 200 * 1024;

    private readonly ManualLogSource _bepinex;
    private readonly string _path;
    private readonly object _fileGate = new();
    private readonly LogLines _lines = new();
    /// <summary>
    /// The event resets itself, so several Sets before the writer wakes cause one wake, which takes
    /// one batch.
    /// </summary>
    private readonly AutoResetEvent _wake = new(false);

    public StackLog(ManualLogSource bepinex, string path)
    {
        _bepinex = bepinex;
        _path = path;
    }

    public void Start()
    {
        // A background thread, so the writer does not keep the process alive.
        new Thread(WriteLoop) { IsBackground = true, Name = "Stacking log" }.Start();
        // Writes whatever the thread has not yet written when the process ends.
        AppDomain.CurrentDomain.ProcessExit += (_, _) => WritePending();
    }

    public void Write(string message)
    {
        if (HookFailure.Is(message))
            _bepinex.LogError(message);
        else
            _bepinex.LogInfo(message);

        WriteFileOnly(message);
    }

    public void WriteFileOnly(string message)
    {
        // When LogLines declines the line, the writer is not woken.
        if (!_lines.Add(DateTime.UtcNow, message)) return;

        _wake.Set();
    }

    public void TrimIfLarge()
    {
        lock (_fileGate)
        {
            try
            {
                var info = new FileInfo(_path);
                if (!info.Exists || info.Length <= TrimAboveBytes) return;

                var bytes = File.ReadAllBytes(_path);
                var keep = bytes.Length - KeepBytes;
                // Looks for a newline from the cut point onward; when none is found, cut is 0 and
                // the raw cut point is used, which may fall mid-line.
                var cut = Array.IndexOf(bytes, (byte)'\n', keep) + 1;
                File.WriteAllBytes(_path, bytes[(cut > 0 ? cut : keep)..]);
            }
            catch (Exception)
            {
            }
        }
    }

    private void WriteLoop()
    {
        while (true)
        {
            _wake.WaitOne();
            WritePending();
        }
    }

    private void WritePending()
    {
        // The gate keeps a trim from rewriting the file in the middle of an append.
        lock (_fileGate)
        {
            try
            {
                // Takes everything queued so far as one text; null means there is nothing to
                // write.
                var text = _lines.TakeBatch();
                if (text != null) File.AppendAllText(_path, text);
            }
            catch (Exception)
            {
            }
        }
    }
}
