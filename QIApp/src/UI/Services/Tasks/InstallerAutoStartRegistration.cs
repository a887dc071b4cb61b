namespace QI.App.UI.Services;

/// <summary>Brings the user's AutoStart task, whose store it owns, to what Setup chose.</summary>
public sealed class InstallerAutoStartRegistration(IInstallerAutoStartTaskStore store) : IDisposable
{
    /// <summary>Writes the task afresh with the chosen enabled state.</summary>
    public void Reconcile(bool enabled) => store.Save(enabled);

    /// <summary>
    /// Carries a released AutoStart task into the user's task: its enabled state is kept unless
    /// the user already has a task, and the released one is removed either way.
    /// </summary>
    public void ReconcilePreserved(IInstallerAutoStartTaskStore released)
    {
        ArgumentNullException.ThrowIfNull(released);
        if (released.Load() is not { } predecessor)
            return;
        if (store.Load() is null)
            store.Save(predecessor.Enabled);
        released.Delete();
    }

    public void Dispose() => store.Dispose();
}
