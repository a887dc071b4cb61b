namespace QuickInstaller.PrivilegedOperationHost;

internal sealed partial class PrivilegedRetiredHostPruning
{
    /// <summary>
    /// A context is usable when every value is present and both paths are fully qualified, so no
    /// relative path can be resolved against the host's working directory.
    /// </summary>
    private static bool IsValidContext(PrivilegedRetiredHostPruningContext context) =>
        context is not null
        && !string.IsNullOrWhiteSpace(context.ProductName)
        && !string.IsNullOrWhiteSpace(context.ShellUserSid)
        && !string.IsNullOrWhiteSpace(context.RequiredSigner)
        && context.CurrentHostVersion is not null
        && Path.IsPathFullyQualified(context.ProductRoot)
        && Path.IsPathFullyQualified(context.CurrentHostPath);
}
