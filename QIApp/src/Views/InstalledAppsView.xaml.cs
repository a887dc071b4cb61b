/*
 * Code-behind for the installed-apps grid. Once the XAML loads, column headers are localized by
 * mapping column names to localization keys; all of this is skipped if the app is already shutting
 * down. A button click pops up a context menu for the clicked element. When a row's context menu
 * opens, the row's InstalledAppViewModel refreshes its process-related menu state, so the menu
 * reflects the current state.
 */
using QI.App.Controls;
using QI.App.UI.ViewModels;
using Syncfusion.UI.Xaml.Grid;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;

namespace QI.App.Views
{
    /// <summary>
    /// Interaction logic for InstalledAppsView.xaml
    /// </summary>
    public partial class InstalledAppsView : UserControl
    {
        public InstalledAppsView()
        {
            if (App.IsAppShutdownStarted)
            {
                return;
            }

            InitializeComponent();

            // Keys are column mapping names and values are localization keys.
            AppsGrid.LocalizeHeaders(new Dictionary<string, string>
            {
                ["DisplayVersionFull"] = "Common.Version",
                ["AppExecVersion"] = "Apps.Column.ExecVersion",
                ["UpdateVersion"] = "Apps.Column.LatestUpdate",
                ["SWStatus.Status"] = "Apps.Column.Status",
                ["Platform"] = "Apps.Column.Platform",
                ["AppPublisher"] = "Apps.Column.Publisher",
                ["InstallDateTime"] = "Apps.Column.InstallDate",
                ["AppSettings.LastUpdated"] = "Apps.Column.LastUpdated",
                ["AppSize"] = "Apps.Column.Size",
                ["LanguageName"] = "Apps.Column.Language",
                ["InstallLocation"] = "Apps.Column.Location",
            });
        }

        private void ContextMenuButton_Click(object sender, RoutedEventArgs e)
        {
            if (sender is FrameworkElement button)
            {
                button.PopupContextMenu();
            }
        }

        private void RowContextMenu_Opened(object sender, RoutedEventArgs e)
        {
            if (sender is not ContextMenu contextMenu)
            {
                return;
            }

            // The row comes from the grid's context-menu info when present, otherwise from the
            // DataContext of the element the menu is placed on; rows of other types are ignored.
            var record = (contextMenu.DataContext as GridRecordContextMenuInfo)?.Record
                ?? (contextMenu.PlacementTarget as FrameworkElement)?.DataContext;
            if (record is InstalledAppViewModel app)
            {
                app.RefreshProcessMenuState();
            }
        }
    }
}
