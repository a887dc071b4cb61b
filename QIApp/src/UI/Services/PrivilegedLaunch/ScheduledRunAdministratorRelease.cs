using QI.PrivilegedOperations;

namespace QI.App.UI.Services;

/// <summary>Gives the host back after a scheduled run, unless the user keeps administrator access until QuickInstaller closes.</summary>
public static class ScheduledRunAdministratorRelease
{
    /// <summary>Waits until no user-started operation runs, since one may still need the host, then releases it.</summary>
    public static async Task ReleaseAfterRunAsync(
        bool keepAdministratorAccessUntilQuickInstallerCloses,
        IForegroundActivityGate activity,
        IPrivilegedOperationClient host)
    {
        if (keepAdministratorAccessUntilQuickInstallerCloses)
            return;
        await activity.WaitUntilIdleAsync(CancellationToken.None).ConfigureAwait(false);
        var result = (await host.SendAsync(
                PrivilegedOperationRequest.Create(PrivilegedOperationKind.Release, (object?)null, PrivilegedHostLifetime.BestEffort),
                CancellationToken.None)
            .ConfigureAwait(false)).Result;
        if (result.Outcome != PrivilegedExecutionOutcome.Completed)
            throw new InvalidOperationException(result.Error ?? "The privileged host was not released.");
    }
}
