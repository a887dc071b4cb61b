// PLACEHOLDER for issue 4's PrivilegedOperationClient (QI.PrivilegedOperations), which launches the
// privileged host elevated and returns a connected client. Only the member issue 5 calls; the lead
// deletes this file when issue 4's class is merged.
namespace QI.PrivilegedOperations;

public sealed class PrivilegedOperationClient
{
    public static Task<IPrivilegedOperationClient> StartElevatedHostAsync(CancellationToken cancellationToken) =>
        throw new NotImplementedException("Placeholder: the elevated host start comes with issue 4.");
}
