/*
 * View model for an OS upgrade alert dialog. On construction it reads the dialog's input JSON into
 * display strings and a defer flag, then starts a two-minute auto-close timer. The close button,
 * the install-later button or the timer ends the dialog by writing a DialogOutput and exiting the
 * app. An Interlocked exchange on a shared flag lets only the first of the three write output.
 * Close and timeout report false with the close constant, while install-later reports true and is
 * enabled only when deferral is allowed.
 */
using System;
using System.Timers;
using System.Windows.Input;
using NorvaVan.Bamboo;
using NorvaVan.Bamboo.Logs;
using NorvaVan.Dialog.Constants;
using NorvaVan.Dialog.Helpers;
using NorvaVan.Dialog.Model;
using NorvaVan.Dialog.Model.Inputs;
using NorvaVan.Dialog.UI.Helpers;

namespace NorvaVan.Dialog.UI.Viewmodels
{
    public class OSUpgradeAlertViewModel : ViewmodelBase
    {
        #region Variables

        //autoclosetimer
        private Timer _autoCloseTimer;
        // Set by the first of the buttons and the timer: only it writes the output
        private int _outputWritten;

        public string CloseButton { get; set; }
        public string InstallLaterButton { get; set; }
        public string OSUpgradeTitle { get; set; }
        public string OSUpgradeAlertMessage { get; set; }
        public string AgentVersion { get; set; }
        public string OSUpgradeNote { get; set; }

        /// <summary>
        /// Backing store for CanDeferUpgrade. Writing it directly, as FetchInputPolicy does, raises
        /// no change notification.
        /// </summary>
        public bool _CanDeferUpgrade { get; set; }

        public ICommand CancelBtn { get; set; }
        public ICommand SubmitBtn { get; set; }
        public string UpgradeNotification { get; set; }
        public string UpgradePopupTitle { get; set; }
        public string AgenVersionText { get; set; }

        #endregion

        #region Constructor

        public OSUpgradeAlertViewModel()
        {
            CancelBtn = new RelayCommand(CancelBtn_Click, null);
            // Install-later is enabled through CanSubmitBtn, which mirrors CanDeferUpgrade, so the
            // button is disabled when the input forbids deferral.
            SubmitBtn = new RelayCommand(SubmitBtn_Click, CanSubmitBtn);
            // Runs inside the constructor, so the auto-close countdown begins as soon as the view
            // model is built.
            FetchInputPolicy();
        }

        #endregion

        #region Properties

        public bool CanDeferUpgrade
        {
            get => _CanDeferUpgrade;
            set
            {
                _CanDeferUpgrade = value;
                OnPropertyChanged("CanDeferUpgrade");
            }
        }

        #endregion

        #region private methods

        /// <summary>
        /// Returns true only when App.DialogTypeDetails is a DialogInfo and every field converts.
        /// Otherwise it returns false, and any exception is logged rather than thrown.
        /// </summary>
        private bool FetchInputPolicy()
        {
            var ret = false;

            try
            {
                if (App.DialogTypeDetails is DialogInfo inputDetails)
                {
                    var input = GenericHelper.JsonDeserializeObject<dynamic>(inputDetails.InputData);
                    OSUpgradeTitle = Convert.ToString(input.OSUpgradeTitle);
                    CloseButton = Convert.ToString(input.CloseButton);
                    InstallLaterButton = Convert.ToString(input.InstallLaterButton);
                    OSUpgradeAlertMessage = Convert.ToString(input.OSUpgradeAlertMessage);
                    // Sets the backing field rather than the property, so no PropertyChanged is
                    // raised during construction.
                    _CanDeferUpgrade = Convert.ToBoolean(input.CanDeferUpgrade);
                    AgentVersion = Convert.ToString(input.AgentVersion);
                    OSUpgradeNote = Convert.ToString(input.OSUpgradeNote);
                    UpgradeNotification = Convert.ToString(input.UpgradeNotification);
                    UpgradePopupTitle = Convert.ToString(input.UpgradePopupTitle);
                    AgenVersionText = Convert.ToString(input.AgenVersionText);

                    // The timer starts only after a successful parse, so input that fails to parse
                    // leaves the dialog with no auto-close.
                    StartTimer();
                    ret = true;
                }
            }
            catch (Exception ex)
            {
                ret = false;
                ex.LogException();
            }

            return ret;
        }

