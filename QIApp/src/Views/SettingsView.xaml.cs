/*
 * Shows one category of settings at a time, chosen by the Route dependency property, and lets the
 * user search across all settings. A route change after load, a rail button click, a compact
 * picker selection or a search result click ends in Navigate. Rail clicks, picker selections and
 * routed search results first go through the main view model when the Locator resource is found.
 * Navigate toggles the category panels, marks the matching rail button, syncs the picker under a
 * guard flag, and brings the heading chosen by ResolveTarget into view. Handlers registered for
 * already-handled events catch clicks, selection changes and focus loss from any child control.
 * When the view model reports changes, they queue a commit of pending settings.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using QI.App.UI;
using QI.App.UI.Settings;
using QI.App.UI.ViewModels;

namespace QI.App.Views;

/// <summary>
/// Interaction logic for SettingsView.xaml
/// </summary>
public partial class SettingsView : UserControl
{
    /// <summary>
    /// Attached flag that Navigate sets to true only on the rail button for the current category
    /// and to false on the other five; it defaults to false.
    /// </summary>
    public static readonly DependencyProperty IsCategorySelectedProperty = DependencyProperty.RegisterAttached(
        "IsCategorySelected",
        typeof(bool),
        typeof(SettingsView),
        new PropertyMetadata(false));

    /// <summary>
    /// Changing Route calls OnRouteChanged, which navigates only once the view is loaded; values
    /// set earlier are applied by the Loaded handler.
    /// </summary>
    public static readonly DependencyProperty RouteProperty = DependencyProperty.Register(
        nameof(Route),
        typeof(SettingsRoute),
        typeof(SettingsView),
        new PropertyMetadata(SettingsRoute.Default, OnRouteChanged));

    /// <summary>
    /// Bound as the search list's ItemsSource in the constructor, so the text-changed handler
    /// clears and refills this same instance rather than replacing it.
    /// </summary>
    private readonly ObservableCollection<SettingsSearchResult> _searchResults = [];
    /// <summary>
    /// True only while Navigate sets the picker index itself, so the picker's selection handler
    /// does not start a second navigation through NavigateCategory.
    /// </summary>
    private bool _isSynchronizingCategory;

    public SettingsView()
    {
        // During shutdown the constructor returns before InitializeComponent, so no named elements
        // exist and no handlers or Loaded navigation are registered.
        if (App.IsAppShutdownStarted)
        {
            return;
        }

        InitializeComponent();
        SearchResultsList.ItemsSource = _searchResults;
        // The final true asks for handled events too, so commits still run after a child button,
        // selector or text box has already marked the routed event handled.
        AddHandler(ButtonBase.ClickEvent, new RoutedEventHandler(SettingControlCommitted), true);
        AddHandler(Selector.SelectionChangedEvent, new SelectionChangedEventHandler(SettingControlCommitted), true);
        AddHandler(LostKeyboardFocusEvent, new KeyboardFocusChangedEventHandler(SettingControlCommitted), true);
        // Runs on every Loaded, so a view that is detached and reattached re-applies the current
        // route and focus each time.
        Loaded += (_, _) => Navigate(Route, moveFocus: true);
    }

    public static bool GetIsCategorySelected(DependencyObject element)
        => (bool)element.GetValue(IsCategorySelectedProperty);

    public static void SetIsCategorySelected(DependencyObject element, bool value)
        => element.SetValue(IsCategorySelectedProperty, value);

    /// <summary>
    /// Gets or sets the committed settings destination.
    /// </summary>
    public SettingsRoute Route
    {
        get => (SettingsRoute)GetValue(RouteProperty);
        set => SetValue(RouteProperty, value);
    }

    /// <summary>
    /// Collapses the category navigation when the workbench has limited display width.
    /// </summary>
    public void SetConstrainedLayout(bool constrained)
    {
        // A zero-width column hides the rail, and the content and search panels then span both
        // columns starting at column 0.
        CategoryColumn.Width = constrained ? new GridLength(0) : GridLength.Auto;
        CategoryRail.Visibility = constrained ? Visibility.Collapsed : Visibility.Visible;
        CompactCategoryPicker.Visibility = constrained ? Visibility.Visible : Visibility.Collapsed;
        Grid.SetColumn(ContentScrollViewer, constrained ? 0 : 1);
        Grid.SetColumnSpan(ContentScrollViewer, constrained ? 2 : 1);
        Grid.SetColumn(SearchResultsPanel, constrained ? 0 : 1);
        Grid.SetColumnSpan(SearchResultsPanel, constrained ? 2 : 1);
    }

    /// <summary>
    /// Focuses the current route when focus is delivered to the reused settings surface.
    /// </summary>
    public void FocusCurrentRoute() => Navigate(Route, moveFocus: true);

    private static void OnRouteChanged(DependencyObject dependencyObject, DependencyPropertyChangedEventArgs args)
    {
        // Ignores changes before load because the named elements may not be ready; the Loaded
        // handler picks up the latest value.
        if (dependencyObject is SettingsView view && args.NewValue is SettingsRoute route && view.IsLoaded)
        {
            view.Navigate(route, moveFocus: true);
        }
    }

    private void CategoryButton_OnClick(object sender, RoutedEventArgs e)
    {
        // The button's Tag must hold a SettingsCategory name; tags that are missing, not strings
        // or not parseable are ignored.
        if (sender is Button { Tag: string categoryName } && Enum.TryParse(categoryName, out SettingsCategory category))
        {
            NavigateCategory(category);
        }
    }

    private void CategoryPicker_OnSelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        // Selection changes raised by Navigate's own index update are dropped here.
        if (_isSynchronizingCategory)
        {
            return;
        }

        if (CompactCategoryPicker.SelectedItem is ComboBoxItem
            {
                Tag: string categoryName,
            }
            && Enum.TryParse(categoryName, out SettingsCategory category))
        {
            NavigateCategory(category);
        }
    }

    private void NavigateCategory(SettingsCategory category)
    {
        var route = new SettingsRoute(category);
        // With a locator, the route goes to the main view model's OpenSettingsWorkspace instead of
        // being applied locally; without one, the view navigates itself.
        if (TryFindResource("Locator") is ViewModelLocator locator)
        {
            locator.Main.OpenSettingsWorkspace(route);
            return;
        }

        Navigate(route, moveFocus: true);
    }

    private void SettingControlCommitted(object sender, RoutedEventArgs e)
    {
        // Commits only when loaded and when the DataContext is a SettingsViewModel whose
        // SettingsChanged is true; any other DataContext or no pending change does nothing.
        if (!IsLoaded || DataContext is not SettingsViewModel { SettingsChanged: true } viewModel)
        {
            return;
        }

        // Controls update their bound source when they lose focus. Keep this pass separate from that
        // source update so the interface-language preview also observes the final saved preference.
        Dispatcher.BeginInvoke(
            System.Windows.Threading.DispatcherPriority.Background,
            new Action(async () => await viewModel.CommitPendingSettingsAsync()));
    }

    private void SettingsSearchBox_OnTextChanged(object sender, TextChangedEventArgs e)
    {
        // Text changes raised before initialization completes are skipped, leaving the result list
        // and panel untouched.
        if (!IsInitialized)
        {
            return;
        }

        _searchResults.Clear();
        // The query is trimmed first, so "a" or " a " collapses the panel, while "ab" is searched.
        var query = SettingsSearchBox.Text.Trim();
        if (query.Length < 2)
        {
            SearchResultsPanel.Visibility = Visibility.Collapsed;
            return;
        }

        // Descriptors are rebuilt on every keystroke, so labels and breadcrumbs follow whatever
        // resource strings are current.
        foreach (var result in CreateSearchDescriptors())
        {
            // A match on the label, the breadcrumb or any synonym is enough. For example, "dark"
            // matches the color mode entry only through its synonym list, and "cache" matches
            // three entries.
            if (result.Label.Contains(query, StringComparison.CurrentCultureIgnoreCase)
                || result.Breadcrumb.Contains(query, StringComparison.CurrentCultureIgnoreCase)
                || result.Synonyms.Any(value => value.Contains(query, StringComparison.CurrentCultureIgnoreCase)))
            {
                _searchResults.Add(result);
            }
        }

        // The panel stays hidden when nothing matches. Its column follows the rail's visibility,
        // mirroring SetConstrainedLayout.
        SearchResultsPanel.Visibility = _searchResults.Count > 0 ? Visibility.Visible : Visibility.Collapsed;
        Grid.SetColumn(SearchResultsPanel, CategoryRail.Visibility == Visibility.Visible ? 1 : 0);
        Grid.SetColumnSpan(SearchResultsPanel, CategoryRail.Visibility == Visibility.Visible ? 1 : 2);
    }

    private async void SearchResult_OnClick(object sender, RoutedEventArgs e)
    {
        // Needs both the clicked button's SettingsSearchResult and the Locator resource; without
        // either, the click does nothing and the search text stays.
        if (sender is Button { DataContext: SettingsSearchResult result }
            && TryFindResource("Locator") is ViewModelLocator locator)
        {
            SettingsSearchBox.Clear();
            SearchResultsPanel.Visibility = Visibility.Collapsed;
            // A routed result opens the settings workspace at that route; a result with no route
            // is handled by the steps below.
            if (result.Route is not null)
            {
                locator.Main.OpenSettingsWorkspace(result.Route);
                return;
            }

            // Unless one of the three app list view models is already current, the installed apps
            // view model is made current before settings close.
            if (locator.Main.CurrentViewModel is not IInstalledAppsViewModel
                and not IPortableAppsViewModel
                and not IBrowseAppsViewModel)
            {
                locator.Main.CurrentViewModel = locator.Main.InstalledAppsVM;
            }

            // Looked up before closing starts; if the view is not hosted in a MainWindow, only the
            // view-model close is awaited.
            var workspaceHost = Window.GetWindow(this) as MainWindow;
            // ConfigureAwait(true) resumes on the UI thread, which the following window call
            // needs.
            await locator.Main.CloseSettingsWorkspaceAsync().ConfigureAwait(true);
            if (workspaceHost is not null)
            {
                await workspaceHost.WaitForSettingsWorkspaceCloseAsync().ConfigureAwait(true);
            }
        }
    }

    private void Navigate(SettingsRoute route, bool moveFocus)
    {
        // Returns before touching named elements if initialization has not completed.
        if (!IsInitialized)
        {
            return;
        }

        // For each known category exactly one panel is visible; an unlisted category value would
        // hide them all.
        AppearanceCategory.Visibility = route.Category == SettingsCategory.Appearance ? Visibility.Visible : Visibility.Collapsed;
        DownloadsCategory.Visibility = route.Category == SettingsCategory.Downloads ? Visibility.Visible : Visibility.Collapsed;
        AppListsCategory.Visibility = route.Category == SettingsCategory.AppLists ? Visibility.Visible : Visibility.Collapsed;
        UpdatesCategory.Visibility = route.Category == SettingsCategory.Updates ? Visibility.Visible : Visibility.Collapsed;
        SystemCategory.Visibility = route.Category == SettingsCategory.System ? Visibility.Visible : Visibility.Collapsed;
        DataAndDiagnosticsCategory.Visibility = route.Category == SettingsCategory.DataAndDiagnostics ? Visibility.Visible : Visibility.Collapsed;

        SetIsCategorySelected(AppearanceCategoryButton, route.Category == SettingsCategory.Appearance);
        SetIsCategorySelected(DownloadsCategoryButton, route.Category == SettingsCategory.Downloads);
        SetIsCategorySelected(AppListsCategoryButton, route.Category == SettingsCategory.AppLists);
        SetIsCategorySelected(UpdatesCategoryButton, route.Category == SettingsCategory.Updates);
        SetIsCategorySelected(SystemCategoryButton, route.Category == SettingsCategory.System);
        SetIsCategorySelected(DataAndDiagnosticsCategoryButton, route.Category == SettingsCategory.DataAndDiagnostics);
        // The try/finally clears the guard even if setting SelectedIndex throws, so later picker
        // selections are not silently ignored.
        _isSynchronizingCategory = true;
        try
        {
            // Uses the enum's numeric value as the index, so the picker items must appear in
            // SettingsCategory declaration order.
            CompactCategoryPicker.SelectedIndex = (int)route.Category;
        }
        finally
        {
            _isSynchronizingCategory = false;
        }

        // Scrolling to the top first resets the position, so BringIntoView then starts from the
        // same place whatever was shown before.
        ContentScrollViewer.ScrollToTop();
        var target = ResolveTarget(route);
        target.BringIntoView();
        if (moveFocus)
        {
            // Deferred to Input priority, which runs after the layout and render work from the
            // visibility changes above. A panel that was collapsed a moment ago can then take
            // focus.
            Dispatcher.BeginInvoke(
                System.Windows.Threading.DispatcherPriority.Input,
                () => Keyboard.Focus(target));
        }
    }

    /// <summary>
    /// Maps a section anchor to its heading; a null or unknown anchor falls back to the category
    /// heading, and an unlisted category falls back to the Appearance heading. For example, an
    /// Updates route with anchor "scheduled-updates" resolves to AutomaticUpdatesHeading, while an
    /// Updates route with no anchor resolves to UpdatesCategoryHeading.
    /// </summary>
    private TextBlock ResolveTarget(SettingsRoute route)
        => route.SectionAnchor switch
        {
            "appearance" => AppearanceHeading,
            "language-and-translations" => LanguageHeading,
            "downloads" => DownloadsHeading,
            "installation-behavior" => InstallationHeading,
            "new-app-defaults" => NewAppDefaultsHeading,
            "installed-apps" => InstalledAppsHeading,
            "portable-apps" => PortableAppsHeading,
            "source-defaults" => SourceDefaultsHeading,
            "application-updates" => ApplicationUpdatesHeading,
            "scheduled-updates" => AutomaticUpdatesHeading,
            "application-behavior" => ApplicationBehaviorHeading,
            "windows-integration" => WindowsIntegrationHeading,
            "data-and-maintenance" => MaintenanceHeading,
            "logging-and-diagnostics" => LoggingHeading,
            "keyboard-reference" => KeyboardHeading,
            _ => route.Category switch
            {
                SettingsCategory.Downloads => DownloadsCategoryHeading,
                SettingsCategory.AppLists => AppListsCategoryHeading,
                SettingsCategory.Updates => UpdatesCategoryHeading,
                SettingsCategory.System => SystemCategoryHeading,
                SettingsCategory.DataAndDiagnostics => DataAndDiagnosticsCategoryHeading,
                _ => AppearanceCategoryHeading,
            },
        };

    /// <summary>
    /// An iterator, so nothing is built until the search loop enumerates it, and each call reads
    /// the category names and labels from resources again.
    /// </summary>
    private IEnumerable<SettingsSearchResult> CreateSearchDescriptors()
    {
        var appearance = ResourceText("Settings.Workbench.CategoryAppearance");
        var downloads = ResourceText("Settings.Workbench.CategoryDownloads");
        var appLists = ResourceText("Settings.Workbench.CategoryAppLists");
        var updates = ResourceText("Settings.Workbench.CategoryUpdates");
        var system = ResourceText("Settings.Workbench.CategorySystem");
        var dataAndDiagnostics = ResourceText("Settings.Workbench.CategoryDataDiagnostics");
        // In each entry the strings after the category are the section anchor, a setting
        // identifier and then synonyms. The synonyms are fixed strings, not resource lookups, so
        // they match the same way in every interface language.
        yield return Result("Settings.General.UiTheme", appearance, SettingsCategory.Appearance, "appearance", "theme", "theme");
        yield return Result("Settings.General.ColorMode", appearance, SettingsCategory.Appearance, "appearance", "color-mode", "dark", "light", "system");
        yield return Result("Settings.General.UiLanguage", appearance, SettingsCategory.Appearance, "language-and-translations", "ui-language", "translation", "display language");
        yield return Result("Settings.General.DownloadsLocation", downloads, SettingsCategory.Downloads, "downloads", "download-location", "folder");
        yield return Result("Settings.General.DownloadOnly", downloads, SettingsCategory.Downloads, "downloads", "install-after-download", "installer");
        yield return Result("Settings.General.DeleteAfterInstall", downloads, SettingsCategory.Downloads, "downloads", "delete-after-install");
        yield return Result("Settings.General.IncludeBetas", updates, SettingsCategory.Updates, "application-updates", "include-beta-versions", "prerelease");
        yield return Result("Settings.General.CloseBeforeInstall", downloads, SettingsCategory.Downloads, "installation-behavior", "close-process-before-install");
        yield return Result("Settings.General.StartAfterInstall", downloads, SettingsCategory.Downloads, "installation-behavior", "restart-closed-process", "reopen");
        yield return Result("Settings.General.CreateRestorePoint", downloads, SettingsCategory.Downloads, "installation-behavior", "create-system-restore-point");
        yield return Result("Settings.General.MinimizeOnInstall", downloads, SettingsCategory.Downloads, "installation-behavior", "minimize-during-install");
        yield return Result("Settings.General.AdministratorAccess", downloads, SettingsCategory.Downloads, "installation-behavior", "administrator-access", "administrator", "permission");
        yield return Result("Settings.General.PreferredInstallerLang", downloads, SettingsCategory.Downloads, "new-app-defaults", "preferred-installer-language");
        yield return Result("Settings.Workbench.SectionInstalledApps", appLists, SettingsCategory.AppLists, "installed-apps", "installed-apps-startup-scan", "scan", "cache", "store apps", "folder sizes", "silent uninstall");
        yield return Result("Settings.Workbench.SectionPortableApps", appLists, SettingsCategory.AppLists, "portable-apps", "portable-apps-location", "include paths", "exclude paths", "shortcut", "cache", "scan");
        yield return Result("Settings.Advanced.CheckAppUpdates", updates, SettingsCategory.Updates, "application-updates", "application-update-checks", "QuickInstaller update");
        yield return Result("Settings.General.AutoSelectUpdates", updates, SettingsCategory.Updates, "application-updates", "automatic-update-selection");
        yield return Result("Settings.UpdateSchedule.Schedule", updates, SettingsCategory.Updates, "scheduled-updates", "scheduled-updates", "schedule", "idle", "days", "time");
        yield return Result("Settings.Advanced.StartWithWindows", system, SettingsCategory.System, "application-behavior", "start-with-windows");
        yield return Result("Settings.Advanced.MinimizeToTray", system, SettingsCategory.System, "application-behavior", "minimize-to-tray");
        yield return Result("Settings.Advanced.NoSplash", system, SettingsCategory.System, "application-behavior", "splash-screen");
        yield return Result("Settings.Advanced.NotificationDelivery", system, SettingsCategory.System, "application-behavior", "notification-delivery", "notifications", "Windows", "QuickInstaller");
        yield return Result("Settings.Advanced.NotificationSounds", system, SettingsCategory.System, "application-behavior", "notification-sounds");
        yield return Result("Settings.Diagnostics.Toggle", dataAndDiagnostics, SettingsCategory.DataAndDiagnostics, "logging-and-diagnostics", "diagnostic-sharing", "error report", "crash", "privacy", "diagnostics");
        yield return Result("Settings.Advanced.DesktopShortcut", system, SettingsCategory.System, "windows-integration", "advanced-settings", "start menu shortcut");
        yield return Result("Settings.Advanced.ResetSettings", dataAndDiagnostics, SettingsCategory.DataAndDiagnostics, "data-and-maintenance", "advanced-settings", "cache", "partial downloads");
        yield return Result("Settings.Advanced.DisableLogging", dataAndDiagnostics, SettingsCategory.DataAndDiagnostics, "logging-and-diagnostics", "logging", "log", "diagnostics");
        yield return Result("Settings.Advanced.VerboseLogging", dataAndDiagnostics, SettingsCategory.DataAndDiagnostics, "logging-and-diagnostics", "verbose-logging");
        // Contextual entries carry no route, so clicking one takes the close-settings branch of
        // the click handler.
        yield return ContextualResult("Apps.ListDensity", appearance, "comfortable", "compact", "simple list");
        yield return ContextualResult("Apps.ShowAppIcons", appearance, "icons");
        yield return ContextualResult("Apps.SearchAppDescriptions", appearance, "search descriptions");
        yield return ContextualResult("Apps.AutoSortByUpdates", appearance, "sort updates", "updates at the top");
    }

    /// <summary>
    /// The route is built from the category, section and setting arguments, and the label is
    /// resolved through ResourceText.
    /// </summary>
    private SettingsSearchResult Result(string labelKey, string breadcrumb, SettingsCategory category, string section, string setting, params string[] synonyms)
        => new(ResourceText(labelKey), breadcrumb, new SettingsRoute(category, section, setting), synonyms);

    private SettingsSearchResult ContextualResult(string labelKey, string breadcrumb, params string[] synonyms)
        => new(ResourceText(labelKey), breadcrumb, null, synonyms);

    /// <summary>
    /// Looks up the key with an "L" prefix, so "Settings.General.UiTheme" reads resource
    /// "LSettings.General.UiTheme". A missing resource yields the key itself, so a label is never
    /// null and search still runs against the key text.
    /// </summary>
    private string ResourceText(string key)
        => TryFindResource("L" + key)?.ToString() ?? key;

    /// <summary>
    /// A null Route marks a contextual result that is reached by leaving settings rather than by
    /// navigating within them.
    /// </summary>
    private sealed record SettingsSearchResult(string Label, string Breadcrumb, SettingsRoute? Route, IReadOnlyList<string> Synonyms);
}
