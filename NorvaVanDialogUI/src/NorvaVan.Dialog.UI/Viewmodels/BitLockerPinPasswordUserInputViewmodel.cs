/*
 * Collects a numeric PIN and a password for a BitLocker prompt and checks them against minimum
 * lengths read from the dialog's JSON input. It then hands them back through App before closing
 * the dialog. The constructor wires the two commands and calls FetchInputPolicy, which fills the
 * lengths and every label string from App.DialogTypeDetails.InputData. PinPolicyText is composed
 * from those results, so it must be built after the fetch. A failed submit shows the matching
 * error text and restarts a five-second timer that hides it again; a successful submit or a cancel
 * writes a DialogOutput naming the clicked button and then calls App.ExitDialogUIApp.
 */
using System;
using System.Threading;
using System.Timers;
using NorvaVan.Bamboo.Logs;
using NorvaVan.Dialog.Constants;
using NorvaVan.Dialog.Helpers;
using NorvaVan.Dialog.UI.Helpers;
using System.Linq;


namespace NorvaVan.Dialog.UI.Viewmodels
{
    using Bamboo = NorvaVan.Bamboo.Logs.Bamboo;
    using GenericHelper = NorvaVan.Dialog.Helpers.GenericHelper;

    public class BitLockerPinPasswordUserInputViewModel : ViewmodelBase
    {
        #region Inerited Functions
        public override void CleanUpResources()
        {

        }

        public override void PerformBuildSpecificOperations()
        {

        }
        #endregion

        #region Properties

        #region UI binding properties

        public System.Windows.Input.ICommand CancelBtn { get; set; }
        public System.Windows.Input.ICommand SubmitBtn { get; set; }

        /// <summary>
        /// True only when FetchInputPolicy read every field without throwing; CancelBtn_Click
        /// checks it before re-reading the policy.
        /// </summary>
        private bool IsPolicyFetched{ get; set; }

        /// <summary>
        /// Minimum lengths from the policy. They stay 0 if never assigned, and then any non-blank
        /// input of up to 16 characters passes the length checks.
        /// </summary>
        private int PinLength { get; set; }
        private int PasswordLength { get; set; }

        /// <summary>
        /// Plain auto-properties, so setting them from code raises no change notification to the
        /// view.
        /// </summary>
        public string TxtDevicePinPassword { get; set; }

        public string TxtDevicePassword { get; set; }

        public string PinPolicyText { get; set; }
        public string BitlockerTitle { get; set; }
        public string DeclineButton { get; set; }
        
        public string EncryptButton { get; set; }
        public string PasskeyCondition { get; set; }
        public string PasskeyError { get; set; }
        public string PasskeyHeader { get; set; }
        public string PasskeyNote { get; set; }
        public string PinCondition_1 { get; set; }
        public string PinCondition_2 { get; set; }
        public string PinError { get; set; }
        public string PinHeader { get; set; }
        public string PinNote { get; set; }
        public string PolicyHeader { get; set; }
        #endregion UI binding properties

        #endregion Properties

        #region Constructors


        public BitLockerPinPasswordUserInputViewModel()
        {
            CancelBtn = new RelayCommand(CancelBtn_Click, null);
            SubmitBtn = new RelayCommand(SubmitBtn_Click, CanSubmitBtn);
            IsPolicyFetched = FetchInputPolicy();
            // Example: with PinCondition_1 "at least", PinLength 6 and PinCondition_2 "digits",
            // this yields "at least 6 digits". If the fetch failed, null parts concatenate as
            // empty, giving " 0 ".
            PinPolicyText = this.PinCondition_1 + " " + this.PinLength.ToString() + " " + this.PinCondition_2;
        }



        #endregion Constructors

        #region Methods

        private System.Timers.Timer _autoCloseTimer;

        private bool _isErrorVisible;
        public bool IsErrorVisible
        {
            get { return _isErrorVisible; }
            set
            {
                _isErrorVisible = value;
                OnPropertyChanged(nameof(IsErrorVisible));
            }
        }

        private string _errorText;
        public string ErrorText
        {
            get { return _errorText; }
            set
            {
                _errorText = value;
                OnPropertyChanged(nameof(ErrorText));
            }
        }



        /// <summary>
        /// Always returns true, so the submit command is never disabled and all checks happen in
        /// SubmitBtn_Click.
        /// </summary>
        private bool CanSubmitBtn(object arg)
        {
            return true;
        }

        private void SubmitBtn_Click(object obj)
        {
            try
            {
                // The PIN must be non-blank, between PinLength and 16 characters and all digits.
                // With PinLength 6, "12345" and "1234a6" fail and "123456" passes.
                Bamboo.LogInfo("Execute submit command");

                //Validating Pin
                if (string.IsNullOrWhiteSpace(TxtDevicePinPassword) || TxtDevicePinPassword.Length < PinLength || TxtDevicePinPassword.Length > 16 || !IsNumeric(TxtDevicePinPassword))
                {
                    ErrorText = PinError;
                    IsErrorVisible = true;
                    // Disposing the old timer before starting a new one means each repeated
                    // failure gets a full five seconds, and an earlier timer cannot hide the newer
                    // error.
                    DestroyTimer();
                    StartTimer();
                    return;
                }

                // The password may hold any characters but must be between PasswordLength and 16
                // long. It is checked only after the PIN passes, so one error shows at a time.
                if (string.IsNullOrWhiteSpace(TxtDevicePassword) || TxtDevicePassword.Length < PasswordLength || TxtDevicePassword.Length > 16)
                {
                    ErrorText = PasskeyError;
                    IsErrorVisible = true;
                    DestroyTimer();
                    StartTimer();
                    return;
                }


                IsErrorVisible = false;
                // The member names Pinl, Pswdl, Pin and Psswd set the shape of the OutputData
                // handed to App.
                var inputs = new { Pinl = PinLength, Pswdl = PasswordLength, Pin = TxtDevicePinPassword, Psswd = TxtDevicePassword };

                App.UpdateDialogOutput(new Dialog.Model.DialogOutput
                {
                    ClickedButton = Constants.GenericConstants.BITLOCKER_ENCRYPT_SUBMIT_BUTTON,
                    OutputData = inputs
                });

                App.ExitDialogUIApp();
            }
            catch (Exception ex)
            {
                // Exceptions are only logged; no error is shown to the user.
                Bamboo.LogException(ex);
            }
        }

