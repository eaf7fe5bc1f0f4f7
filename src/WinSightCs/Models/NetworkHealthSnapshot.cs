/*
 * Immutable record describing one network adapter's state, addresses and link speed as text.
 */
namespace At.Dorsazo.WinSight.Models;

public sealed record NetworkHealthSnapshot(
    string Adapter,
    string Status,
    string IpAddress,
    string Gateway,
    string DnsServers,
    string LinkSpeed);
