using System.Diagnostics.CodeAnalysis;
using System.Runtime.CompilerServices;

namespace QI.App.UI.Diagnostics;

/// <summary>
/// The background tasks QuickInstaller starts without awaiting them, with the operation each runs,
/// so an unobserved failure of one is attributed to that operation.
/// </summary>
public static class ProductOwnedTaskRegistry
{
    private static readonly ConditionalWeakTable<Task, FailureOperationContext> Tasks = new();

    public static void Register(Task task, FailureOperationContext operation)
        => Tasks.AddOrUpdate(task, operation);

    /// <summary>Removes the task and returns its operation when it was registered.</summary>
    public static bool TryTake(Task task, [NotNullWhen(true)] out FailureOperationContext? operation)
    {
        lock (Tasks)
        {
            if (!Tasks.TryGetValue(task, out operation))
                return false;
            Tasks.Remove(task);
            return true;
        }
    }
}
