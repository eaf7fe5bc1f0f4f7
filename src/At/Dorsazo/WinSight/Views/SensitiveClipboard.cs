/*
 * Puts text on the Windows clipboard together with exclusion marker formats, then clears it after
 * Lifetime if the clipboard still holds that same text. A generation counter makes sure only the
 * timer of the latest copy clears anything, and ClearPending can also be called directly. State is
 * static and shared by all callers.
 */
using System.IO;
using System.Windows;

using At.Dorsazo.WinSight.Services;

namespace At.Dorsazo.WinSight.Views;

/// <summary>
/// Copies sensitive values without publishing them as ordinary text.
/// Normal applications can still paste the value; monitors and history/cloud
/// clipboard services that honor the standard Windows exclusion markers skip it.
/// </summary>
internal static class SensitiveClipboard
{
    public const string ExcludeFromMonitorsFormat = "ExcludeClipboardContentFromMonitorProcessing";
    public const string IncludeInHistoryFormat = "CanIncludeInClipboardHistory";
    public const string UploadToCloudFormat = "CanUploadToCloudClipboard";
    public static readonly TimeSpan Lifetime = TimeSpan.FromSeconds(60);
    private static string? _pending;
    private static int _generation;

    public static DataObject CreateDataObject(string value)
    {
        var data = new DataObject();
        data.SetData(DataFormats.UnicodeText, value);
        // Each marker gets its own new stream from Flag.
        data.SetData(ExcludeFromMonitorsFormat, Flag());
        data.SetData(IncludeInHistoryFormat, Flag());
        data.SetData(UploadToCloudFormat, Flag());
        return data;
    }

    public static async Task CopyAsync(string value)
    {
        // Passing true keeps the data on the clipboard after the application exits.
        Clipboard.SetDataObject(CreateDataObject(value), true);
        _pending = value;
        // A newer copy increments the counter, so this call's delay then ends without clearing.
        var generation = ++_generation;
        await Task.Delay(Lifetime);
        if (generation == _generation)
        {
            ClearPending();
        }
    }

    public static void ClearPending()
    {
        if (_pending is null)
        {
            return;
        }
        try
        {
            // The clipboard is cleared only when it still holds exactly the copied text, so
            // anything copied since is left alone.
            if (Clipboard.ContainsText() && string.Equals(Clipboard.GetText(), _pending, StringComparison.Ordinal))
            {
                Clipboard.Clear();
            }
            // Not reached when clipboard access throws, so _pending stays set and a later call can
            // retry.
            _pending = null;
        }
        catch (Exception exception)
        {
            DiagnosticsLog.Warning("Sensitive clipboard value could not be cleared: " + exception.Message);
        }
    }

    private static MemoryStream Flag() => new(BitConverter.GetBytes(0));
}
