/*
 * Code-behind for the browse-apps grid. On construction it takes the view model from DataContext,
 * gives it the category items declared in XAML, localizes category names now and on every language
 * change, and localizes the grid's column headers. Once the grid loads, it watches the grid's row
 * scroll axis. A burst of scroll changes queues one background-priority check, which asks the view
 * model for the next batch when the last visible row is within eight rows of the end. Construction
 * failures are logged as critical startup failures, shown in an error box and rethrown.
 */
using System;
using Microsoft.Extensions.Logging;
using QI.App.UI.ViewModels;
using QI.App.UI;
using QI.App.UI.Diagnostics;
using QI.App.UI.Logging;
using QI.App.UI.Controls;
using ZalnoRia.Core.WPF;
using ZalnoRia.Core.WPF.Localization;
using QI.App.Models;
using Syncfusion.UI.Xaml.Grid;
using Syncfusion.UI.Xaml.Grid.Helpers;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;

namespace QI.App.Views
{
    /// <summary>
    /// Interaction logic for BrowseAppsView.xaml
    /// </summary>
    public partial class BrowseAppsView : UserControl
    {
        /// <summary>
        /// Set only in the constructor; stays null when DataContext is not a BrowseAppsViewModel,
        /// and then LocalizeCategoryNames and CheckNearEnd do nothing.
        /// </summary>
        private BrowseAppsViewModel _viewModel;

        /// <summary>
        /// How close to the last row the last visible row may get before the next batch is
        /// requested.
        /// </summary>
        private const int NextBatchThresholdRows = 8;
        /// <summary>
        /// The axis currently observed, kept so a later attach can unhook the old handler first.
        /// </summary>
        private Syncfusion.UI.Xaml.ScrollAxis.ScrollAxisBase _scrollRows;
        /// <summary>
        /// True while a CheckNearEnd call is queued, so many Changed events post only one check.
        /// </summary>
        private bool _nearEndCheckPending;

        public BrowseAppsView()
        {
            // During shutdown InitializeComponent is skipped, so the named elements stay unset.
            if (App.IsAppShutdownStarted)
            {
                return;
            }

            try
            {
                InitializeComponent();

                // Read right after InitializeComponent, so only a DataContext present at that
                // moment is found; without one, all later setup is skipped.
                _viewModel = DataContext as BrowseAppsViewModel;
                if (_viewModel == null)
                {
                    return;
                }

                // Only SWCategoryModel items from the list's XAML-declared source are passed on.
                _viewModel.Categories = CategoriesList.Items.SourceCollection.OfType<SWCategoryModel>().ToList();
                _viewModel.InitViewCategories();

                LocalizeCategoryNames();
                Loc.LanguageChanged += (_, _) => LocalizeCategoryNames();

                AppsGrid.LocalizeHeaders(new Dictionary<string, string>
                {
                    ["SelectedLanguageName"] = "Apps.Column.Language",
                    ["SelectedPlatformType"] = "Apps.Column.Platform",
                    ["SWStatus.Status"] = "Apps.Column.Status",
                    ["Publisher"] = "Apps.Column.Publisher",
                    ["SelectedInstall.DownloadSize"] = "Apps.Column.Size",
                    ["Category"] = "BrowseApps.Column.Category",
                    ["LicenseType"] = "BrowseApps.Column.License",
                });

                // The visual container and its scroll axis are looked up on Loaded rather than
                // here; repeated Loaded calls for the same axis are ignored.
                AppsGrid.Loaded += (_, _) => AttachScrollObserver();
            }
            catch (Exception ex)
            {
                // Falls back to a factory-made logger when the failure came before the view model
                // was obtained.
                var logger = _viewModel?.Logger ?? LogHelper.LoggerFactory.CreateLogger<BrowseAppsView>();
                using (logger.BeginScope(DiagnosticLogScope.Defer()))
                {
                    OccurrenceLogger.TryLogOccurrence(
                        logger,
                        FailureOccurrence.For(ex),
                        LogLevel.Critical,
                        QuickInstallerEventIds.StartupFailure,
                        ex,
                        "Error initializing BrowseAppsView before showing the startup error dialog.");

                    MessageBoxExtensions.ShowErrorMessageBox(ex);
                    // Rethrown after logging and showing the dialog, so construction still fails
                    // for the caller.
                    throw;
                }
            }
        }

