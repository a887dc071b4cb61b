using QI.App.UI.Services;
using Xunit;

namespace QuickInstaller.Tests.SingleInstance;

public sealed class StartupPhaseInstanceMessagesTests
{
    [Fact]
    public void HoldsAnnouncementsUntilEndAndRefusesTheRestAndWhatComesAfter()
    {
        var broughtForward = 0;
        var messages = new StartupPhaseInstanceMessages(() => broughtForward++);

        Assert.True(messages.TryAccept("ACTIVATE"));
        Assert.True(messages.TryAccept("\"/CHECKAPPUPDATES\" /MINIMIZED"));
        // A scheduled run or a privileged launch proposal needs a ready owner: its sender hears Busy.
        Assert.False(messages.TryAccept("SCHEDULED-RUN 42"));
        Assert.Equal(["ACTIVATE", "\"/CHECKAPPUPDATES\" /MINIMIZED"], messages.End());
        Assert.Equal(2, broughtForward);

        Assert.False(messages.TryAccept("LOGIN_RETRY"));
        Assert.Empty(messages.End());
        Assert.Equal(2, broughtForward);
    }
}
