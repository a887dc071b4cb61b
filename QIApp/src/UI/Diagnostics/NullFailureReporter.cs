namespace QI.App.UI.Diagnostics;

/// <summary>Stands in before the service container exists: diagnostics are dropped.</summary>
public sealed class NullFailureReporter : IFailureReporter
{
    public static NullFailureReporter Instance { get; } = new();

    private NullFailureReporter()
    {
    }

    public bool TryQueue(FailureContext failure) => false;
}
