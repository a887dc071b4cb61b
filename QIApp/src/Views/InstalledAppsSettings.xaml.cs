/*
 * Code-behind for the installed apps settings control; only loads markup.
 */
using System.Windows.Controls;

namespace QI.App.Views
{
    public partial class InstalledAppsSettings : UserControl
    {
        public InstalledAppsSettings()
        {
            InitializeComponent();
        }
    }
}
