/*
 * Two enumerations: the repair categories, and runtime bands ranging from under two minutes to
 * thirty minutes or longer.
 */
namespace At.Dorsazo.WinSight.Repair;

/// <summary>
/// In catalog order.
/// </summary>
public enum RepairCategoryId
{
    Diagnostics,
    Repairs,
    Advanced
}

public enum RepairRuntime
{
    UnderTwoMinutes,
    SeveralMinutes,
    TenMinutesOrLonger,
    TwentyMinutesOrLonger,
    ThirtyMinutesOrLonger
}
