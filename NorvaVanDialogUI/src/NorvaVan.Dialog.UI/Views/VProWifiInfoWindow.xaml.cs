/*
 * Hosts a window bound to a new VProWifiInfoViewModel and puts keyboard focus in the SSID text box
 * once the window is built.
 */
using NorvaVan.Dialog.UI.Viewmodels;
using System;
using System.Windows;

namespace NorvaVan.Dialog.UI.Views
{
    using NorvaVan.Bamboo.Logs;

    /// <summary>
    /// Interaction logic for VProWifiInfoWindow.xaml
    /// </summary>
    public partial class VProWifiInfoWindow : Window
    {
        private VProWifiInfoViewModel _viewmodel;

        public VProWifiInfoWindow()
        {
            try
            {
                InitializeComponent();
                Bamboo.LogInfo($"Ctor - VProWifiInfoWindow");

                // The view model is kept in a field as well as in DataContext.
                _viewmodel = new VProWifiInfoViewModel();
                DataContext = _viewmodel;
                // Focus is requested after InitializeComponent because the text box only exists
                // from then on. Any constructor failure is logged and leaves the window partly
                // built.
                TxtBoxSSID.Focus();
            }
            catch (Exception ex)
            {
                Bamboo.LogException(ex);
            }
        }

    }
}
