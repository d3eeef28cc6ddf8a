/*
 * Backs a dialog that asks the user for the Wi-Fi network they normally use. The SSID and password
 * setters copy SSID into Name and recompute SubmitButtonEnabled, so the submit state follows the
 * input. Submit packs the entered values into a DialogOutput tagged with the submit-button
 * constant, records it and exits the app. Decline records only the decline constant and exits. The
 * base constructor runs PerformBuildSpecificOperations before this constructor sets the default
 * security type and creates the commands.
 */
using Newtonsoft.Json;
using NorvaVan.Dialog.Constants;
using NorvaVan.Dialog.Model;
using NorvaVan.Dialog.Model.IntelVPro;
using NorvaVan.Dialog.UI.Helpers;
using System;
using System.Collections.Generic;
using System.Linq;

namespace NorvaVan.Dialog.UI.Viewmodels
{
    using NorvaVan.Bamboo.Logs;

    public class VProWifiInfoViewModel : ViewmodelBase
    {
        private string _name;
        private string _ssid;
        private string _wifiPassword;
        private string _selectedSecurityType;
        private string _selectedEncryptionMethod = "CCMP";
        private bool _submitButtonEnabled;

        #region Properties

        public string WifiInfo
        {
            get
            {
                return "Your device is powered by Intel vPro AMT that enables your IT Admins to take Remote Control of your device to provide you with timely support. To help them with remote support, please configure the WiFi that you normally use. You can decline the request if you don't want to share the WiFi, in which case the device can be remotely supported only via an ethernet cable.";
            }
        }

        public string Name
        {
            get => _name;
            set
            {
                _name = value;
                OnPropertyChanged(nameof(Name));
            }
        }

        public string SSID
        {
            get => _ssid;
            set
            {
                _ssid = value;
                OnPropertyChanged(nameof(SSID));
                // Name follows SSID, so every SSID change overwrites any Name set before it.
                Name = value;
                // Runs after Name is updated, so the check sees the new SSID in both fields.
                ControlSubmitButtonVisibility();
            }
        }

        public string WifiPassword
        {
            get => _wifiPassword;
            set
            {
                _wifiPassword = value;
                OnPropertyChanged(nameof(WifiPassword));
                ControlSubmitButtonVisibility();
            }
        }

        public List<string> SecurityTypes
        {
            get
            {
                // Returns a new list on each get. The constructor takes its first entry, "WPA
                // PSK", as the default.
                return new List<string> { "WPA PSK", "WPA2 PSK" };
            }
        }

        public string SelectedSecurityType
        {
            get => _selectedSecurityType;
            set
            {
                _selectedSecurityType = value;
                OnPropertyChanged(nameof(SelectedSecurityType));
            }
        }

        public string SelectedEncryptionMethod
        {
            get => _selectedEncryptionMethod;
            set
            {
                _selectedEncryptionMethod = value;
                OnPropertyChanged(nameof(SelectedEncryptionMethod));
            }
        }

        public RelayCommand SubmitCommand { get; set; }

        public RelayCommand DeclineCommand { get; set; }

        public bool SubmitButtonEnabled
        {
            get => _submitButtonEnabled;
            set
            {
                _submitButtonEnabled = value;
                OnPropertyChanged(nameof(SubmitButtonEnabled));
            }
        }

        #endregion

        #region Constructor

        public VProWifiInfoViewModel()
        {
            // A failure is logged and swallowed, which can leave the commands null and the
            // dialog's buttons inert.
            try
            {
                Bamboo.LogInfo("Ctor");

                SelectedSecurityType = SecurityTypes.FirstOrDefault();

                InitializeRelayCommands();
            }
            catch (Exception ex)
            {
                Bamboo.LogException(ex);
            }
        }

        #endregion

        #region Initialize RelayCommands

        private void InitializeRelayCommands()
        {
            try
            {
                Bamboo.LogInfo("Initializing...");

                SubmitCommand = new RelayCommand(SubmitCommandExecuted);
                DeclineCommand = new RelayCommand(DeclineCommandExecuted);
            }
            catch (Exception ex)
            {
                Bamboo.LogException(ex);
            }
        }

        #endregion

        #region RelayCommands

        private void SubmitCommandExecuted(object obj)
        {
            try
            {
                Bamboo.LogInfo("Execute submit command");

                // Name and SSID both come from SSID, and the encryption method is fixed to "CCMP"
                // in this output.
                VProWifiInfoDialogOutput output = new VProWifiInfoDialogOutput()
                {
                    Name = SSID,
                    EncryptionMethod = "CCMP",
                    SecurityType = SelectedSecurityType,
                    SSID = SSID,
                    WifiPassword = WifiPassword,
                };
                
                #region Create Dialog Output
                
                // The result is recorded before the exit call that follows, so it exists by the
                // time the app shuts down.
                App.UpdateDialogOutput(new DialogOutput
                {
                    ClickedButton = GenericConstants.VPRO_WIFI_INFO_SUBMIT_BUTTON,
                    OutputData = output
                });
                
                #endregion

                App.ExitDialogUIApp();
            }
            catch (Exception ex)
            {
                Bamboo.LogException(ex);
            }
        }

        private void DeclineCommandExecuted(object obj)
        {
            try
            {
                Bamboo.LogInfo("Execute decline command");

                #region Create Dialog Output

                // No OutputData is attached, so a consumer tells decline from submit only by
                // ClickedButton.
                App.UpdateDialogOutput(new DialogOutput
                {
                    ClickedButton = GenericConstants.VPRO_WIFI_INFO_DECLINE_BUTTON
                });

                #endregion

                App.ExitDialogUIApp();
            }
            catch (Exception ex)
            {
                Bamboo.LogException(ex);
            }
        }

        /// <summary>
        /// Sets SubmitButtonEnabled. It is called only from the SSID and WifiPassword setters, so
        /// the button stays disabled until the user types.
        /// </summary>
        private void ControlSubmitButtonVisibility()
        {
            try
            {
                // Example: SSID "Home" with password "abc12345" (8 characters) enables submit,
                // while "abc1234" (7) or a whitespace-only value disables it. Spaces count toward
                // the length, so "  abc123  " (10) enables it.
                if (string.IsNullOrWhiteSpace(SSID) || string.IsNullOrWhiteSpace(Name) || string.IsNullOrWhiteSpace(WifiPassword) || WifiPassword.Length < 8)
                {
                    SubmitButtonEnabled = false;
                }
                else
                {
                    SubmitButtonEnabled = true;
                }
            }
            catch (Exception ex)
            {
                Bamboo.LogException(ex);
            }
        }
        #endregion

        #region Clean Up

        public override void CleanUpResources()
        {

        }

        #endregion

        #region Performs Build Operations
        /// <summary>
        /// Called from ViewmodelBase's constructor before this class's constructor body, so
        /// commands and the default security type are not set yet. It does nothing here.
        /// </summary>
        public override void PerformBuildSpecificOperations()
        {

        }

        #endregion

    }
}
