/*
 * Shows the DAC information view model's details and copies a row's value to the clipboard when
 * that row's copy button is clicked.
 */
using NorvaVan.Dialog.UI.Helpers;
using NorvaVan.Dialog.UI.Viewmodels;
using System.Windows;

namespace NorvaVan.Dialog.UI.Views
{
    /// <summary>
    /// Interaction logic for DACInfoViewWindow.xaml
    /// </summary>
    public partial class DACInfoViewWindow : Window
    {
        public DACInfoViewWindow()
        {
            InitializeComponent();
            DataContext = new DACInfoViewModel();
        }

        private void CopyButton_Click(object sender, RoutedEventArgs e)
        {
            // The button takes its row's ConfigItem as its DataContext. Empty or null values are
            // not copied.
            if ((sender as FrameworkElement)?.DataContext is ConfigItem item && !string.IsNullOrEmpty(item.Value))
            {
                Clipboard.SetText(item.Value);
            }
        }
    }
}
