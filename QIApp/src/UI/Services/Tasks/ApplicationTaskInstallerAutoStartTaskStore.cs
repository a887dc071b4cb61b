namespace QI.App.UI.Services;

/// <summary>The AutoStart task kept in Task Scheduler through an <see cref="ApplicationTask"/>, which it owns.</summary>
public sealed class ApplicationTaskInstallerAutoStartTaskStore(ApplicationTask task) : IInstallerAutoStartTaskStore
{
    public AppTaskDefinition? Load() => task.Load();

    /// <summary>Writes the task's own definition with the given enabled state.</summary>
    public void Save(bool enabled) => task.Save(task.AppTask with { Enabled = enabled });

    public void Delete() => task.Delete();

    public void Dispose() => task.Dispose();
}
