/*
 * Immutable key and value pair shown as one line in report exports.
 */
namespace At.Dorsazo.WinSight.Export;

public sealed record ReportRow(string Key, string Value);
