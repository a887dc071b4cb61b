/*
 * Drives DiagnosticConsentIdleController with a manual one-shot timer. Restart arms the timer only
 * while the window is eligible, and the timer's Elapsed event presents the consent offer. An offer
 * that returns true disarms the controller for good. An offer that throws is handed to the failure
 * callback and can be offered again after a later Restart.
 */
using Xunit;
using QI.App.Presentation;

namespace QuickInstaller.Tests.Presentation;

public class DiagnosticConsentIdleControllerTests
{
    /// <summary>
    /// Start and Stop only flip Running, and Elapse raises the event on demand, so the delay is
    /// never actually waited on.
    /// </summary>
    private sealed class ManualTimer : IOneShotIdleTimer
    {
        public event EventHandler? Elapsed;
        public bool Running { get; private set; }
        public void Start(TimeSpan delay) => Running = true;
        public void Stop() => Running = false;
        public void Dispose() { }
        public void Elapse() => Elapsed?.Invoke(this, EventArgs.Empty);
    }

    [Fact]
    public void The_offer_is_presented_once_after_the_idle_delay_and_never_rearmed()
    {
        var timer = new ManualTimer();
        var offers = 0;
        using var controller = new DiagnosticConsentIdleController(
            TimeSpan.FromSeconds(10), timer, () => true, () => { offers++; return ValueTask.FromResult(true); }, _ => { });

        controller.Restart();
        Assert.True(timer.Running);
        timer.Elapse();
        // A Restart after a successful offer must not re-arm, and the timer must end stopped.
        controller.Restart();

        Assert.Equal(1, offers);
        Assert.False(timer.Running);
    }

    [Fact]
    public void An_ineligible_window_arms_nothing_and_a_failing_offer_is_reported_and_offered_again()
    {
        var timer = new ManualTimer();
        var eligible = false;
        var failures = new List<Exception>();
        using var controller = new DiagnosticConsentIdleController(
            TimeSpan.FromSeconds(10), timer, () => eligible, () => throw new InvalidOperationException("dialog"), failures.Add);

        controller.Restart();
        Assert.False(timer.Running);

        eligible = true;
        controller.Restart();
        timer.Elapse();
        Assert.Single(failures);

        // The failed offer is not spent, so a new Restart arms the timer again.
        controller.Restart();
        Assert.True(timer.Running);
    }
}
