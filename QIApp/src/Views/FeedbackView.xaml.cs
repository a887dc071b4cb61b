/*
 * Code-behind for the feedback view, which loads its XAML content unless application shutdown has
 * already started.
 */
using QI.App.UI;
using System.Windows.Controls;

namespace QI.App.Views
{
    /// <summary>
    /// Interaction logic for FeedbackView.xaml
    /// </summary>
    public partial class FeedbackView : UserControl
    {
        public FeedbackView()
        {
            if (App.IsAppShutdownStarted)
            {
                return;
            }

            InitializeComponent();
        }
    }
}
