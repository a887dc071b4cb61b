/*
 * Implements the engine's store on Task Scheduler. It reads, writes and deletes the AutoStart and
 * DailyUpdates tasks in a folder named after the task root plus " User", and turns each registered
 * task back into a definition the engine can compare. Every write or delete also removes the task
 * of the same name from the released task root, and a read marks a task as not matching while that
 * released task still exists. Errors during a read become an Unavailable readback; writes and
 * deletes let them propagate. The TaskService is owned here and released by Dispose.
 */
using System.Globalization;
using System.Runtime.InteropServices;
using System.Security.AccessControl;
using Microsoft.Win32.TaskScheduler;
using QI.PrivilegedOperations;

namespace QuickInstaller.PrivilegedOperationHost;

/// <summary>
/// The engine's store in the host: the user's owned tasks in Task Scheduler, with an
/// administrator's rights. Writing or removing one also removes Setup's released task of its name.
/// </summary>
internal sealed class TaskSchedulerOwnedTaskStore(OwnedTaskConfigurationContext context) : IOwnedTaskConfigurationStore, IDisposable
{
    /// <summary>
    /// Kept as ints because the trigger snapshots store the type as an int.
    /// </summary>
    private const int LogonTriggerType = (int)TaskTriggerType.Logon;
    private const int DailyTriggerType = (int)TaskTriggerType.Daily;
    private readonly TaskService _service = new();
    private readonly AutomaticUpdateProductIdentity _identity = new(context.ProductName);
    /// <summary>
    /// A task root of Foo gives the folder \Foo User.
    /// </summary>
    private readonly string _folderPath = "\\" + context.TaskRootName + " User";

    /// <summary>
    /// Each kind is read on its own, so one unreadable task does not hide the other.
    /// </summary>
    public OwnedTaskConfigurationReadback Read() => new(Read(OwnedTaskKind.AutoStart), Read(OwnedTaskKind.DailyUpdates));

    public void Write(OwnedTaskDefinition definition)
    {
        using var task = _service.NewTask();
        task.RegistrationInfo.Author = definition.Author;
        task.RegistrationInfo.Description = definition.Description;
        task.Principal.UserId = definition.UserId;
        // InteractiveToken runs the task in the user's logged-on session without a stored
        // password.
        task.Principal.LogonType = TaskLogonType.InteractiveToken;
        // Every run level other than Highest is written as LUA; Read maps LUA back to Limited.
        task.Principal.RunLevel = definition.RunLevel == OwnedTaskRunLevel.Highest ? TaskRunLevel.Highest : TaskRunLevel.LUA;
        task.Settings.Enabled = definition.Enabled;
        task.Settings.RunOnlyIfIdle = definition.RunOnlyIfIdle;
        // Zero removes the execution time limit.
        task.Settings.ExecutionTimeLimit = TimeSpan.Zero;
        // A missing interval and start default to every day at minute 720, counted from today's
        // midnight, which is 12:00; a StartMinuteOfDay of 90 gives 01:30.
        task.Triggers.Add<Trigger>(definition.TriggerKind == OwnedTaskTriggerKind.Daily
            ? new DailyTrigger(definition.DaysInterval ?? 1) { StartBoundary = DateTime.Today.AddMinutes(definition.StartMinuteOfDay ?? 720) }
            : new LogonTrigger { UserId = definition.UserId });
        task.Actions.Add(new ExecAction(definition.ExecutablePath, definition.Arguments, definition.WorkingDirectory));
        // The user's folder is created on the first write if it does not exist yet.
        using var folder = _service.GetFolder(_folderPath) ?? _service.RootFolder.CreateFolder(_folderPath, (string?)null, false);
        // CreateOrUpdate replaces an existing task of the same name, and the returned registration
        // is disposed at once.
        folder.RegisterTaskDefinition(TaskName(definition.Kind), task, TaskCreation.CreateOrUpdate, definition.UserId, null, TaskLogonType.InteractiveToken).Dispose();
        // Removed only after the user's task is registered, so a failed registration leaves
        // Setup's released task in place.
        DeleteReleased(definition.Kind);
    }

    public void Delete(OwnedTaskKind kind)
    {
        // A missing folder means there is nothing to delete; passing false asks DeleteTask not to
        // throw when the task is absent.
        using (var folder = _service.GetFolder(_folderPath))
            folder?.DeleteTask(TaskName(kind), false);
        // The released task is removed even when the user had no task.
        DeleteReleased(kind);
    }

    public void Dispose() => _service.Dispose();

