/*
 * Code-behind for the diagnostic consent view, which only loads its XAML content.
 */
using System.Windows.Controls;
using CommunityToolkit.Mvvm.ComponentModel;

namespace QI.App.Views
{
    public partial class DiagnosticConsentView : UserControl
    {
        public DiagnosticConsentView()
        {
            InitializeComponent();
        }
    }
}
