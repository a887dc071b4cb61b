using QI.PrivilegedOperations;

namespace QI.App.UI.Services;

public static class OwnedTaskReconciliation
{
    /// <summary>
    /// Tries the user's rights first; when an administrator is needed and allowed, the elevated
    /// result is returned. Otherwise Completed when healthy, else Failed.
    /// </summary>
    public static PrivilegedExecutionResult Apply(
        bool allowElevation,
        Func<OwnedTaskConfigurationResult> configureLimited,
        Func<PrivilegedExecutionResult> configureElevated)
    {
        ArgumentNullException.ThrowIfNull(configureLimited);
        ArgumentNullException.ThrowIfNull(configureElevated);
        var limited = configureLimited();
        return limited.Outcome switch
        {
            OwnedTaskConfigurationOutcome.Healthy =>
                new PrivilegedExecutionResult(PrivilegedExecutionOutcome.Completed, 0, OwnedTaskConfigurationResult: limited),
            OwnedTaskConfigurationOutcome.RequiresAdministrator when allowElevation => configureElevated(),
            _ => new PrivilegedExecutionResult(
                PrivilegedExecutionOutcome.Failed,
                Error: $"The owned tasks could not be configured with the user's rights: {limited.Outcome}.",
                OwnedTaskConfigurationResult: limited),
        };
    }
}
