namespace QI.App;

/// <summary>The normal replacement's report to the elevated launch: the final owner, and whether the host must be transferred to it.</summary>
internal sealed record PrivilegedLaunchOwnerReport(int FinalOwnerProcessId, bool RequiresTransfer);

/// <summary>
/// The argument that tells a normal replacement the pipe on which the elevated launch that
/// started it waits for its report (<c>--privileged-owner-rendezvous=&lt;pipe name&gt;</c>).
/// </summary>
internal static class PrivilegedLaunchOwnerRendezvousCodec
{
    private const string ArgumentName = "--privileged-owner-rendezvous";
    private const string ArgumentPrefix = ArgumentName + "=";

    public static bool IsArgument(string argument) =>
        argument.Equals(ArgumentName, StringComparison.Ordinal) || argument.StartsWith(ArgumentPrefix, StringComparison.Ordinal);

    public static string CreateArgument(string pipeName) =>
        IsPipeName(pipeName) ? ArgumentPrefix + pipeName : throw new ArgumentException("The rendezvous pipe name is invalid.", nameof(pipeName));

    /// <summary>True for exactly one rendezvous argument with a pipe name of letters, digits, '.', '-' or '_'.</summary>
    public static bool TryParse(IReadOnlyList<string> arguments, out string? pipeName)
    {
        ArgumentNullException.ThrowIfNull(arguments);
        pipeName = arguments.Where(IsArgument).ToArray() is [var argument] && argument.StartsWith(ArgumentPrefix, StringComparison.Ordinal)
            && IsPipeName(argument[ArgumentPrefix.Length..])
                ? argument[ArgumentPrefix.Length..]
                : null;
        return pipeName is not null;
    }

    private static bool IsPipeName(string? name) =>
        !string.IsNullOrEmpty(name) && name.All(character => char.IsAsciiLetterOrDigit(character) || character is '.' or '-' or '_');
}
