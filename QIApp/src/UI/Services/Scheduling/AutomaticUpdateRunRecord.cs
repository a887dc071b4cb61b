using QI.App.UI.ViewModels;

namespace QI.App.UI.Services;

/// <summary>What became of one app in an automatic update run.</summary>
public enum AutomaticUpdateOutcome
{
    /// <summary>An update was found; the run only checked.</summary>
    Found,
    Updated,
    Failed,
    /// <summary>Updated; Windows must restart to finish the install.</summary>
    UpdatedRestartPending,
}

/// <summary>One app an automatic update run found with an update, from the installed or the portable list.</summary>
public sealed record AutomaticUpdateRunItem(AutomaticUpdateCandidate App, bool IsPortable, AutomaticUpdateOutcome Outcome);

/// <summary>The record of one automatic update run, as it is stored and presented.</summary>
public sealed record AutomaticUpdateRunRecord(
    Guid RequestId,
    string Scope,
    DateTimeOffset StartedAt,
    DateTimeOffset FinishedAt,
    ScheduledRunExit Exit,
    IReadOnlyList<AutomaticUpdateRunItem> Items);
