/*
 * Code-behind for the release notes control; it only loads its markup.
 */
using System.Windows;
using System.Windows.Controls;

namespace QI.App.Views
{
    public partial class ReleaseNotesView : UserControl
    {
        public ReleaseNotesView()
        {
            InitializeComponent();
        }


    }
}
