namespace QI.App.UI.Services;

/// <summary>One AutoStart task: read, written with a given enabled state, or removed.</summary>
public interface IInstallerAutoStartTaskStore : IDisposable
{
    AppTaskDefinition? Load();

    void Save(bool enabled);

    void Delete();
}
