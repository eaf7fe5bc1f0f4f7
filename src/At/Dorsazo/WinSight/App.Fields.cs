/*
 * Holds the application state shared by the parts of the partial App class: settings storage and
 * model, the system provider, refresh cancellation and timing, the tray, power notifications, the
 * process monitor, render state and the logger.
 */
using System.Windows;
using At.Dorsazo.WinSight.Exports;
using At.Dorsazo.WinSight.Localization;
using At.Dorsazo.WinSight.Models;
using At.Dorsazo.WinSight.Monitoring;
using At.Dorsazo.WinSight.Processes;
using At.Dorsazo.WinSight.ProcessMonitoring;
using At.Dorsazo.WinSight.Serialization;
using At.Dorsazo.WinSight.Settings;
using At.Dorsazo.WinSight.Tray;
using At.Dorsazo.WinSight.Updates;
using At.Dorsazo.WinSight.Views;
using MessageBox = System.Windows.MessageBox;
using MouseButtons = System.Windows.Forms.MouseButtons;

namespace At.Dorsazo.WinSight;

public partial class App : System.Windows.Application
{
    /// <summary>
    /// Each reference field here starts as null, so any reader must cope with it being unset.
    /// </summary>
    internal SettingsStore? SettingsStore;
    internal SettingsModel? Settings;
    internal SystemProvider? Provider;
    internal CancellationTokenSource? RefreshCancellation;
    internal CancellationTokenSource? RefreshCoalescingCancellation;
    /// <summary>
    /// As a struct, this starts at default(DateTimeOffset), the minimum value, until a start time
    /// is assigned.
    /// </summary>
    internal DateTimeOffset LastRefreshStartedAt;
    internal TrayController? Tray;
    internal PowerNotificationWindow? PowerNotifications;
    internal ProcessMonitor? ProcessMonitor;
    internal DashboardRenderState? RenderState;
    internal QuietJsonLogger? Logger;
}
