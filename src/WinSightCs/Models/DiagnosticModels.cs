/*
 * Immutable records holding one diagnostic log event and one device driver problem with its error
 * code.
 */
namespace WinSightCs.Models;

public sealed record DiagnosticEventItem(
    DateTime Time,
    string Level,
    string Log,
    string Source,
    int EventId,
    string Message);

public sealed record DriverIssueItem(
    string Name,
    string DeviceClass,
    int ErrorCode,
    string ErrorText,
    string Status,
    string DeviceId);
