using System;
using System.Windows;
using Microsoft.Extensions.Logging;
using QI.App.UI.Diagnostics;

namespace QI.App;

/// <summary>
/// Offers the restart for a missing .NET runtime file through the process-wide gate.
/// </summary>
internal sealed class MissingRuntimeFileHandler : IMissingRuntimeFileHandler
{
    private readonly RemovedRuntimeFilesGate _gate;
    private readonly ILogger _logger;
    private readonly Func<Boolean> _askRestart;
    private readonly Action _restart;

    public MissingRuntimeFileHandler( RemovedRuntimeFilesGate gate, ILogger logger, Func<Boolean> askRestart, Action restart )
    {
        this._gate = gate;
        this._logger = logger;
        this._askRestart = askRestart;
        this._restart = restart;
    }

    /// <summary>
    /// Tells whether an exception chain contains the missing runtime file trap.
    /// </summary>
    public Boolean IsMissingRuntimeFile( Exception exception )
        => RemovedRuntimeFilesGate.IsMissingRuntimeFile( exception );

    /// <summary>
    /// Offers the restart unless it was already offered. The offer runs on the application's
    /// dispatcher when there is one, otherwise on the calling thread.
    /// </summary>
    public void OfferRestartOnce( Exception exception )
    {
        // The delegate is built before the claim, but only the claimant ever invokes it, so
        // building it costs nothing when the offer was already taken.
        Action offer = () => RemovedRuntimeFilesGate.AskAndRestart( exception, this._logger, this._askRestart, this._restart );

        // Claiming before dispatching means a second failure arriving while the first offer is
        // still queued is absorbed, not queued again.
        if( !this._gate.TryClaim() )
        {
            return;
        }

        var dispatcher = Application.Current?.Dispatcher;

        if( dispatcher is not null )
        {
            // BeginInvoke queues the offer asynchronously, so the failing thread returns at once
            // instead of waiting on the user's answer.
            dispatcher.BeginInvoke( offer );
            return;
        }

        offer();
    }
}