        private bool IsNumeric(string input)
        {
            // Enumerable.All returns true for an empty string, but the blank check above rejects
            // empty input first. char.IsDigit also accepts Unicode decimal digits from other
            // scripts, not only 0 to 9.
            return input.All(char.IsDigit);
        }

        private void StartTimer()
        {
            try
            {
                _autoCloseTimer = new System.Timers.Timer();
                // The interval is 5000 ms. AutoReset defaults to true, so the timer keeps firing
                // every five seconds until DestroyTimer runs, and each tick sets IsErrorVisible to
                // false again.
                _autoCloseTimer.Interval = TimeSpan.FromSeconds(5).TotalMilliseconds;
                // Removing the handler before adding it ensures there is exactly one subscription.
                _autoCloseTimer.Elapsed -= TimerFired;
                _autoCloseTimer.Elapsed += TimerFired;
                _autoCloseTimer.Start();
            }
            catch (Exception ex)
            {
                Bamboo.LogException(ex);
            }
        }

        private void TimerFired(object sender, ElapsedEventArgs e)
        {
            // Elapsed runs on a thread-pool thread, so this setter raises PropertyChanged off the
            // UI thread.
            IsErrorVisible = false;
        }


        private void DestroyTimer()
        {
            try
            {
                if (_autoCloseTimer != null)
                {
                    // Unhooking, stopping, disposing and nulling the field lets StartTimer build a
                    // fresh timer and makes repeated calls do nothing.
                    _autoCloseTimer.Elapsed -= TimerFired;
                    _autoCloseTimer.Stop();
                    _autoCloseTimer?.Dispose();
                    _autoCloseTimer = null;
                }
            }
            catch (Exception ex)
            {
                Bamboo.LogException(ex);
            }
        }



        private void CancelBtn_Click(object obj)
        {
            try
            {
                // Re-reads the two lengths from the same input, and only when the earlier fetch
                // succeeded. The decline output written below does not include them.
                if (App.DialogTypeDetails != null && IsPolicyFetched)
                {
                    dynamic policyObj = GenericHelper.JsonDeserializeObject<dynamic>(App.DialogTypeDetails.InputData);
                    this.PinLength = Convert.ToInt32(policyObj.PinLength);
                    this.PasswordLength = Convert.ToInt32(policyObj.PasswordLength);
                }

                Bamboo.LogInfo("Execute decline command");
                App.UpdateDialogOutput(new Dialog.Model.DialogOutput()
                {
                    ClickedButton = Constants.GenericConstants.BITLOCKER_LATER_DECLINE_BUTTON
                });
                App.ExitDialogUIApp();
            }
            catch (Exception ex)
            {
                Bamboo.LogException(ex);
            }
        }

        /// <summary>
        /// Returns true only when every field was read without an exception. On failure, fields
        /// assigned before the throw keep their values.
        /// </summary>
        private bool FetchInputPolicy()
        {
            bool dataFetched = false;

            try
            {
                if (App.DialogTypeDetails != null)
                {
                    dynamic policyObj = GenericHelper.JsonDeserializeObject<dynamic>(App.DialogTypeDetails.InputData);
                    // Convert.ToInt32 throws on text that is not a number. Control then lands in
                    // the catch, leaving the label strings unset and returning false.
                    this.PinLength = Convert.ToInt32(policyObj.PinLength);
                    this.PasswordLength = Convert.ToInt32(policyObj.PasswordLength);

                    this.BitlockerTitle = Convert.ToString(policyObj.BitlockerTitle);
                    this.DeclineButton = Convert.ToString(policyObj.DeclineButton);
                    this.EncryptButton = Convert.ToString(policyObj.EncryptButton);
                    this.PasskeyCondition = Convert.ToString(policyObj.PasskeyCondition);
                    this.PasskeyError = Convert.ToString(policyObj.PasskeyError);
                    this.PasskeyHeader = Convert.ToString(policyObj.PasskeyHeader);
                    this.PasskeyNote = Convert.ToString(policyObj.PasskeyNote);
                    this.PinCondition_1 = Convert.ToString(policyObj.PinCondition_1);
                    this.PinCondition_2 = Convert.ToString(policyObj.PinCondition_2);
                    this.PinError = Convert.ToString(policyObj.PinError);
                    this.PinHeader = Convert.ToString(policyObj.PinHeader);
                    this.PinNote = Convert.ToString(policyObj.PinNote);
                    this.PolicyHeader = Convert.ToString(policyObj.PolicyHeader);
                    // Set last, so it is true only if every conversion above completed.
                    dataFetched = true;
                }
            }
            catch (Exception ex)
            {
                dataFetched = false;
                Bamboo.LogException(ex);
            }
            return dataFetched;
        }
        #endregion Methods
    }
}
