using System.Text.Json;

namespace QI.App.UI.Services;

/// <summary>The daily-update task this user registered: the executable it starts and its request id.</summary>
public sealed record ScheduledIntegrationRecord(string CoordinatorPath, Guid RequestId);

/// <summary>The user's scheduled-update registration in a JSON file; a task rewritten for the same executable keeps its request id.</summary>
public sealed class JsonScheduledIntegrationStore(string filePath)
{
    public ScheduledIntegrationRecord? Load()
    {
        if (!File.Exists(filePath))
            return null;
        try
        {
            return JsonSerializer.Deserialize<ScheduledIntegrationRecord>(File.ReadAllText(filePath)) is { CoordinatorPath: not null } record
                ? record
                : null;
        }
        catch (JsonException)
        {
            return null;
        }
    }

    public void Save(ScheduledIntegrationRecord record)
    {
        ArgumentNullException.ThrowIfNull(record);
        Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(filePath))!);
        File.WriteAllText(filePath, JsonSerializer.Serialize(record));
    }

    public void Delete() => File.Delete(filePath);
}
