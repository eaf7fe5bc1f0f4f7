using At.Dorsazo.WinSight.Repair;

namespace At.Dorsazo.WinSight.ViewModels;

/// <summary>
/// The prompts the repair view model needs from the user interface.
/// </summary>
public interface IRepairInteraction
{
    void RequestElevation(RepairAction action);

    bool ConfirmRiskyAction(RepairAction action);

    bool ConfirmCancel();
}
