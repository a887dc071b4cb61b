namespace QI.PrivilegedOperations;

public enum OwnedTaskConfigurationOutcome
{
    /// <summary>The readback matches every choice.</summary>
    Healthy,
    /// <summary>Nothing more could be done without an administrator.</summary>
    RequiresAdministrator,
    /// <summary>The tasks were written but do not read back as chosen.</summary>
    Unhealthy,
}

/// <summary>How a configuration of the owned tasks ended, with the tasks as last read.</summary>
public sealed record OwnedTaskConfigurationResult(
    OwnedTaskConfigurationOutcome Outcome,
    OwnedTaskConfigurationReadback Readback);
