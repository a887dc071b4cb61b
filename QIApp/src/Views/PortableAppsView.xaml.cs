/*
 * Builds the portable apps view by loading its markup and pairing grid column keys with
 * localization keys for their headers. A startup failure is logged as critical, shown in an error
 * dialog, then rethrown.
 */
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;
using QI.App.Controls;
using QI.App.UI.Controls;
using QI.App.UI.Diagnostics;
using QI.App.UI.Logging;
using QI.App.UI.ViewModels;
using System;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Threading;

namespace QI.App.Views
{
    public partial class PortableAppsView : UserControl
    {
        public PortableAppsView()
        {
            // Once app shutdown has begun, the constructor returns before loading markup, leaving
            // the control empty.
            if (App.IsAppShutdownStarted)
                return;

            try
            {
                InitializeComponent();

                // Each entry pairs a column key with the localization key for that column's
                // header.
                AppsGrid.LocalizeHeaders(new Dictionary<string, string>
                {
                    ["DisplayVersionFull"] = "Common.Version",
                    ["UpdateVersion"] = "Apps.Column.LatestUpdate",
                    ["SWStatus.Status"] = "Apps.Column.Status",
                    ["Platform"] = "Apps.Column.Platform",
                    ["DisplayPublisher"] = "Apps.Column.Publisher",
                    ["AppSettings.LastUpdated"] = "Apps.Column.LastUpdated",
                    ["InstallDateTime"] = "Apps.Column.InstallDate",
                    ["AppSize"] = "Apps.Column.Size",
                    ["LanguageName"] = "Apps.Column.Language",
                    ["InstallExecutable"] = "Apps.Column.Executable",
                });
            }
            catch (Exception startupEx)
            {
                var logger = LogHelper.LoggerFactory.CreateLogger<PortableAppsView>();
                // The using declaration disposes this scope when the catch block is left by the
                // rethrow.
                using var deferredDiagnosticLogScope = logger.BeginScope(DiagnosticLogScope.Defer());
                OccurrenceLogger.TryLogOccurrence(logger, FailureOccurrence.For(startupEx), LogLevel.Critical, QuickInstallerEventIds.StartupFailure, startupEx,
                    "Error initializing PortableAppsView before showing the startup error dialog.");

                ZalnoRia.Core.WPF.MessageBoxExtensions.ShowErrorMessageBox(startupEx, true, null);
                // A bare throw keeps the original stack trace and passes the failure on to whoever
                // is creating the view.
                throw;
            }
        }

        /// <summary>
        /// Opens the context menu of the element that raised the click; a sender that is not a
        /// FrameworkElement is ignored.
        /// </summary>
        void ContextMenuButton_Click(object sender, RoutedEventArgs e)
        {
            if (sender is FrameworkElement fe)
                fe.PopupContextMenu();

        }
    }

}
