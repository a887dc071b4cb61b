using System.Runtime.InteropServices;
using System.Security.Principal;
using QI.PrivilegedOperations;

namespace QI.App.UI.Services;

/// <summary>
/// The user's daily-update task, with the one Setup released before it (none when portable) and
/// the user's registration record. Owns both tasks.
/// </summary>
public sealed class AutomaticUpdateTaskRegistration(
    ApplicationTask task,
    ApplicationTask? releasedTask,
    JsonScheduledIntegrationStore integrations) : IAutomaticUpdateTaskRegistration
{
    /// <summary>
    /// Reads the scope from the daily-update task's arguments, of the form
    /// <c>/SCHEDULED --scheduled-request-id=&lt;guid&gt; --scheduled-scope=&lt;check|installed|portable|installed,portable&gt;</c>
    /// in that order (<c>check</c> updates neither); false, with both off, for any other form.
    /// </summary>
    public static bool TryReadAutomaticUpdateScopes(string? arguments, out bool updateInstalledApps, out bool updatePortableApps) =>
        AutomaticUpdateTaskArguments.TryRead(arguments, out _, out updateInstalledApps, out updatePortableApps);

    /// <summary>
    /// The user's task, else the released one. Repair is needed for a released task, a task not
    /// starting this coordinator daily with scheduled arguments, and an unreadable scheduler.
    /// </summary>
    public AutomaticUpdateTaskStatus Evaluate(string coordinatorPath)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(coordinatorPath);
        try
        {
            var current = task.Load();
            var released = releasedTask?.Load();
            if (current is null)
                return new AutomaticUpdateTaskStatus(released, released is not null);
            var canonical = PathsEqual(current.Path, coordinatorPath)
                && TryReadAutomaticUpdateScopes(current.Arguments, out _, out _)
                && current.StartBoundary is not null;
            return new AutomaticUpdateTaskStatus(current, !canonical || released is not null);
        }
        catch (Exception exception) when (exception is COMException or UnauthorizedAccessException or IOException)
        {
            return new AutomaticUpdateTaskStatus(null, true);
        }
    }

    /// <summary>
    /// Writes the user's task from the options, keeping the request id of the task found or of
    /// this coordinator's record, records it, removes the released task, and reads back.
    /// </summary>
    public AutomaticUpdateTaskStatus Reconcile(AutomaticUpdateTaskOptions options)
    {
        ArgumentNullException.ThrowIfNull(options);
        var current = task.Load();
        var released = releasedTask?.Load();
        var found = current ?? released;
        var record = integrations.Load();
        var requestId = AutomaticUpdateTaskArguments.TryRead(found?.Arguments, out var foundId, out _, out _)
            ? foundId
            : record is not null && PathsEqual(record.CoordinatorPath, options.CoordinatorPath)
                ? record.RequestId
                : Guid.NewGuid();
        using var identity = WindowsIdentity.GetCurrent();
        var userSid = identity.User?.Value ?? throw new InvalidOperationException("The current user SID is unavailable.");
        task.Save(task.AppTask with
        {
            Description = options.Edition == ScheduledEdition.Portable
                ? "Runs the scheduled app update check of a portable QuickInstaller."
                : task.AppTask.Description,
            Path = options.CoordinatorPath,
            Arguments = AutomaticUpdateTaskArguments.Create(requestId, options.UpdateInstalledApps, options.UpdatePortableApps),
            Enabled = options.PreserveReleasedTaskState && found is not null ? found.Enabled : options.Enabled,
            PrincipalUserId = userSid,
            UserId = userSid,
            RunAtLogon = false,
            DaysInterval = options.IntervalDays,
            StartBoundary = options.StartBoundary,
            RunOnlyIfIdle = options.OnlyWhenIdle,
        });
        integrations.Save(new ScheduledIntegrationRecord(options.CoordinatorPath, requestId));
        if (released is not null)
            releasedTask!.Delete();
        return Evaluate(options.CoordinatorPath);
    }

    public void Remove(string coordinatorPath)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(coordinatorPath);
        task.Delete();
        releasedTask?.Delete();
        if (integrations.Load() is { } record && PathsEqual(record.CoordinatorPath, coordinatorPath))
            integrations.Delete();
    }

    public void Dispose()
    {
        releasedTask?.Dispose();
        task.Dispose();
    }

    private static bool PathsEqual(string? left, string? right) =>
        left is not null && right is not null
        && string.Equals(Path.GetFullPath(left.Trim('"')), Path.GetFullPath(right), StringComparison.OrdinalIgnoreCase);
}
