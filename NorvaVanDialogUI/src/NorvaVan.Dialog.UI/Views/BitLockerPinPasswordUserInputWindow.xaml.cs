using NorvaVan.Dialog.UI.Viewmodels;
using System.Windows;

namespace NorvaVan.Dialog.UI.Views
{
    /// <summary>
    /// Interaction logic for BitLockerPinPasswordUserInputWindow.xaml
    /// </summary>
    public partial class BitLockerPinPasswordUserInputWindow : Window
    {
        /// <summary>
        /// The window keeps one viewmodel for its whole life, and the PasswordChanged handlers
        /// below write into the same instance that the bindings read.
        /// </summary>
        private readonly BitLockerPinPasswordUserInputViewModel _viewmodel = new BitLockerPinPasswordUserInputViewModel();

        public BitLockerPinPasswordUserInputWindow()
        {
            InitializeComponent();
            DataContext = _viewmodel;
        }

        // A PasswordBox does not bind its password: hand it to the viewmodel
        private void PinBox_PasswordChanged(object sender, RoutedEventArgs e) => _viewmodel.TxtDevicePinPassword = PinBox.Password;

        /// <summary>
        /// As with the PIN box, every change copies the whole current password into the viewmodel.
        /// </summary>
        private void PasswordBox_PasswordChanged(object sender, RoutedEventArgs e) => _viewmodel.TxtDevicePassword = PasswordBox.Password;
    }
}
