using System.Text.Json;
using System.Text.Json.Serialization;

namespace QI.App.UI.Services;

/// <summary>
/// Writes the latest automatic update run to a JSON file in the user's local data
/// (%LOCALAPPDATA%\QuickInstaller\automatic-update-run.json), replacing the one before.
/// </summary>
public sealed class JsonAutomaticUpdateRunRecordStore(string filePath) : IAutomaticUpdateRunRecordStore
{
    private static readonly JsonSerializerOptions Options = new()
    {
        WriteIndented = true,
        Converters = { new JsonStringEnumConverter() },
    };

    public JsonAutomaticUpdateRunRecordStore()
        : this(Path.Combine(AppVariables.AppUserLocalStorageFolder, "automatic-update-run.json"))
    {
    }

    public async Task SaveAsync(AutomaticUpdateRunRecord record, CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(record);
        Directory.CreateDirectory(Path.GetDirectoryName(filePath)!);
        var temporary = filePath + ".tmp";
        await using (var stream = File.Create(temporary))
            await JsonSerializer.SerializeAsync(stream, record, Options, cancellationToken);
        File.Move(temporary, filePath, overwrite: true);
    }
}
