/*
 * Window that displays the given message text and closes itself when its OK click handler fires.
 */
using Avalonia.Controls;
using Avalonia.Interactivity;

namespace TelmeVex
{
    public partial class AlertDialog : Window
    {
        public AlertDialog(string message)
        {
            InitializeComponent();
            MessageText.Text = message;
        }

        private void OkClick(object sender, RoutedEventArgs e)
        {
            Close();
        }
    }
}
