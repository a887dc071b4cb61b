/*
 * Code-behind for the portable apps settings control; only loads markup.
 */
using System.Windows.Controls;

namespace QI.App.Views
{
    public partial class PortableAppsSettings : UserControl
    {
        public PortableAppsSettings()
        {
            InitializeComponent();
        }
    }
}
