/*
 * Wraps one named task in a Task Scheduler folder through a TaskService that the instance creates
 * on first use and disposes. Load maps the registered task back to an AppTaskDefinition. Save
 * builds a new definition from one and registers it with create-or-update, and Delete removes the
 * task. A released instance refuses Save but can still load and delete. Load, Save and Delete
 * never read the AppTask property, which holds only the constructor's values.
 */
using System.Security.AccessControl;
using Microsoft.Win32.TaskScheduler;
using QI.PrivilegedOperations;
using Trigger = Microsoft.Win32.TaskScheduler.Trigger;

namespace QI.App.UI.Services;

/// <summary>
/// One client task in Task Scheduler, "\&lt;folder&gt;\&lt;name&gt;"; <see cref="AppTask"/> is what it is
/// written as. A released task (Setup's) is only read and deleted.
/// </summary>
public sealed class ApplicationTask : IDisposable
{
    private readonly bool _released;
    private readonly string _folderPath;
    private readonly string _taskName;
    private TaskService? _service;

    public ApplicationTask(
        bool released,
        string author,
        string taskName,
        string description,
        string arguments,
        bool runAtLogon,
        string executablePath,
        string workingDirectory,
        string folderName)
    {
        _released = released;
        // The folder name is rooted with a backslash, e.g. "Updates" becomes "\Updates" and the
        // task path "\Updates\Check".
        _folderPath = "\\" + folderName;
        _taskName = taskName;
        AppTask = new AppTaskDefinition
        {
            TaskName = taskName,
            Author = author,
            Description = description,
            Arguments = arguments,
            RunAtLogon = runAtLogon,
            Path = executablePath,
            WorkingDirectory = workingDirectory,
        };
    }

    public AppTaskDefinition AppTask { get; init; }

    /// <summary>
    /// Created on first use, so an instance that is built and disposed without use never connects
    /// to Task Scheduler.
    /// </summary>
    private TaskService Service => _service ??= new TaskService();

    public AppTaskDefinition? Load()
    {
        using var task = Service.GetTask(_folderPath + "\\" + _taskName);
        // A missing task gives null, not an empty definition.
        if (task is null)
            return null;
        var definition = task.Definition;
        // Only the first exec action and the first logon and daily triggers are read; any others
        // are ignored.
        var action = definition.Actions.OfType<ExecAction>().FirstOrDefault();
        var logon = definition.Triggers.OfType<LogonTrigger>().FirstOrDefault();
        var daily = definition.Triggers.OfType<DailyTrigger>().FirstOrDefault();
        // Accounts are turned into SIDs, and the logon trigger's user wins over the principal's.
        // TriggerEnabled comes from the logon trigger, otherwise the daily one, and is false when
        // neither exists. The owner is parsed from the owner part of the security descriptor.
        return new AppTaskDefinition
        {
            TaskName = task.Name,
            Author = definition.RegistrationInfo.Author,
            Description = definition.RegistrationInfo.Description,
            Path = action?.Path,
            WorkingDirectory = action?.WorkingDirectory,
            Arguments = action?.Arguments,
            Enabled = task.Enabled,
            RunLevel = definition.Principal.RunLevel,
            PrincipalLogonType = definition.Principal.LogonType,
            PrincipalUserId = TaskSchedulerAccount.ToSid(definition.Principal.UserId),
            UserId = TaskSchedulerAccount.ToSid(logon?.UserId ?? definition.Principal.UserId),
            RunAtLogon = logon is not null,
            DaysInterval = daily?.DaysInterval ?? 0,
            StartBoundary = daily?.StartBoundary,
            RunOnlyIfIdle = definition.Settings.RunOnlyIfIdle,
            MultipleInstances = definition.Settings.MultipleInstances,
            ExecutionTimeLimit = definition.Settings.ExecutionTimeLimit,
            AllowDemandStart = definition.Settings.AllowDemandStart,
            TriggerEnabled = ((Trigger?)logon ?? daily)?.Enabled ?? false,
            OwnerSid = new RawSecurityDescriptor(task.GetSecurityDescriptorSddlForm(SecurityInfos.Owner)).Owner?.Value,
        };
    }

    public void Save(AppTaskDefinition definition)
    {
        ArgumentNullException.ThrowIfNull(definition);
        // Checked before any Task Scheduler call, so a released task is never rewritten.
        if (_released)
            throw new InvalidOperationException("A released task is only read and removed.");
        using var task = Service.NewTask();
        task.RegistrationInfo.Author = definition.Author;
        task.RegistrationInfo.Description = definition.Description;
        task.Principal.UserId = definition.PrincipalUserId;
        task.Principal.LogonType = definition.PrincipalLogonType;
        task.Principal.RunLevel = definition.RunLevel;
        task.Settings.Enabled = definition.Enabled;
        task.Settings.RunOnlyIfIdle = definition.RunOnlyIfIdle;
        task.Settings.MultipleInstances = definition.MultipleInstances;
        task.Settings.ExecutionTimeLimit = definition.ExecutionTimeLimit;
        task.Settings.AllowDemandStart = definition.AllowDemandStart;
        // Both triggers can be written together; with neither, the task is registered without a
        // trigger.
        if (definition.RunAtLogon)
            task.Triggers.Add(new LogonTrigger { UserId = definition.UserId, Enabled = definition.TriggerEnabled });
        if (definition.StartBoundary is { } start)
            task.Triggers.Add(new DailyTrigger(definition.DaysInterval) { StartBoundary = start, Enabled = definition.TriggerEnabled });
        task.Actions.Add(new ExecAction(definition.Path, definition.Arguments, definition.WorkingDirectory));
        // When GetFolder gives null, the folder is created under the root.
        using var folder = Service.GetFolder(_folderPath) ?? Service.RootFolder.CreateFolder(_folderPath, (string?)null, false);
        // CreateOrUpdate replaces an existing task of the same name. The account is the trigger
        // user or else the principal user, with no password. The returned registered task is
        // disposed at once.
        folder.RegisterTaskDefinition(
            _taskName,
            task,
            TaskCreation.CreateOrUpdate,
            definition.UserId ?? definition.PrincipalUserId,
            null,
            definition.PrincipalLogonType).Dispose();
    }

    public void Delete()
    {
        using var folder = Service.GetFolder(_folderPath);
        // A missing folder is skipped, and the false argument stops a missing task from throwing.
        folder?.DeleteTask(_taskName, false);
    }

    public void Dispose() => _service?.Dispose();
}
