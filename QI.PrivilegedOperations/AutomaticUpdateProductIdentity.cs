namespace QI.PrivilegedOperations;

/// <summary>
/// The product's owned tasks in Task Scheduler: the user's tasks live in the folder
/// "\&lt;TaskRootName&gt; User"; the tasks that Setup released before them live in
/// "\&lt;ReleasedTaskRootName&gt;" under the same names.
/// </summary>
public sealed record AutomaticUpdateProductIdentity(string ProductName, string? ExecutablePath = null)
{
    public string TaskRootName => ProductName;

    public string ReleasedTaskRootName => ProductName;

    public string AutoStartTaskName => ProductName + " AutoStart";

    public string CheckTaskName => ProductName + " Update Check";
}
