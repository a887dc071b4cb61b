/*
 * Lets the owned-task engine read, write and delete two scheduled tasks. The AutoStart task is
 * handled directly through its ApplicationTask wrappers, and the daily-update task is handed to
 * the automatic-update registration. Read maps each task through ToReadback, and Dispose releases
 * all three collaborators.
 */
using System.Runtime.InteropServices;
using Microsoft.Win32.TaskScheduler;
using QI.PrivilegedOperations;

namespace QI.App.UI.Services;

/// <summary>
/// The engine's store on the client: the AutoStart task and the daily-update registration, both owned.
/// Writing or removing the AutoStart task also removes Setup's released one.
/// </summary>
public sealed class SettingsOwnedTaskConfigurationStore(
    OwnedTaskConfigurationContext context,
    ApplicationTask autoStartTask,
    ApplicationTask releasedAutoStartTask,
    IAutomaticUpdateTaskRegistration dailyRegistration,
    ScheduledEdition edition,
    string runPath) : IOwnedTaskConfigurationStore, IDisposable
{
    public OwnedTaskConfigurationReadback Read()
    {
        OwnedTaskReadback autoStart;
        try
        {
            autoStart = ToReadback(OwnedTaskKind.AutoStart, autoStartTask.Load());
            // Setup's released task beside the user's starts the client a second time at logon.
            if (autoStart.State == OwnedTaskReadbackState.Owned && releasedAutoStartTask.Load() is not null)
                autoStart = autoStart with { Reason = "Setup's released AutoStart task is still registered." };
        }
        catch (Exception exception) when (exception is COMException or UnauthorizedAccessException or IOException)
        {
            // Only COM, access and I/O errors become an Unavailable readback; any other exception
            // leaves Read.
            autoStart = OwnedTaskReadback.Unavailable(OwnedTaskKind.AutoStart, exception.Message);
        }
        var daily = dailyRegistration.Evaluate(runPath);
        // A daily registration with no definition that needs repair reads as unavailable. One with
        // no definition and no repair need reads as absent, with a null reason.
        return new OwnedTaskConfigurationReadback(
            autoStart,
            daily is { TaskDefinition: null, RequiresRepair: true }
                ? OwnedTaskReadback.Unavailable(OwnedTaskKind.DailyUpdates, "The scheduled-update task could not be read.")
                : ToReadback(OwnedTaskKind.DailyUpdates, daily.TaskDefinition)
                    with { Reason = daily.RequiresRepair ? "The scheduled-update task needs repair." : null });
    }

    public void Write(OwnedTaskDefinition definition)
    {
        ArgumentNullException.ThrowIfNull(definition);
        if (definition.Kind == OwnedTaskKind.AutoStart)
        {
            // Only Enabled is taken from the definition here; the rest of the saved AutoStart task
            // comes from autoStartTask.AppTask.
            autoStartTask.Save(autoStartTask.AppTask with { Enabled = definition.Enabled });
            releasedAutoStartTask.Delete();
            return;
        }
        // Arguments that do not parse leave both scopes false, so the daily task is then
        // reconciled with neither scope.
        AutomaticUpdateTaskRegistration.TryReadAutomaticUpdateScopes(definition.Arguments, out var installed, out var portable);
        // Missing fields default to a one-day interval and minute 720, so a null start becomes
        // today at 12:00; a StartMinuteOfDay of 90 gives today at 01:30.
        dailyRegistration.Reconcile(new AutomaticUpdateTaskOptions(
            edition,
            runPath,
            definition.Enabled,
            installed,
            portable,
            definition.DaysInterval ?? 1,
            DateTime.Today.AddMinutes(definition.StartMinuteOfDay ?? 720),
            definition.RunOnlyIfIdle,
            false));
    }

    public void Delete(OwnedTaskKind kind)
    {
        if (kind == OwnedTaskKind.AutoStart)
        {
            autoStartTask.Delete();
            releasedAutoStartTask.Delete();
        }
        else
            dailyRegistration.Remove(runPath);
    }

    public void Dispose()
    {
        dailyRegistration.Dispose();
        autoStartTask.Dispose();
        releasedAutoStartTask.Dispose();
    }

    private OwnedTaskReadback ToReadback(OwnedTaskKind kind, AppTaskDefinition? task)
    {
        if (task is null)
            return OwnedTaskReadback.Absent(kind);
        // A start time counts only while the trigger is enabled; a disabled trigger gives no daily
        // start, and so no interval or start minute.
        var dailyStart = task.StartBoundary is { } start && task.TriggerEnabled ? start : (DateTime?)null;
        // A logon trigger wins over a daily one, and a start at 14:05 becomes minute 14*60+5 =
        // 845. The last argument marks the task as owned only when its owner SID equals the
        // context's user SID, ignoring case.
        return OwnedTaskReadback.Owned(
            new OwnedTaskDefinition(
                kind,
                string.Empty,
                task.TaskName,
                task.Description ?? string.Empty,
                task.Author ?? string.Empty,
                task.Path ?? string.Empty,
                task.WorkingDirectory ?? string.Empty,
                task.Arguments ?? string.Empty,
                task.Enabled,
                task.RunLevel == TaskRunLevel.Highest ? OwnedTaskRunLevel.Highest : OwnedTaskRunLevel.Limited,
                task.PrincipalUserId ?? task.UserId ?? string.Empty,
                task.RunAtLogon && task.TriggerEnabled ? OwnedTaskTriggerKind.Logon
                    : dailyStart is not null ? OwnedTaskTriggerKind.Daily
                    : OwnedTaskTriggerKind.None,
                dailyStart is null ? null : task.DaysInterval,
                dailyStart is { } time ? time.Hour * 60 + time.Minute : null,
                task.RunOnlyIfIdle),
            string.Equals(task.OwnerSid, context.UserSid, StringComparison.OrdinalIgnoreCase));
    }
}
