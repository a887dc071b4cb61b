namespace QI.PrivilegedOperations;

/// <summary>How long the host stays after the operation that asks for it.</summary>
public enum PrivilegedHostLifetime
{
    /// <summary>The host may end when its client is gone and no handoff is pending.</summary>
    BestEffort,
    /// <summary>The host ends once the current operation has been answered.</summary>
    RetainForCurrentOperation,
    /// <summary>The host stays until it is released.</summary>
    RetainUntilReleased,
}
