/*
 * Displays an error message and a detail text in a window that closes when its button is clicked.
 */
using System.Windows;


namespace Generators.View
{
    public partial class ErrorDialog : Window
    {
        public ErrorDialog()
        {
            InitializeComponent();
            
            var mainWindow = Application.Current.MainWindow;
            // A visible main window becomes the owner; without one, the dialog has nothing to
            // attach to and is centered on the screen instead.
            if (mainWindow != null && mainWindow.IsVisible)
            {
                Owner = mainWindow;
                return;
            }
            
            WindowStartupLocation = WindowStartupLocation.CenterScreen;
        }

        public string Text
        {
            set { TextBox.Text = value; }
        }

        public string Message
        {
            set { MessageBlock.Text = value; }
        }

        private void ButtonBase_OnClick(object sender, RoutedEventArgs e)
        {
            Close();
        }
    }
}
