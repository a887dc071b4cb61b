using System;
using System.IO;
using System.Threading;
using Microsoft.Extensions.Logging;
using QI.App.UI.Diagnostics;
using QI.App.UI.Logging;
using System.Reflection;

namespace QI.App;

/// <summary>
/// QuickInstaller's handler for the .NET runtime file trap.
/// </summary>
/// <remarks>
/// A file of the runtime QuickInstaller is running on is missing: an assembly load failed for a
/// file the runtime lists as a trusted platform assembly outside the launch directory, and the
/// file no longer exists.
/// <para>
/// Restart is offered once, on the first occurrence; later occurrences are absorbed.
/// </para>
/// </remarks>
internal sealed class RemovedRuntimeFilesGate
{
    /// <summary>
    /// Zero until the first claim, then one for the rest of the process; it is never reset.
    /// </summary>
    private int _claimed;

    /// <summary>
    /// Tells whether an exception chain contains the missing runtime file trap.
    /// </summary>
    internal static Boolean IsMissingRuntimeFile( Exception exception )
        => IsMissingRuntimeFile(
            exception,
            AppContext.GetData( "TRUSTED_PLATFORM_ASSEMBLIES" ) as String,
            AppContext.BaseDirectory );

    /// <summary>
    /// Test seam: the trap signature as a pure function, with the machine's assembly list and
    /// the launch directory supplied by the caller.
    /// </summary>
    internal static Boolean IsMissingRuntimeFile( Exception exception, String? trustedPlatformAssemblies, String baseDirectory )
    {
        // Without the runtime's assembly list there is nothing to compare against, so no exception
        // counts as the trap.
        if( String.IsNullOrEmpty( trustedPlatformAssemblies ) )
        {
            return false;
        }

        // The failing load may be wrapped, for example in a type initializer exception, so every
        // inner exception is inspected, outermost first.
        for( Exception? current = exception; current is not null; current = current.InnerException )
        {
            var simpleName = current switch
            {
                FileNotFoundException fileNotFound => TryGetSimpleName( fileNotFound.FileName ),
                FileLoadException fileLoad => TryGetSimpleName( fileLoad.FileName ),
                _ => null,
            };

            if( simpleName is not null && ListsMissingFrameworkFile( simpleName, trustedPlatformAssemblies, baseDirectory ) )
            {
                return true;
            }
        }

        return false;
    }

    /// <summary>
    /// Gets the assembly simple name a file failure names, or null when no simple name can
    /// be derived.
    /// </summary>
    private static String? TryGetSimpleName( String? fileName )
    {
        if( String.IsNullOrWhiteSpace( fileName ) )
        {
            return null;
        }

        // FileName can hold a display name or path that AssemblyName rejects; such a failure is
        // treated as naming no assembly.
        try
        {
            return new AssemblyName( fileName ).Name;
        }
        catch( Exception exception ) when( exception is ArgumentException or FileLoadException )
        {
            return null;
        }
    }

    /// <summary>
    /// Tells whether the runtime lists a framework file outside the launch directory under the
    /// given simple name that does not exist anymore.
    /// </summary>
    private static Boolean ListsMissingFrameworkFile( String simpleName, String trustedPlatformAssemblies, String baseDirectory )
    {
        // The trailing separator keeps a sibling directory sharing the prefix from matching, for
        // example "C:\App2\" does not start with "C:\App\".
        var directory = Path.TrimEndingDirectorySeparator( Path.GetFullPath( baseDirectory ) ) + Path.DirectorySeparatorChar;

        // Entries are separated by the platform path separator, ';' on Windows; empty entries from
        // doubled separators are skipped.
        foreach( var entry in trustedPlatformAssemblies.Split( Path.PathSeparator, StringSplitOptions.RemoveEmptyEntries ) )
        {
            // Files inside the launch directory belong to the application itself, not to the runtime.
            if( String.Equals( Path.GetFileNameWithoutExtension( entry ), simpleName, StringComparison.OrdinalIgnoreCase )
                && !entry.StartsWith( directory, StringComparison.OrdinalIgnoreCase )
                && !File.Exists( entry ) )
            {
                return true;
            }
        }

        return false;
    }

    /// <summary>
    /// Handles a throwing exception when it is the missing runtime file trap.
    /// </summary>
    /// <param name="exception">The diagnosed exception. It must not be null.</param>
    /// <param name="logger">The persisted diagnostics sink, or null.</param>
    /// <param name="askRestart">Offers the restart and reports the user's answer.</param>
    /// <param name="restart">Performs the restart the user accepted.</param>
    /// <returns>
    /// True when the exception is the trap. False only for exceptions that are not the trap,
    /// which the caller disposes through the ordinary channel.
    /// </returns>
    internal Boolean TryHandle( Exception exception, ILogger? logger, Func<Boolean> askRestart, Action restart )
    {
        ArgumentNullException.ThrowIfNull( exception );
        ArgumentNullException.ThrowIfNull( askRestart );
        ArgumentNullException.ThrowIfNull( restart );

        // The classification runs before the claim, so an unrelated exception never uses up the
        // single offer.
        if( !IsMissingRuntimeFile( exception ) )
        {
            return false;
        }

        // Returning true here still reports the exception as the trap, so the caller drops it
        // rather than reporting it again.
        if( !this.TryClaim() )
        {
            return true;
        }

        var occurrence = FailureOccurrence.For( exception );
        var context = FailureContext.QuickInstaller( occurrence, exception, recovered: false, expectation: FailureExpectation.Bug, CancellationOrigin.None, CancellationToken.None );
        // The scope covers only the log call; the restart prompt runs outside it.
        using( logger?.BeginScope( DiagnosticLogScope.Owned( context ) ) )
        {
            logger?.TryLogOccurrence( occurrence, LogLevel.Warning, QuickInstallerEventIds.StartupFailure, exception, "A file of the .NET runtime QuickInstaller is running on is missing. FailureClassification={FailureClassification}.", FailureClassification.MissingResource );
        }

        // The warning is written before the user is asked, so it is persisted even if the restart
        // ends the process.
        AskAndRestart( exception, logger, askRestart, restart );

        return true;
    }

    /// <summary>
    /// Claims the restart offer. Exactly one occurrence, from whichever channel first reaches
    /// the runtime boundary, wins; every later one is absorbed.
    /// </summary>
    internal Boolean TryClaim()
        => Interlocked.Exchange( ref this._claimed, 1 ) == 0;

    /// <summary>
    /// Offers the restart - only on Yes - and reports the attempt. A failure while offering
    /// is reported; there is nothing further to try.
    /// </summary>
    internal static void AskAndRestart( Exception exception, ILogger? logger, Func<Boolean> askRestart, Action restart )
    {
        // A failure in asking or restarting is only logged, never rethrown, so it cannot start
        // another round of handling.
        try
        {
            if( askRestart() )
            {
                restart();
            }
        }
        catch( Exception restartException )
        {
            // Only the type name of the first failure is logged, to tie the two entries together.
            logger?.TryLogOccurrence( FailureOccurrence.For( restartException ), LogLevel.Error, QuickInstallerEventIds.StartupFailure, restartException, "Offering to restart after a missing .NET runtime file failed. FirstFailure={FirstFailure}.", exception.GetType().Name );
        }
    }

    /// <summary>The process-wide gate, so neither channel can offer the restart twice.</summary>
    internal static RemovedRuntimeFilesGate Shared { get; } = new();
}
