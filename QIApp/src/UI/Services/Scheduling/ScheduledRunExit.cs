namespace QI.App.UI.Services;

/// <summary>The exit code of a scheduled run, and of a scheduled start that ends with it.</summary>
public enum ScheduledRunExit
{
    /// <summary>The run finished and nothing needs the user.</summary>
    Completed = 0,
    /// <summary>The run finished, but an update failed and the user should look.</summary>
    NeedsAttention = 1,
    /// <summary>The run could not be carried out.</summary>
    Failed = 2,
    /// <summary>The run was stopped, or asked for after the client began to close.</summary>
    Cancelled = 3,
    /// <summary>Another run was in progress, so this one did not start.</summary>
    Blocked = 4,
    /// <summary>The run would apply updates without the administrator access it needs.</summary>
    NotAdmitted = 5,
    /// <summary>The licence is not accepted yet and a scheduled start cannot ask for it.</summary>
    EulaUnavailable = 6,
    /// <summary>The same request is already running; whoever asked for it again may exit.</summary>
    RequestedExitReady = 7,
}
