using System.Reflection;
using Microsoft.Extensions.Logging;
using QI.App.UI.Logging;

namespace QI.App.UI.Diagnostics;

/// <summary>
/// Handles a missing rendering runtime (the WPF libraries QuickInstaller draws with): once per
/// process the user is told, where there is one to tell, and the process exits.
/// </summary>
public sealed class RenderingRuntimeFailureGate
{
    /// <summary>The exit code of a process that cannot render.</summary>
    public const int ExitCode = -1;

    private static readonly string[] NativeLibraries =
        ["wpfgfx_cor3", "PresentationNative_cor3", "D3DCompiler_47_cor3", "vcruntime140_cor3", "PenImc_cor3"];

    private static readonly string[] Assemblies =
        ["PresentationCore", "PresentationFramework", "WindowsBase", "System.Xaml"];

    private int _handled;

    /// <summary>The process-wide gate.</summary>
    public static RenderingRuntimeFailureGate Shared { get; } = new();

    /// <summary>Tells whether the exception or one it wraps is a failed load of a rendering library.</summary>
    public static bool IsMissingRenderingLibrary(Exception? exception)
    {
        for (var current = exception; current is not null; current = current.InnerException)
        {
            var missing = current switch
            {
                DllNotFoundException => NativeLibraries.Any(name => current.Message.Contains(name, StringComparison.OrdinalIgnoreCase)),
                FileNotFoundException { FileName: { } fileName } => IsRenderingAssembly(fileName),
                FileLoadException { FileName: { } fileName } => IsRenderingAssembly(fileName),
                _ => false,
            };
            if (missing)
                return true;
        }
        return false;
    }

    private static bool IsRenderingAssembly(string fileName)
    {
        try
        {
            return Assemblies.Contains(new AssemblyName(fileName).Name, StringComparer.OrdinalIgnoreCase);
        }
        catch (Exception exception) when (exception is ArgumentException or FileLoadException)
        {
            return false;
        }
    }

    /// <summary>
    /// True when the exception is a missing rendering library. The first one is logged, presented
    /// through <paramref name="present"/> when given, and ends the process through
    /// <paramref name="exit"/>; later ones are absorbed.
    /// </summary>
    public bool TryHandle(Exception exception, ILogger? logger, Action? present, Action<int> exit)
    {
        ArgumentNullException.ThrowIfNull(exception);
        ArgumentNullException.ThrowIfNull(exit);
        if (!IsMissingRenderingLibrary(exception))
            return false;
        if (Interlocked.Exchange(ref _handled, 1) != 0)
            return true;
        logger?.TryLogOccurrence(FailureOccurrence.For(exception), LogLevel.Critical, QuickInstallerEventIds.StartupFailure, exception,
            "The rendering runtime is missing; QuickInstaller is closing. FailureClassification={FailureClassification}.",
            FailureClassification.MissingResource);
        try
        {
            present?.Invoke();
        }
        catch (Exception presentationException)
        {
            logger?.TryLogOccurrence(FailureOccurrence.For(presentationException), LogLevel.Error, QuickInstallerEventIds.StartupFailure,
                presentationException, "Telling the user about the missing rendering runtime failed.");
        }
        exit(ExitCode);
        return true;
    }
}