    private OwnedTaskReadback Read(OwnedTaskKind kind)
    {
        try
        {
            // A null task reads as Absent.
            using var task = _service.GetTask(_folderPath + "\\" + TaskName(kind));
            if (task is null)
                return OwnedTaskReadback.Absent(kind);
            var definition = task.Definition;
            // Only the first exec action is read; a task without one reads an empty path, working
            // directory and arguments.
            var action = definition.Actions.OfType<ExecAction>().FirstOrDefault();
            // All triggers are snapshotted so the next step can require exactly one usable
            // trigger.
            var triggers = definition.Triggers.Select(ToSnapshot).ToArray();
            // A single enabled trigger is the task's (a logon trigger only for this user).
            var trigger = triggers is [{ Enabled: true } single]
                && (single.TriggerType == DailyTriggerType
                    || (single.TriggerType == LogonTriggerType && string.Equals(TaskSchedulerAccount.ToSid(single.UserId), context.UserSid, StringComparison.OrdinalIgnoreCase)))
                ? single
                : null;
            // Only a daily trigger has a start, parsed back from the sortable string the snapshot
            // stored; a start of 01:30 becomes minute 90 below.
            var start = trigger?.TriggerType == DailyTriggerType
                ? DateTime.ParseExact(trigger.StartBoundary, "s", CultureInfo.InvariantCulture)
                : (DateTime?)null;
            // The owner SID in the task's security descriptor decides whether the readback counts
            // as the user's own.
            var owner = new RawSecurityDescriptor(task.GetSecurityDescriptorSddlForm(SecurityInfos.Owner)).Owner?.Value;
            // Setup's released task beside the user's starts the client a second time.
            using var released = _service.GetTask("\\" + _identity.ReleasedTaskRootName + "\\" + TaskName(kind));
            // The interval and start minute are filled only for a daily trigger; logon tasks and
            // tasks without a usable trigger read null for both.
            var readback = OwnedTaskReadback.Owned(
                new OwnedTaskDefinition(
                    kind,
                    _folderPath,
                    task.Name,
                    definition.RegistrationInfo.Description ?? string.Empty,
                    definition.RegistrationInfo.Author ?? string.Empty,
                    action?.Path ?? string.Empty,
                    action?.WorkingDirectory ?? string.Empty,
                    action?.Arguments ?? string.Empty,
                    task.Enabled,
                    definition.Principal.RunLevel == TaskRunLevel.Highest ? OwnedTaskRunLevel.Highest : OwnedTaskRunLevel.Limited,
                    TaskSchedulerAccount.ToSid(definition.Principal.UserId) ?? string.Empty,
                    trigger?.TriggerType switch
                    {
                        LogonTriggerType => OwnedTaskTriggerKind.Logon,
                        DailyTriggerType => OwnedTaskTriggerKind.Daily,
                        _ => OwnedTaskTriggerKind.None,
                    },
                    start is null ? null : (short)trigger!.DaysInterval,
                    start is { } time ? time.Hour * 60 + time.Minute : null,
                    definition.Settings.RunOnlyIfIdle),
                string.Equals(owner, context.UserSid, StringComparison.OrdinalIgnoreCase));
            // A released task that is still registered adds a Reason. The engine treats that as
            // unsatisfied and rewrites the task, and that write deletes the released one.
            return released is null ? readback : readback with { Reason = "Setup's released task is still registered." };
        }
        catch (Exception exception) when (exception is COMException or UnauthorizedAccessException or IOException)
        {
            // Read errors become Unavailable with the message, which the engine counts as
            // unsatisfied even for Unchanged choices.
            return OwnedTaskReadback.Unavailable(kind, exception.Message);
        }
    }

    /// <summary>
    /// Non-logon triggers snapshot an empty user and non-daily triggers an interval of 0; the start
    /// is always stored in the invariant sortable format.
    /// </summary>
    private static PrivilegedScheduledIntegrationTriggerSnapshot ToSnapshot(Trigger trigger) => new(
        (int)trigger.TriggerType,
        trigger.Enabled,
        (trigger as LogonTrigger)?.UserId ?? string.Empty,
        (trigger as DailyTrigger)?.DaysInterval ?? 0,
        trigger.StartBoundary.ToString("s", CultureInfo.InvariantCulture));

    /// <summary>
    /// Deletes the task of the same name under the released root, if that folder exists.
    /// </summary>
    private void DeleteReleased(OwnedTaskKind kind)
    {
        using var released = _service.GetFolder("\\" + _identity.ReleasedTaskRootName);
        released?.DeleteTask(TaskName(kind), false);
    }

    /// <summary>
    /// Every kind other than AutoStart maps to the check task name.
    /// </summary>
    private string TaskName(OwnedTaskKind kind) =>
        kind == OwnedTaskKind.AutoStart ? _identity.AutoStartTaskName : _identity.CheckTaskName;
}
