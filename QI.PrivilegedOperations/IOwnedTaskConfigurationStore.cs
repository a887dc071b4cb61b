namespace QI.PrivilegedOperations;

/// <summary>Where the engine reads and writes the owned tasks.</summary>
public interface IOwnedTaskConfigurationStore
{
    OwnedTaskConfigurationReadback Read();

    void Write(OwnedTaskDefinition definition);

    void Delete(OwnedTaskKind kind);
}
