/*
 * Keeps a console log capped at a character limit and separately collects the lines added since
 * the last TakePending, so a display can either append new text or, after a trim, replace
 * everything. One lock guards both builders and the trimmed flag, which change together.
 */
using System;
using System.Text;

namespace At.Dorsazo.WinSight.Repair;

/// <summary>Bounded console log that tracks the text not yet taken for display.</summary>
public sealed class ConsoleLogBuffer(int maxChars = ConsoleLogBuffer.DefaultMaxChars)
{
    public const int DefaultMaxChars = 400_000;

    private readonly object _sync = new();
    private readonly StringBuilder _log = new();
    private readonly StringBuilder _pending = new();
    private readonly int _maxChars = maxChars is >= 16
        ? maxChars
        : throw new ArgumentOutOfRangeException(nameof(maxChars));
    private bool _trimmed;

    public int Length { get { lock (_sync) return _log.Length; } }

    public bool AppendLine(string? line)
    {
        lock (_sync)
        {
            // True only for the first line after construction, TakePending or Clear, since later
            // lines find pending text or the trimmed flag set.
            var wasEmpty = _pending.Length == 0 && !_trimmed;
            _log.Append(line).Append("\r\n");
            if (_log.Length > _maxChars)
                Trim();
            else if (!_trimmed)
                _pending.Append(line).Append("\r\n");
            return wasEmpty;
        }
    }

    public (bool Replace, string Text) TakePending()
    {
        lock (_sync)
        {
            var result = _trimmed ? (true, _log.ToString()) : (false, _pending.ToString());
            _pending.Clear();
            _trimmed = false;
            return result;
        }
    }

    public void Clear()
    {
        lock (_sync)
        {
            _log.Clear();
            _pending.Clear();
            _trimmed = false;
        }
    }

    public override string ToString() { lock (_sync) return _log.ToString(); }

    private void Trim()
    {
        // Keeps the newest three quarters of the limit, e.g. 300,000 of 400,000 chars, then moves
        // forward to the next line start; Trim runs only when the log exceeds the limit, so start
        // is at least a quarter of it and start - 1 is in range.
        var start = _log.Length - _maxChars / 4 * 3;
        while (start < _log.Length && _log[start - 1] != '\n') start++;
        _log.Remove(0, start);
        _pending.Clear();
        _trimmed = true;
    }
}
