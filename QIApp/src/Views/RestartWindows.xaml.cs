/*
 * Builds this user control from its XAML layout, but skips loading entirely once application
 * shutdown has begun.
 */
using QI.App.Controls;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Threading;
using QI.App.UI.Controls;
using MaterialDesignThemes.Wpf;
using System.Runtime.ExceptionServices;
using QI.App.UI.Logging;
using QI.App.UI.Diagnostics;
using Microsoft.Extensions.Logging;
using QI.App.UI.ViewModels;
using Microsoft.Extensions.DependencyInjection;

namespace QI.App.Views
{
    public partial class RestartWindows : UserControl
    {
        public RestartWindows()
        {
            // After shutdown starts no XAML is loaded, so the control stays empty.
            if (App.IsAppShutdownStarted)
                return;

            // Named elements from the XAML are assigned only here, so they remain null whenever
            // the early return is taken.
            InitializeComponent();
        }



    }

}
