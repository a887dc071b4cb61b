/*
 * Runs one scheduled update pass and returns how it ended. Installed apps are handled before
 * portable apps. Each list finds its candidates, then each candidate is either noted as found
 * (check-only) or installed through the privileged host, and the ones updated go back to that
 * list's record callback in one batch. Outcomes build up in a shared items list that the local
 * functions append to. Whatever the result, a run record is saved, and unless the run was
 * cancelled, it is presented.
 */
using Microsoft.Extensions.Logging;
using QI.App.Models;
using QI.App.UI.ViewModels;
using QI.PrivilegedOperations;

namespace QI.App.UI.Services;

/// <summary>
/// One automatic update run: asks the installed and portable app lists of the selection for the
/// apps with updates and, unless the run only checks, has the list install each update as its own
/// update does, elevated through the host, and record them. The run is recorded and presented, also
/// when an update fails or it is cancelled.
/// </summary>
public sealed class AutomaticUpdateRun(
    IInstalledAppsViewModel installedApps,
    IPortableAppsViewModel portableApps,
    IPrivilegedHostHandoffClient privilegedHost,
    IAutomaticUpdateRunRecordStore records,
    IAutomaticUpdateRunPresenter presenter,
    TimeProvider timeProvider,
    ILogger<AutomaticUpdateRun> logger) : IScheduledUpdateRuntime
{
    public async Task<ScheduledRunExit> RunAsync(Guid requestId, ScheduledUpdateSelection selection, CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(selection);
        var startedAt = timeProvider.GetUtcNow();
        // Scopes are read once; a check-only run ignores them, because either condition below lets
        // each list in.
        var scopes = selection.GetAutomaticUpdateScopes();
        var items = new List<AutomaticUpdateRunItem>();
        ScheduledRunExit exit;
        try
        {
            // A check-only run looks at both lists.
            if (selection.IsCheckOnly || scopes.HasFlag(ScheduledUpdateScopes.InstalledApps))
            {
                var found = await installedApps.FindUpdatesAsync(cancellationToken);
                await UpdateAsync(found, false, installedApps.InstallUpdateAsync, installedApps.RecordUpdatesAsync);
            }
            if (selection.IsCheckOnly || scopes.HasFlag(ScheduledUpdateScopes.PortableApps))
            {
                var found = await portableApps.FindUpdatesAsync(cancellationToken);
                await UpdateAsync(found, true, portableApps.InstallUpdateAsync, portableApps.RecordUpdatesAsync);
            }
            // A single failed item makes the whole run NeedsAttention; an empty run, or one whose
            // items were all found or updated, is Completed.
            exit = items.Any(item => item.Outcome == AutomaticUpdateOutcome.Failed)
                ? ScheduledRunExit.NeedsAttention
                : ScheduledRunExit.Completed;
        }
        catch (OperationCanceledException) when (cancellationToken.IsCancellationRequested)
        {
            // Reached only when this run's token was cancelled; an OperationCanceledException from
            // elsewhere goes to the general handler and becomes Failed.
            exit = ScheduledRunExit.Cancelled;
        }
        catch (Exception exception)
        {
            // Reached when finding or recording throws, not for one failed install, which
            // InstallAsync turns into a Failed item; items gathered before the throw still go into
            // the record.
            logger.LogError(exception, "Automatic update run {RequestId} could not look for updates.", requestId);
            exit = ScheduledRunExit.Failed;
        }

        // The end time is taken after all work, so the record covers the whole run, including the
        // lists' record calls.
        var record = new AutomaticUpdateRunRecord(requestId, selection.ToString(), startedAt, timeProvider.GetUtcNow(), exit, items);
        // Written even for a cancelled run, whose token no longer allows it.
        await records.SaveAsync(record, CancellationToken.None);
        // A cancelled run is saved but not shown to the user.
        if (exit != ScheduledRunExit.Cancelled)
            presenter.Present(record);
        return exit;

        // Updates run one at a time in the candidates' order. The record callback runs once per
        // list after the loop and is skipped when nothing was installed, which includes every
        // check-only run.
        async Task UpdateAsync(
            IReadOnlyList<AutomaticUpdateCandidate> candidates,
            bool isPortable,
            Func<AutomaticUpdateCandidate, IPrivilegedHostHandoffClient, CancellationToken, Task<PrivilegedExecutionResult>> installAsync,
            Func<IReadOnlyList<AutomaticUpdateCandidate>, Task> recordAsync)
        {
            var installed = new List<AutomaticUpdateCandidate>();
            foreach (var candidate in candidates)
            {
                var outcome = selection.IsCheckOnly
                    ? AutomaticUpdateOutcome.Found
                    : await InstallAsync(candidate, installAsync);
                items.Add(new(candidate, isPortable, outcome));
                if (outcome is AutomaticUpdateOutcome.Updated or AutomaticUpdateOutcome.UpdatedRestartPending)
                    installed.Add(candidate);
            }
            if (installed.Count > 0)
                await recordAsync(installed);
        }

        async Task<AutomaticUpdateOutcome> InstallAsync(
            AutomaticUpdateCandidate candidate,
            Func<AutomaticUpdateCandidate, IPrivilegedHostHandoffClient, CancellationToken, Task<PrivilegedExecutionResult>> installAsync)
        {
            // An exception thrown while cancellation is requested is not caught here, so it leaves
            // UpdateAsync and RunAsync maps it to Cancelled.
            try
            {
                var result = await installAsync(candidate, privilegedHost, cancellationToken);
                // Checked after the install returns, so a result that arrives after cancellation
                // surfaces as cancellation rather than being counted.
                cancellationToken.ThrowIfCancellationRequested();
                // An installed result becomes UpdatedRestartPending or Updated; any other result
                // falls through to the warning and a Failed outcome.
                if (SWInstallerModel.IsInstalled(result))
                {
                    logger.LogInformation("Automatic update of {AppId} to {Version} installed.", candidate.AppId, candidate.AvailableVersion);
                    return SWInstallerModel.IsRestartPending(result) ? AutomaticUpdateOutcome.UpdatedRestartPending : AutomaticUpdateOutcome.Updated;
                }
                logger.LogWarning(
                    "Automatic update of {AppId} to {Version} failed: {Outcome}, exit code {ExitCode}, {Error}.",
                    candidate.AppId, candidate.AvailableVersion, result.Outcome, result.ExitCode, result.Error);
            }
            catch (Exception exception) when (!cancellationToken.IsCancellationRequested)
            {
                logger.LogWarning(exception, "Automatic update of {AppId} to {Version} failed.", candidate.AppId, candidate.AvailableVersion);
            }
            return AutomaticUpdateOutcome.Failed;
        }
    }
}
