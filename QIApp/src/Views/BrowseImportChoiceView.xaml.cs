/*
 * Code-behind for the import-choice view that only loads its XAML-defined content.
 */
using System.Windows.Controls;
using CommunityToolkit.Mvvm.ComponentModel;

namespace QI.App.Views
{
    /// <summary>
    /// Interaction logic for BrowseImportChoiceView.xaml
    /// </summary>
    public partial class BrowseImportChoiceView : UserControl
    {
        public BrowseImportChoiceView()
        {
            InitializeComponent();
        }
    }
}
