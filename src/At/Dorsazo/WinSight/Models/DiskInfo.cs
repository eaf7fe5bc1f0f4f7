/*
 * Holds one disk's total and free gigabytes; used space is clamped at zero.
 */
namespace At.Dorsazo.WinSight.Models;

public class DiskInfo
{
    public string Id     { get; set; } = null!;

    public double TotalGB { get; set; }

    public double FreeGB { get; set; }

    public double UsedGB => Math.Max(0, TotalGB - FreeGB);
}
