namespace QI.PrivilegedOperations;

/// <summary>The operations the host serves; a request names one by its name.</summary>
public enum PrivilegedOperationKind
{
    ProcessLaunch,
    ConfigureOwnedTasks,
    Release,
    PrepareHandoff,
    TransferHandoff,
    AdoptHandoff,
}
