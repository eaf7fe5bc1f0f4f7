/*
 * Mutable description of one graphics adapter; MachineInfo.Clone copies each field into a new
 * instance.
 */
namespace At.Dorsazo.WinSight.Models;

public class GpuInfo
{
    public string Name { get; set; } = null!;

    public string VramMB { get; set; } = null!;

    public string Driver { get; set; } = null!;

    public DateTime? DriverDate { get; set; }
}
