using NorvaVan.Bamboo.Logs;
using NorvaVan.Dialog.Helpers;
using NorvaVan.Dialog.Model;
using NorvaVan.Dialog.UI.Helpers;
using NorvaVan.Dialog.UI.UserControls;
using System;
using System.Collections.ObjectModel;
using System.Timers;
using System.Windows.Input;

namespace NorvaVan.Dialog.UI.Viewmodels
{
    using Bamboo = NorvaVan.Bamboo.Logs.Bamboo;

    /// <summary>
    /// ViewModel for the DAC Info dialog View.
    /// Handles view logic and state for displaying device access control information
    /// and managing the dialog interaction lifecycle.
    /// </summary>
    public class DACInfoViewModel : ViewmodelBase
    {
        #region Properties

        // ==================== Public Properties ====================

        /// <summary>
        /// Display text for the OK/Done button.
        /// </summary>
        public string OkButton { get; set; }

        /// <summary>
        /// Label text for the device name key.
        /// </summary>
        public string DeviceName { get; set; }

        /// <summary>
        /// Value text for the device name.
        /// </summary>
        public string DeviceNameValue { get; set; }

        /// <summary>
        /// Label text for the device class key.
        /// </summary>
        public string DeviceClass { get; set; }

        /// <summary>
        /// Value text for the device class.
        /// </summary>
        public string DeviceClassValue { get; set; }

        /// <summary>
        /// Label text for the device instance ID key.
        /// </summary>
        public string DeviceInstanceID { get; set; }

        /// <summary>
        /// Value text for the device instance ID.
        /// </summary>
        public string DeviceInstanceIDValue { get; set; }

        /// <summary>
        /// Title text displayed at the top of the dialog.
        /// </summary>
        public string Title { get; set; }

        /// <summary>
        /// Descriptive header text.
        /// </summary>
        public string Header { get; set; }

        /// <summary>
        /// Informational message shown in the message banner.
        /// </summary>
        public string Message { get; set; }

        /// <summary>
        /// Flag indicating whether to show the 'More Info' hyperlink button on the banner.
        /// </summary>
        public bool ShouldDisplayMoreInfoButton { get; set; }

        /// <summary>
        /// URL to redirect to when clicking the 'More Info' link button.
        /// </summary>
        public string MoreInfoUrl { get; set; }

        // ==================== Commands ====================

        /// <summary>
        /// Command executed when the user clicks the primary action button.
        /// </summary>
        public ICommand OkBtn { get; set; }

        // ==================== Private Fields ====================

        private Timer _autoCloseTimer;

        #endregion

        #region Public Methods

        /// <summary>
        /// Initializes a new instance of the <see cref="DACInfoViewModel"/> class.
        /// Sets up the primary action command and fetches the input policy configuration.
        /// </summary>
        public DACInfoViewModel()
        {
            OkBtn = new RelayCommand(OkBtn_Click);
            // The plain auto-properties raise no change notification. They must be filled here,
            // before the view binds, or the view will not show them.
            FetchInputPolicy();
        }
        #endregion

        #region UI Controls

        // ==================== Messaging Banner Properties ====================

        NorvaVan.Dialog.UI.UserControls.MessageBannerUC _messageBannerControl = null;
        public NorvaVan.Dialog.UI.UserControls.MessageBannerUC MessageBannerControl
        {
            get { return _messageBannerControl; }
            set
            {
                _messageBannerControl = value;
                // Raising the change lets the view swap or drop the banner when it is replaced or
                // cleared.
                OnPropertyChanged("MessageBannerControl");
            }
        }
        #endregion

        private ObservableCollection<ConfigSection> _configSections;
        public ObservableCollection<ConfigSection> ConfigSections
        {
            get => _configSections;
            set
            {
                _configSections = value;
                OnPropertyChanged(nameof(ConfigSections));
            }
        }
        #region Private Methods

        // ==================== Event Handlers ====================

