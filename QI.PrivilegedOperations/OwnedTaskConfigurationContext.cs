namespace QI.PrivilegedOperations;

/// <summary>
/// Whose tasks are configured and what they start: the product and its task root, the user's
/// SID, the executable both tasks run, and whether they run with the highest privileges.
/// </summary>
public sealed record OwnedTaskConfigurationContext(
    string ProductName,
    string TaskRootName,
    string UserSid,
    string ExecutablePath,
    bool RunWithHighestPrivileges);
