using System.Text.Json;
using System.Text.Json.Nodes;
using QI.App.UI.Analytics;
using QI.App.UI.Diagnostics;

namespace QI.App.UI.Services;

/// <summary>
/// The user's settings store: one JSON object of setting name to value, in the user's local
/// application data. Every read goes to the file, so values written by another process are seen.
/// </summary>
public sealed class SettingsStorageService(string filePath)
{
    private static readonly object FileLock = new();

    public SettingsStorageService()
        : this(Path.Combine(AppVariables.AppUserLocalStorageFolder, "settings.json"))
    {
    }

    public string FilePath { get; } = filePath;

    /// <summary>
    /// Records Setup's sharing choices and its EULA acceptance in the user's settings, where the
    /// client reads them at start-up: "DiagnosticSharing", "UsageAnalytics", and
    /// "AcceptedEulaRevision" set to the revision of the EULA embedded in this client.
    /// </summary>
    public static void RecordInstallerSettingDeltas(InstallerSettingDeltas deltas)
        => RecordInstallerSettingDeltas(deltas, new SettingsStorageService(), () => EmbeddedClientEula.Load().Revision);

    internal static void RecordInstallerSettingDeltas(
        InstallerSettingDeltas deltas,
        SettingsStorageService storage,
        Func<string> acceptedEulaRevision)
    {
        ArgumentNullException.ThrowIfNull(deltas);
        if (deltas.DiagnosticSharing is { } diagnosticSharing)
            storage.SetUserSetting<bool?>(DiagnosticReportQueue.ConsentSetting, diagnosticSharing);
        if (deltas.UsageAnalytics is { } usageAnalytics)
            storage.SetUserSetting<bool?>(SettingsAnalyticsConsentSource.ConsentSetting, usageAnalytics);
        if (deltas.EulaAccepted)
            storage.SetUserSetting<string?>(EulaAcceptanceService.AcceptedRevisionSetting, acceptedEulaRevision());
    }

    /// <summary>The stored value, or <paramref name="defaultValue"/> when it is missing or unreadable.</summary>
    public T GetUserSetting<T>(string key, T defaultValue)
    {
        try
        {
            return Load()[key] is { } node ? node.Deserialize<T>() ?? defaultValue : defaultValue;
        }
        catch (Exception exception) when (exception is JsonException or NotSupportedException or InvalidOperationException or FormatException)
        {
            return defaultValue;
        }
    }

    public void SetUserSetting<T>(string key, T value)
    {
        lock (FileLock)
        {
            var settings = Load();
            settings[key] = JsonSerializer.SerializeToNode(value);
            Directory.CreateDirectory(Path.GetDirectoryName(FilePath)!);
            var temporary = FilePath + ".tmp";
            File.WriteAllText(temporary, settings.ToJsonString(new JsonSerializerOptions { WriteIndented = true }));
            File.Move(temporary, FilePath, overwrite: true);
        }
    }

    private JsonObject Load()
    {
        lock (FileLock)
        {
            if (!File.Exists(FilePath))
                return [];
            try
            {
                return JsonNode.Parse(File.ReadAllText(FilePath)) as JsonObject ?? [];
            }
            catch (JsonException)
            {
                return [];
            }
        }
    }
}