        /// <summary>
        /// Handles the OK button click or the execution of the OkBtn command.
        /// </summary>
        /// <param name="obj">The command parameter.</param>
        private void OkBtn_Click(object obj)
        {
            try
            {
                Bamboo.LogInfo("Execute ok command");

                // The timer is torn down before exiting so it cannot start a second exit.
                DestroyAutoCloseTimer();
                App.ExitDialogUIApp();
            }
            catch (Exception e)
            {
                Bamboo.LogException(e);
            }
        }

        // ==================== Policy Handling ====================

        /// <summary>
        /// Fetches the input policy configuration data deserialized from the dialog JSON structure.
        /// Populates display values for the title, buttons, messages, and hyperlink visibility,
        /// builds the device details list, shows the message banner and starts the auto-close timer.
        /// </summary>
        /// <returns>True if the input data was successfully loaded and parsed; false otherwise.</returns>
        private bool FetchInputPolicy()
        {
            bool result = false;
            try
            {
                var dialogInfo = App.DialogTypeDetails;
                if (dialogInfo != null)
                {
                    // Any failure while parsing or converting drops to the catch and returns
                    // false. Properties assigned before the failing line keep their values.
                    var inputData = GenericHelper.JsonDeserializeObject<dynamic>(dialogInfo.InputData);

                    Title = Convert.ToString(inputData.Title);
                    OkButton = Convert.ToString(inputData.OkButton);
                    DeviceName = Convert.ToString(inputData.DeviceName);
                    DeviceClass = Convert.ToString(inputData.DeviceClass);
                    DeviceInstanceID = Convert.ToString(inputData.DeviceInstanceID);
                    Header = Convert.ToString(inputData.Header);
                    Message = Convert.ToString(inputData.Message);
                    DeviceNameValue = Convert.ToString(inputData.DeviceNameValue);
                    DeviceClassValue = Convert.ToString(inputData.DeviceClassValue);
                    DeviceInstanceIDValue = Convert.ToString(inputData.DeviceInstanceIDValue);
                    // Convert.ToBoolean returns false for a null value, so an absent flag hides
                    // the 'More Info' button.
                    ShouldDisplayMoreInfoButton = Convert.ToBoolean(inputData.ShouldDisplayMoreInfoButton);
                    MoreInfoUrl = Convert.ToString(inputData.MoreInfoUrl);

                    result = true;
                }
                // This runs even when DialogTypeDetails is null. The three rows are then built
                // from unset labels and values, and the method still returns false.
                ConfigSections = new ObservableCollection<ConfigSection>
                {
                    new ConfigSection
                    {
                        Items = new ObservableCollection<ConfigItem>
                        {
                            new ConfigItem { Key = DeviceName, Value = DeviceNameValue, Background = System.Windows.Media.Brushes.WhiteSmoke, ShowCopyButton = false },
                            new ConfigItem { Key = DeviceClass, Value = DeviceClassValue, ShowCopyButton = false },
                            new ConfigItem { Key = DeviceInstanceID, Value = DeviceInstanceIDValue, Background = System.Windows.Media.Brushes.WhiteSmoke, ShowCopyButton = true }
                        }
                    }
                };

                // The banner is always shown as information, not failure, with MoreInfoUrl as its
                // link.
                ShowMessageBanner(Message, false, true, MoreInfoUrl);
                // StartAutoCloseTimer only builds a timer when none exists, so the old one is
                // destroyed first. That restarts the countdown at a full 30 seconds instead of
                // keeping a partly elapsed one.
                DestroyAutoCloseTimer();
                StartAutoCloseTimer();
            }
            catch (Exception e)
            {
                result = false;
                Bamboo.LogException(e);
            }
            return result;
        }

