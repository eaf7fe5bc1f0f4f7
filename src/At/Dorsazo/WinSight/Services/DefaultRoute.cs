namespace At.Dorsazo.WinSight.Services;

/// <summary>One default route: its interface index and metric.</summary>
public sealed record DefaultRoute(int InterfaceIndex, int Metric);
