/*
 * A modal picker over DeviceManager.Generators in which OK is enabled only while an item is
 * selected. The caller reads SelectedDevice only after ShowDialog returns true.
 */
using System.Windows;
using Generators.Device;

namespace Calibrator
{
    /// <summary>
    /// Interaction logic for DeviceSelectDialog.xaml
    /// </summary>
    public partial class DeviceSelectDialog
    {
        public DeviceSelectDialog()
        {
            InitializeComponent();
            // Owned by the main window, so it stays above it.
            Owner = Application.Current.MainWindow;
            ListBox.ItemsSource = App.CurrentApp.DeviceManager.Generators;
        }

        public Generator SelectedDevice()
        {
            // Returns null when nothing is selected, because of the as cast.
            return ListBox.SelectedItem as Generator;
        }

        // ReSharper disable InconsistentNaming
        private void ButtonOk_OnClick(object sender, RoutedEventArgs e)
        {
            DialogResult = true;
            Close();
        }

        private void ButtonCancel_OnClick(object sender, RoutedEventArgs e)
        {
            // DialogResult is left unset, so ShowDialog returns false.
            Close();
        }

        private void ListBox_OnSelectionChanged(object sender, System.Windows.Controls.SelectionChangedEventArgs e)
        {
            ButtonOk.IsEnabled = ListBox.SelectedItem != null;
        }
        // ReSharper restore InconsistentNaming
    }
}
