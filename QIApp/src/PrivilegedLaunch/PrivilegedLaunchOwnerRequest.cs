using QI.App.UI.Services;

namespace QI.App;

/// <summary>Why QuickInstaller was launched elevated: by the user, or for a scheduled update run.</summary>
public enum PrivilegedLaunchIntent
{
    User,
    Update,
}

/// <summary>A launch proposed to the client that owns the session, with its scheduled run when it is one.</summary>
public sealed record PrivilegedLaunchOwnerRequest(Guid RequestId, PrivilegedLaunchIntent Intent, ScheduledClientInvocation? Schedule);
