/*
 * Shows a diagnostic consent offer after the user has been idle for a set delay. Callers call
 * Restart on activity, which rearms a one-shot timer, and the elapsed handler presents the offer.
 * Eligibility is checked both when arming and when the timer fires.
 */
using System;
using System.Threading.Tasks;

namespace QI.App.Presentation;

internal sealed class DiagnosticConsentIdleController : IDisposable
{
    private readonly TimeSpan _idleDelay;
    private readonly IOneShotIdleTimer _timer;
    private readonly Func<bool> _isEligible;
    private readonly Func<ValueTask<bool>> _presentOfferAsync;
    private readonly Action<Exception> _reportFailure;
    /// <summary>
    /// _completed blocks every later offer; _isPresenting blocks arming while an offer is open.
    /// </summary>
    private bool _completed;
    private bool _isPresenting;
    private bool _disposed;

    public DiagnosticConsentIdleController(
        TimeSpan idleDelay,
        IOneShotIdleTimer timer,
        Func<bool> isEligible,
        Func<ValueTask<bool>> presentOfferAsync,
        Action<Exception> reportFailure)
    {
        _idleDelay = idleDelay;
        _timer = timer;
        _isEligible = isEligible;
        _presentOfferAsync = presentOfferAsync;
        _reportFailure = reportFailure;
        _timer.Elapsed += TimerOnElapsed;
    }

    public void Restart()
    {
        // Stopping first means each call restarts the full delay.
        Stop();
        if (_disposed || _completed || _isPresenting || !_isEligible())
            return;

        _timer.Start(_idleDelay);
    }

    public void Stop() => _timer.Stop();

    public void Dispose()
    {
        if (_disposed)
            return;

        _disposed = true;
        Stop();
        _timer.Elapsed -= TimerOnElapsed;
        _timer.Dispose();
    }

    /// <summary>
    /// async void handler, so every exception from the offer is caught and handed to the failure
    /// callback.
    /// </summary>
    private async void TimerOnElapsed(object? sender, EventArgs e)
    {
        Stop();
        if (_disposed || _completed || _isPresenting || !_isEligible())
            return;

        _isPresenting = true;
        try
        {
            var completed = await _presentOfferAsync();
            // Marked complete when the offer reports completion or eligibility still holds
            // afterwards; an exception leaves the flag unset, so a later Restart can arm again.
            if (completed || _isEligible())
                _completed = true;
        }
        catch (Exception ex)
        {
            _reportFailure(ex);
        }
        finally
        {
            _isPresenting = false;
            // Once complete, no timer is left running.
            if (_completed)
                Stop();
        }
    }
}
