/*
 * Builds the production daily-update registration from two ApplicationTask instances. Both share
 * the product name, check task name, description, executable and working directory, with no
 * arguments and no logon trigger. The writable task goes in a folder named after the task root
 * plus " User". A portable installation gets no released task, so its registration has only the
 * owned one.
 */
using QI.PrivilegedOperations;

namespace QI.App.UI.Services;

public static class AutomaticUpdateTaskRegistrationComposition
{
    /// <summary>The daily-update registration over Task Scheduler, with Setup's released task unless portable.</summary>
    public static IAutomaticUpdateTaskRegistration CreateProduction(
        JsonScheduledIntegrationStore integrations,
        AutomaticUpdateProductIdentity identity,
        string applicationPath,
        string executablePath,
        bool isPortable)
    {
        ArgumentNullException.ThrowIfNull(integrations);
        ArgumentNullException.ThrowIfNull(identity);
        var description = $"Runs {identity.ProductName}'s scheduled app update check.";
        ApplicationTask CreateTask(bool released, string folderName) => new(
            released, identity.ProductName, identity.CheckTaskName, description, string.Empty, false,
            executablePath, applicationPath, folderName);
        return new AutomaticUpdateTaskRegistration(
            CreateTask(false, identity.TaskRootName + " User"),
            isPortable ? null : CreateTask(true, identity.ReleasedTaskRootName),
            integrations);
    }
}
