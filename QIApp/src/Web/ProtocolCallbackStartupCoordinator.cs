using Microsoft.Extensions.Logging;
using QI.App.Web.Security.Protocol;

namespace QI.App.Web;

/// <summary>
/// What start-up does after a login callback: the keys of a message to show and its title, whether to exit,
/// whether the sign-in must be retried.
/// </summary>
public sealed record ProtocolCallbackStartupDecision(string? Message, string? Title, bool ShouldExit, bool RequiresLoginRetry);

/// <summary>Turns the delivery of a login callback into the start-up decision.</summary>
public static class ProtocolCallbackStartupCoordinator
{
    public static ProtocolCallbackStartupDecision Handle(ProtocolCallbackResult result, ILogger? logger)
    {
        ArgumentNullException.ThrowIfNull(result);
        switch (result.Outcome)
        {
            case ProtocolCallbackOutcome.Delivered:
                // The waiting instance finishes the sign-in; this process has nothing left to do.
                logger?.LogInformation("The login callback was passed to the waiting instance.");
                return new(null, null, true, false);
            case ProtocolCallbackOutcome.NoWaitingInstance:
                // Start-up goes on: a running owner is asked to retry the sign-in, or this process
                // becomes the owner and tells the user.
                logger?.LogWarning(result.Failure, "No instance waits for the login callback; the sign-in must be retried.");
                return new(null, null, false, true);
            case ProtocolCallbackOutcome.DeliveryFailed:
                logger?.LogWarning(result.Failure, "The login callback could not be passed to the waiting instance.");
                return new("QIAppWeb.LoginCallbackDeliveryFailedMessage", "QIAppWeb.LoginCallbackErrorTitle", true, false);
            default:
                return new(null, null, false, false);
        }
    }
}
