using System.IO.Pipes;
using System.Text;

namespace QI.App.Web.Security.Protocol;

/// <summary>What became of a login callback in the start-up arguments.</summary>
public enum ProtocolCallbackOutcome
{
    /// <summary>The arguments hold no login callback.</summary>
    NoCallback,
    /// <summary>The instance waiting for the sign-in took the callback.</summary>
    Delivered,
    /// <summary>No instance of this user waits for a sign-in.</summary>
    NoWaitingInstance,
    /// <summary>A waiting instance was found but the callback did not reach it.</summary>
    DeliveryFailed,
}

public sealed record ProtocolCallbackResult(ProtocolCallbackOutcome Outcome, Exception? Failure = null);

/// <summary>
/// When the browser returns from signing in, Windows starts QuickInstaller with the login callback
/// (a qi-desktop: URI). The instance that started the sign-in waits for it on a named pipe; this
/// passes the callback on, as one UTF-8 line.
/// </summary>
public static class ProtocolCallbackArgsHandler
{
    public const string CallbackScheme = "qi-desktop";
    private static readonly TimeSpan DefaultConnectTimeout = TimeSpan.FromSeconds(3);

    public static async Task<ProtocolCallbackResult> HandleAsync(
        IReadOnlyList<string> arguments,
        string pipeName,
        CancellationToken cancellationToken,
        TimeSpan? connectTimeout = null)
    {
        ArgumentNullException.ThrowIfNull(arguments);
        var callback = FindCallback(arguments);
        if (callback is null)
            return new(ProtocolCallbackOutcome.NoCallback);
        // CurrentUserOnly: the callback is only handed to a pipe of this user.
        await using var pipe = new NamedPipeClientStream(
            ".", pipeName, PipeDirection.Out, PipeOptions.Asynchronous | PipeOptions.CurrentUserOnly);
        try
        {
            await pipe.ConnectAsync((int)(connectTimeout ?? DefaultConnectTimeout).TotalMilliseconds, cancellationToken);
        }
        catch (Exception exception) when (exception is TimeoutException or IOException or UnauthorizedAccessException)
        {
            return new(ProtocolCallbackOutcome.NoWaitingInstance, exception);
        }
        try
        {
            await pipe.WriteAsync(Encoding.UTF8.GetBytes(callback + "\n"), cancellationToken);
            await pipe.FlushAsync(cancellationToken);
            return new(ProtocolCallbackOutcome.Delivered);
        }
        catch (IOException exception)
        {
            return new(ProtocolCallbackOutcome.DeliveryFailed, exception);
        }
    }

    /// <summary>The first argument that is an absolute qi-desktop: URI, as given.</summary>
    private static string? FindCallback(IReadOnlyList<string> arguments)
        => arguments
            .Select(argument => argument.Trim('"', ' '))
            .FirstOrDefault(argument => Uri.TryCreate(argument, UriKind.Absolute, out var uri)
                && uri.Scheme.Equals(CallbackScheme, StringComparison.OrdinalIgnoreCase));
}
