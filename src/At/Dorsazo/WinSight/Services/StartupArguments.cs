/*
 * Builds and reads the command-line arguments that reopen the repair page, optionally with an
 * action title.
 */
using System;
using System.Collections.Generic;

namespace At.Dorsazo.WinSight.Services;

public static class StartupArguments
{
    public const string ResumePage = "--resume-page";
    public const string ResumeAction = "--resume-action";
    public const string RepairPage = "repair";

    public static string? ParseRepairResume(IReadOnlyList<string> arguments)
    {
        string? action = null;
        // The loop stops one short of the end so every option has a value, and ++index consumes
        // that value. A non-blank --resume-action wins, --resume-page repair alone yields an empty
        // string, and neither yields null.
        for (var index = 0; index < arguments.Count - 1; index++)
        {
            if (arguments[index].Equals(ResumeAction, StringComparison.OrdinalIgnoreCase)) action = arguments[++index];
            else if (arguments[index].Equals(ResumePage, StringComparison.OrdinalIgnoreCase) &&
                     arguments[++index].Equals(RepairPage, StringComparison.OrdinalIgnoreCase) &&
                     string.IsNullOrWhiteSpace(action)) action = string.Empty;
        }
        return action;
    }

    public static IReadOnlyList<string> ForRepairResume(string actionTitle) =>
        [ResumePage, RepairPage, ResumeAction, actionTitle];
}
