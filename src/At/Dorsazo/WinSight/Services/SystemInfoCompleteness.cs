using System.Collections.Generic;

namespace At.Dorsazo.WinSight.Services;

/// <summary>
/// Tracks which stages failed; the information is complete only while no
/// stage is recorded as failed.
/// </summary>
public sealed class SystemInfoCompleteness
{
    /// <summary>
    /// A set, so recording the same failed stage twice still counts once.
    /// </summary>
    private readonly HashSet<SystemInfoProgress> _failed = new();

    public bool IsComplete => _failed.Count == 0;

    public SystemInfoProgress Status => IsComplete
        ? SystemInfoProgress.UpToDate
        : SystemInfoProgress.Incomplete;

    /// <summary>
    /// After clearing, Status reads UpToDate until a failure is recorded again.
    /// </summary>
    public void Reset() => _failed.Clear();

    public void Record(SystemInfoProgress stage, bool succeeded)
    {
        // The latest outcome for a stage wins: a later success clears an earlier failure.
        if (succeeded)
        {
            _failed.Remove(stage);
        }
        else
        {
            _failed.Add(stage);
        }
    }

    public void Record(IEnumerable<SystemInfoProgress> stages, bool succeeded)
    {
        foreach (var stage in stages)
        {
            Record(stage, succeeded);
        }
    }
}
