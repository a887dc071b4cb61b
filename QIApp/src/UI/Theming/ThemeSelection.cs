namespace QI.App.UI.Theming;

/// <summary>Light, dark, or whichever Windows uses for apps.</summary>
public enum ThemeColorMode
{
    System,
    Light,
    Dark,
}

/// <summary>A theme and its colour mode, as the user chose them.</summary>
public sealed record ThemeSelection(string ThemeId, ThemeColorMode ColorMode)
{
    public static ThemeSelection Default { get; } = new("quick-installer", ThemeColorMode.System);
}
