/*
 * Builds the OS upgrade alert window's controls and binds them to a new OSUpgradeAlertViewModel.
 */
using NorvaVan.Dialog.UI.Viewmodels;
using System.Windows;

namespace NorvaVan.Dialog.UI.Views
{
    /// <summary>
    /// Interaction logic for OSUpgradeAlertWindow.xaml
    /// </summary>
    public partial class OSUpgradeAlertWindow : Window
    {
        public OSUpgradeAlertWindow()
        {
            InitializeComponent();
            DataContext = new OSUpgradeAlertViewModel();
        }
    }
}
