namespace QI.App.UI.Theming;

/// <summary>Puts the chosen theme's dictionaries into the application's resources.</summary>
public interface IThemeManager : IDisposable
{
    ThemeSelection Current { get; }

    void Apply(ThemeSelection selection);
}