        #endregion
        public void ShowMessageBanner(string message, bool isFailure, bool isInfo, string url)
        {
            
            if (MessageBannerControl != null)
            {
                // Reusing the existing control keeps its MessageBannerClosed subscription, so no
                // new handler is attached.
                MessageBannerControl.RefreshUIWithNewMessage(message, isFailure, false, false, isInfo, url);
            }
            else
            {
                //Info banner
                MessageBannerControl = new MessageBannerUC(message, isFailure, false, false,isInfo,url);
                // Removing before adding keeps exactly one subscription if this path runs again on
                // the same control.
                MessageBannerControl.MessageBannerClosed -= MessageBannerClosed;
                MessageBannerControl.MessageBannerClosed += MessageBannerClosed;
            }
           
        }

        private void MessageBannerClosed(object sender, EventArgs e)
        {
            try
            {
                // Closing the banner also cancels the auto-close. After that, the dialog stays
                // open until OK is pressed.
                DestroyAutoCloseTimer();
                // Clearing the reference makes the next ShowMessageBanner build a new control and
                // subscribe to it.
                MessageBannerControl = null;
            }
            catch (System.Exception e1)
            {
                Bamboo.LogException(e1);
            }
        }

        #region Viewmodel Full extended methods

        /// <summary>
        /// Cleans up any resources used by the view model.
        /// </summary>
        public override void CleanUpResources()
        {
        }

        /// <summary>
        /// Performs build-specific operations.
        /// </summary>
        public override void PerformBuildSpecificOperations()
        {
        }
        #endregion

        #region Automatically close
        // 30s to close the dialog automatically
        /// <summary>
        /// Initializes and starts the automatic close timer.
        /// Automatically executes <c>App.ExitDialogUIApp()</c> if the user doesn't interact
        /// with the dialog within the timeout period (30 seconds).
        /// </summary>
        void StartAutoCloseTimer()
        {
            try
            {
                if (_autoCloseTimer == null)
                {
                    _autoCloseTimer = new Timer();
                    TimeSpan maxDurationForAutoCloseTimer = TimeSpan.FromSeconds(30);
                    // 30 seconds is 30000 ms. AutoReset keeps its default of true, so Elapsed
                    // repeats every 30 s until the timer is stopped.
                    _autoCloseTimer.Interval = maxDurationForAutoCloseTimer.TotalMilliseconds;
                    // The handler is removed before adding so it is attached exactly once.
                    _autoCloseTimer.Elapsed -= TimerFired;
                    _autoCloseTimer.Elapsed += TimerFired;
                    _autoCloseTimer.Start();
                }
            }
            catch (System.Exception e)
            {
                Bamboo.LogException(e);
            }
        }

        /// <summary>
        /// Handles the timer tick event and automatically closes the dialog.
        /// Called when the <see cref="_autoCloseTimer"/> elapses.
        /// </summary>
        /// <param name="sender">The timer instance that raised the event.</param>
        /// <param name="e">The event arguments containing the elapsed time information.</param>
        void TimerFired(object sender, ElapsedEventArgs e)
        {
            try
            {
                Bamboo.LogInfo("Closing dialog when autoclose hits ");
                App.ExitDialogUIApp();
            }
            catch (System.Exception e1)
            {
                Bamboo.LogException(e1);
            }
        }

        /// <summary>
        /// Stops and destroys the configured auto-close timer instance if it exists.
        /// Also unsubscribes the <see cref="TimerFired"/> event handler.
        /// </summary>
        void DestroyAutoCloseTimer()
        {
            try
            {
                if (_autoCloseTimer != null)
                {
                    // Unsubscribing first means a tick raised after this point no longer reaches
                    // TimerFired.
                    _autoCloseTimer.Elapsed -= TimerFired;
                    _autoCloseTimer.Stop();
                    _autoCloseTimer?.Dispose();
                    // A null field is the signal StartAutoCloseTimer uses to create a fresh timer.
                    _autoCloseTimer = null;
                }
            }
            catch (System.Exception e)
            {
                Bamboo.LogException(e);
            }
        }
        #endregion
    }
}