        private bool CanSubmitBtn(object arg) => CanDeferUpgrade;

        #endregion

        #region Command_Events

        private void CancelBtn_Click(object obj)
        {
            try
            {
                // The timer is torn down before the flag check, so a later tick is unsubscribed.
                // Exchange returns the previous value: the first caller sees 0 and proceeds, and
                // any later click or timer tick sees 1 and returns.
                DestroyTimer();
                if (System.Threading.Interlocked.Exchange(ref _outputWritten, 1) == 1) return;
                "Execute ok command".LogInfo();

                var outputData = new ResultOutput<bool>(false);
                App.UpdateDialogOutput(new DialogOutput()
                {
                    ClickedButton = GenericConstants.OSUPGRADE_CLOSE,
                    OutputData = outputData
                });

                App.ExitDialogUIApp();
            }
            catch (Exception ex)
            {
                ex.LogException();
            }
        }

        private void SubmitBtn_Click(object obj)
        {
            try
            {
                DestroyTimer();
                if (System.Threading.Interlocked.Exchange(ref _outputWritten, 1) == 1) return;
                "Execute InstallLater command".LogInfo();

                // True marks a deferred install, as opposed to the false written on close or
                // timeout.
                var outputData = new ResultOutput<bool>(true);
                App.UpdateDialogOutput(new DialogOutput()
                {
                    ClickedButton = GenericConstants.OSUPGRADE_INSTALL_LATER,
                    OutputData = outputData
                });

                App.ExitDialogUIApp();
            }
            catch (Exception ex)
            {
                ex.LogException();
            }

        }

        #endregion

        //autoclose timer
        #region DialogTimer

        private void StartTimer()
        {
            try
            {
                // 120 seconds gives an Interval of 120000 ms. A repeating tick would not write
                // twice, because the shared flag blocks it.
                _autoCloseTimer = new Timer
                {
                    Interval = TimeSpan.FromSeconds(120).TotalMilliseconds
                };

                // Removing the handler before adding it keeps exactly one TimerFired subscription
                // on the timer.
                _autoCloseTimer.Elapsed -= TimerFired;
                _autoCloseTimer.Elapsed += TimerFired;

                _autoCloseTimer.Start();
            }
            catch (Exception ex)
            {
                ex.LogException();
            }
        }

        /// <summary>
        /// This can run on a thread other than the UI thread, which is why it shares the atomic
        /// flag with the button handlers. It writes the same false result and close constant as the
        /// close button.
        /// </summary>
        private void TimerFired(object sender, ElapsedEventArgs e)
        {
            try
            {
                if (System.Threading.Interlocked.Exchange(ref _outputWritten, 1) == 1) return;
                "Execute ok command when autoclose hits ".LogInfo();

                var outputData = new ResultOutput<bool>(false);
                App.UpdateDialogOutput(new DialogOutput()
                {
                    ClickedButton = GenericConstants.OSUPGRADE_CLOSE,
                    OutputData = outputData
                });

                App.ExitDialogUIApp();
            }
            catch (Exception ex)
            {
                ex.LogException();
            }
        }

        /// <summary>
        /// Unsubscribes, stops and disposes the timer, then clears the field, so a second call
        /// finds null and does nothing.
        /// </summary>
        private void DestroyTimer()
        {
            try
            {
                if (_autoCloseTimer != null)
                {
                    _autoCloseTimer.Elapsed -= TimerFired;
                    _autoCloseTimer.Stop();
                    _autoCloseTimer?.Dispose();
                    _autoCloseTimer = null;
                }
            }
            catch (Exception ex)
            {
                ex.LogException();
            }
        }

        #endregion

        #region Override_Methods
        public override void CleanUpResources()
        {

        }

        public override void PerformBuildSpecificOperations()
        {
        }

        #endregion

    }
}
