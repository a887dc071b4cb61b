namespace QI.App.UI.Settings;

/// <summary>The settings workspace's categories, in the order of its category picker.</summary>
public enum SettingsCategory
{
    Appearance,
    Downloads,
    AppLists,
    Updates,
    System,
    DataAndDiagnostics,
}

/// <summary>Where the settings workspace opens: a category, optionally one of its sections and a setting in it.</summary>
public sealed record SettingsRoute(SettingsCategory Category, string? SectionAnchor = null, string? SettingName = null)
{
    public static SettingsRoute Default { get; } = new(SettingsCategory.Appearance);
}