        /// <summary>
        /// Maps SoftwareCategoryId to a localization key; categories with ids not listed keep their
        /// existing name.
        /// </summary>
        private static readonly Dictionary<int, string> _categoryLocKeys = new()
        {
            [19] = "BrowseApps.Category.Maintenance",
            [2] = "BrowseApps.Category.Media",
            [9] = "BrowseApps.Category.MediaTools",
            [75] = "BrowseApps.Category.TuneUp",
            [3] = "BrowseApps.Category.Internet",
            [4] = "BrowseApps.Category.InternetBrowsers",
            [1] = "BrowseApps.Category.Graphics",
            [14] = "BrowseApps.Category.Security",
            [6] = "BrowseApps.Category.FileArchivers",
            [20] = "BrowseApps.Category.FileTools",
            [13] = "BrowseApps.Category.Sharing",
            [5] = "BrowseApps.Category.Productivity",
            [7] = "BrowseApps.Category.Utilities",
            [8] = "BrowseApps.Category.Hardware",
            [10] = "BrowseApps.Category.Documents",
            [11] = "BrowseApps.Category.Messaging",
            [15] = "BrowseApps.Category.Gaming",
            [16] = "BrowseApps.Category.Miscellaneous",
            [12] = "BrowseApps.Category.Development",
            [18] = "BrowseApps.Category.Runtimes",
            [17] = "BrowseApps.Category.Redistributions",
        };

        private void LocalizeCategoryNames()
        {
            if (_viewModel?.Categories == null)
            {
                return;
            }

            foreach (var cat in _viewModel.Categories)
            {
                if (_categoryLocKeys.TryGetValue(cat.SoftwareCategoryId, out var key))
                {
                    cat.CategoryName = Loc.Get(key);
                }
            }
        }

        private void AttachScrollObserver()
        {
            var scrollRows = GridHelper.GetVisualContainer(AppsGrid)?.ScrollRows;
            // Returns early when no container exists yet or this axis is already observed, which
            // prevents a double subscription.
            if (scrollRows == null || scrollRows == _scrollRows)
            {
                return;
            }

            if (_scrollRows != null)
            {
                _scrollRows.Changed -= OnScrollRowsChanged;
            }

            _scrollRows = scrollRows;
            _scrollRows.Changed += OnScrollRowsChanged;
        }

        // Post to Background rather than synchronously inside Changed: reentering a virtualizing
        // panel while it is still updating its children can fault layout.
        private void OnScrollRowsChanged(object sender, EventArgs e)
        {
            if (_nearEndCheckPending)
            {
                return;
            }

            _nearEndCheckPending = true;
            Dispatcher.BeginInvoke(System.Windows.Threading.DispatcherPriority.Background, new Action(CheckNearEnd));
        }

        private void CheckNearEnd()
        {
            // Cleared first, so changes arriving after this point can queue a fresh check.
            _nearEndCheckPending = false;

            // With no more than one line there is nothing to page through.
            if (_scrollRows == null || _viewModel == null || _scrollRows.LineCount <= 1)
            {
                return;
            }

            // Example: LineCount 100 gives 100 - 1 - 8 = 91, so a last visible index of 91 or more
            // requests the next batch.
            if (_scrollRows.LastBodyVisibleLineIndex >= _scrollRows.LineCount - 1 - NextBatchThresholdRows)
            {
                _viewModel.RequestNextBatch();
            }
        }

        private void GridHamburgerButton_Click(object sender, RoutedEventArgs e)
        {
            // The menu comes from the grid's resources; if it is missing or is not a ContextMenu,
            // the click does nothing.
            if (AppsGrid.FindResource("GridHeaderHamburgerMenu") is not ContextMenu hamburgerMenu)
            {
                return;
            }

            hamburgerMenu.PlacementTarget = sender as Button;
            hamburgerMenu.IsOpen = true;
        }

        private void PopupBox_LostFocus(object sender, RoutedEventArgs e)
        {
            // Re-reads DataContext through the interface rather than using the cached field.
            if (DataContext is not IBrowseAppsViewModel viewModel)
            {
                return;
            }
            viewModel.IsImportPopupOpen = false;
        }
    }
}
