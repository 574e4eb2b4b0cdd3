/*
 * Lines waiting for the log file, each stamped with when it was added. Add declines a line while
 * MaxPending lines already wait, so a log file that cannot be written does not fill memory, and
 * TakeBatch empties the queue into one text. One lock makes both safe from any thread.
 */
using System.Globalization;
using System.Text;

namespace Stacking.Core;

public sealed class LogLines
{
    public const int MaxPending = 10000;

    private readonly object _gate = new();
    private readonly StringBuilder _pending = new();
    private int _count;

    public bool Add(DateTime at, string message)
    {
        lock (_gate)
        {
            if (_count >= MaxPending) return false;
            _count++;
            _pending.Append(at.ToString("yyyy-MM-dd HH:mm:ss.fff", CultureInfo.InvariantCulture))
                .Append(' ').Append(message).Append('\n');
            return true;
        }
    }

    /// <summary>Every queued line as one text, or null when none waits.</summary>
    public string? TakeBatch()
    {
        lock (_gate)
        {
            if (_count == 0) return null;
            var text = _pending.ToString();
            _pending.Clear();
            _count = 0;
            return text;
        }
    }
}
