/*
 * Modal EULA window; Accept sets DialogResult to true, which closes the window and ends the
 * ShowDialog call.
 */
using System.Windows;

namespace QI.App.Views
{
    public partial class ClientEulaWindow : Window
    {
        public ClientEulaWindow()
        {
            InitializeComponent();
        }

        private void Accept_OnClick(object sender, RoutedEventArgs e)
        {
            DialogResult = true;
        }
    }
}
