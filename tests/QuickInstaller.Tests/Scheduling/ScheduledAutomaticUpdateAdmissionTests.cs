/*
 * Checks when a scheduled run may apply updates: a check-only selection is allowed, while
 * installing any scope needs both the kept administrator access and a retained host, as each row
 * of the table shows.
 */
using QI.App.UI.Services;
using Xunit;

namespace QuickInstaller.Tests.Scheduling;

public sealed class ScheduledAutomaticUpdateAdmissionTests
{
    [Theory]
    [InlineData(ScheduledUpdateScopes.None, false, false, true)]
    [InlineData(ScheduledUpdateScopes.InstalledApps, true, true, true)]
    [InlineData(ScheduledUpdateScopes.PortableApps, false, true, false)]
    [InlineData(ScheduledUpdateScopes.InstalledApps | ScheduledUpdateScopes.PortableApps, true, false, false)]
    public void Applying_updates_needs_administrator_access_kept_and_a_retained_host(
        ScheduledUpdateScopes scopes, bool keepsAccess, bool holdsHost, bool allowed)
    {
        // Both conditions are read through delegates, so each row fixes them for the test.
        var admission = new ScheduledAutomaticUpdateAdmission(() => keepsAccess, () => holdsHost);

        Assert.Equal(allowed, admission.Allows(new ScheduledUpdateSelection(scopes)));
    }
}
