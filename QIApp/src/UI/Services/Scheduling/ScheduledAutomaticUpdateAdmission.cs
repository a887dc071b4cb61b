namespace QI.App.UI.Services;

/// <summary>
/// Admits a run that applies updates only while the user keeps administrator access until
/// QuickInstaller closes and the client holds the retained privileged host that runs the
/// installers; a run that only checks needs neither.
/// </summary>
/// <param name="keepsAdministratorAccessUntilClose">Reads the KeepAdministratorAccessUntilQuickInstallerCloses setting.</param>
/// <param name="holdsRetainedHost">True while the client holds a connection to a retained privileged host.</param>
public sealed class ScheduledAutomaticUpdateAdmission(
    Func<bool> keepsAdministratorAccessUntilClose,
    Func<bool> holdsRetainedHost) : IScheduledAutomaticUpdateAdmission
{
    public bool Allows(ScheduledUpdateSelection selection)
    {
        ArgumentNullException.ThrowIfNull(selection);
        return selection.IsCheckOnly
            || (keepsAdministratorAccessUntilClose() && holdsRetainedHost());
    }
}
