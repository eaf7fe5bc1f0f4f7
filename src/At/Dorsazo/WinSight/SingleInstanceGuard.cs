using At.Dorsazo.WinSight.Services;

namespace At.Dorsazo.WinSight;

/// <summary>
/// Ensures only one WinSight process runs per session.
/// </summary>
public sealed class SingleInstanceGuard : IDisposable
{
    /// <summary>
    /// The Local\ prefix scopes the mutex name to the current logon session.
    /// </summary>
    public const string DefaultName = @"Local\At.Dorsazo.WinSight.SingleInstance";

    private readonly string _name;
    private System.Threading.Mutex? _mutex;

    public SingleInstanceGuard(string name = DefaultName)
    {
        _name = name;
    }

    /// <summary>Whether this instance owns the single-instance mutex.</summary>
    public bool IsHeld => _mutex != null;

    /// <summary>Try to acquire the single-instance mutex.</summary>
    /// <returns>true if this process is the first instance (mutex now owned); false if another instance already holds it.</returns>
    public bool TryAcquire()
    {
        // Repeat calls return true without opening a second handle.
        if (_mutex != null) return true;
        try
        {
            // Not owned at creation: the open handle alone marks a running instance, so no
            // ReleaseMutex is needed. created is false when another handle to this name already
            // exists.
            var mutex = new System.Threading.Mutex(initiallyOwned: false, _name, out bool created);
            if (!created)
            {
                // Closing the handle keeps this process from holding the name open.
                mutex.Dispose();
                return false;
            }
            _mutex = mutex;
            return true;
        }
        catch (UnauthorizedAccessException)
        {
            // Another process already created the mutex and we do not have permission to open it.
            return false;
        }
        catch (Exception ex)
        {
            DiagnosticsLog.Warning("Single-instance check failed: " + ex.Message);
            // Rare failure (e.g. named-mutex resource exhaustion) — better to run than refuse to launch.
            return true;
        }
    }

    /// <summary>Release the mutex if this process owns it.</summary>
    public void Release()
    {
        // Once every handle is closed the name is free for a new instance. Further calls do
        // nothing.
        _mutex?.Dispose();
        _mutex = null;
    }

    public void Dispose() => Release();
}
