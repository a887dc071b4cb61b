using System.Text.Json;
using QI.App.UI.Services;
using QI.PrivilegedOperations;

namespace QI.App;

/// <summary>How a launch is proposed to the running client: alone, or together with the host.</summary>
internal enum PrivilegedLaunchProposalMode
{
    Reserve,
    ReserveWithTransfer,
}

internal enum PrivilegedLaunchOwnerMessageKind
{
    Reserve,
    ReserveWithTransfer,
    Commit,
    Abort,
}

/// <summary>
/// An owner message as read: a proposal carries the request, a commit or abort the process it is
/// meant for, and a commit the handoff when the host goes with it.
/// </summary>
internal sealed record PrivilegedLaunchOwnerMessage(
    PrivilegedLaunchOwnerMessageKind Kind,
    Guid RequestId,
    PrivilegedLaunchOwnerRequest? Request,
    int? OwnerProcessId,
    PrivilegedHostHandoffDescriptor? Handoff);

/// <summary>
/// The messages an elevated launch sends to the running client through the single-instance pipe:
/// a prefix and JSON, the scheduled run in its message form and the handoff in its argument form.
/// </summary>
internal static class PrivilegedLaunchOwnerMessageCodec
{
    private const string Prefix = "PRIVILEGED-LAUNCH ";

    public static string CreateProposal(PrivilegedLaunchOwnerRequest request, PrivilegedLaunchProposalMode mode) =>
        Encode(new(
            mode == PrivilegedLaunchProposalMode.ReserveWithTransfer ? PrivilegedLaunchOwnerMessageKind.ReserveWithTransfer : PrivilegedLaunchOwnerMessageKind.Reserve,
            request.RequestId,
            request.Intent,
            request.Schedule?.ToMessage(),
            null,
            null));

    public static string CreateCommit(Guid requestId, int ownerProcessId, PrivilegedHostHandoffDescriptor? descriptor) =>
        Encode(new(
            PrivilegedLaunchOwnerMessageKind.Commit,
            requestId,
            null,
            null,
            ownerProcessId,
            descriptor is null ? null : PrivilegedHostHandoffDescriptorCodec.Serialize(descriptor)));

    public static string CreateAbort(Guid requestId, int ownerProcessId) =>
        Encode(new(PrivilegedLaunchOwnerMessageKind.Abort, requestId, null, null, ownerProcessId, null));

    /// <summary>
    /// False for any other message and for a malformed one: a proposal needs a known intent, with a
    /// scheduled run exactly when it is an update; a commit or abort needs its owner process, and
    /// only a commit may carry a valid handoff.
    /// </summary>
    public static bool TryParse(string? message, out PrivilegedLaunchOwnerMessage? parsed)
    {
        parsed = null;
        Wire? wire;
        try
        {
            wire = message?.StartsWith(Prefix, StringComparison.Ordinal) == true
                ? JsonSerializer.Deserialize<Wire>(message.AsSpan(Prefix.Length))
                : null;
        }
        catch (JsonException)
        {
            return false;
        }
        if (wire is null || wire.RequestId == Guid.Empty || !Enum.IsDefined(wire.Kind))
            return false;
        if (wire.Kind is PrivilegedLaunchOwnerMessageKind.Reserve or PrivilegedLaunchOwnerMessageKind.ReserveWithTransfer)
        {
            ScheduledClientInvocation? schedule = null;
            if (wire.Intent is not { } intent || !Enum.IsDefined(intent) || wire.OwnerProcessId is not null || wire.Handoff is not null
                || (intent == PrivilegedLaunchIntent.Update) != (wire.Schedule is not null)
                || (wire.Schedule is not null && !ScheduledClientInvocation.TryParseMessage(wire.Schedule, out schedule)))
                return false;
            parsed = new(wire.Kind, wire.RequestId, new(wire.RequestId, intent, schedule), null, null);
            return true;
        }
        PrivilegedHostHandoffDescriptor? handoff = null;
        if (wire.OwnerProcessId is not > 0 || wire.Intent is not null || wire.Schedule is not null
            || (wire.Handoff is not null
                && (wire.Kind == PrivilegedLaunchOwnerMessageKind.Abort || !PrivilegedHostHandoffDescriptorCodec.TryDeserialize(wire.Handoff, out handoff))))
            return false;
        parsed = new(wire.Kind, wire.RequestId, null, wire.OwnerProcessId, handoff);
        return true;
    }

    private static string Encode(Wire wire) => Prefix + JsonSerializer.Serialize(wire);

    private sealed record Wire(
        PrivilegedLaunchOwnerMessageKind Kind,
        Guid RequestId,
        PrivilegedLaunchIntent? Intent,
        string? Schedule,
        int? OwnerProcessId,
        string? Handoff);
}
