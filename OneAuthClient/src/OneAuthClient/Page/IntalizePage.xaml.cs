/*
 * Startup view that loads the account record for the current SID into OneAuthHelper.one_authData.
 * When a record is found, it raises ConfigAvailable; otherwise it shows a "not configured" message
 * with a retry button. Checks run on a thread-pool continuation after a 500 ms delay, so UI
 * updates go through Dispatcher.Invoke.
 */
using System;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using CymeNex.Common.Constants;
using CymeNex.Common.DataAccess;
using CymeNex.Common.Helpers.CommonUtil;
using CymeNex.Common.Logs;
using CymeNex.Common.Model.OneAuth;
using OneAuthClient.Helper;

namespace OneAuthClient.Page
{
    public partial class IntalizePage : System.Windows.Controls.UserControl
    {
        public IntalizePage()
        {
            InitializeComponent();
        }

        /// <summary>
        /// Hides the retry button and starts a new check; ConfigAvailable needs a subscriber first,
        /// because raising an event with no handlers throws and the exception is only logged.
        /// </summary>
        public void ResetUI()
        {
            RetryButton.Visibility = Visibility.Hidden;

            Task.Delay(500).ContinueWith(_ =>
            {
                CheckUserforOneAuth();
            });
        }

        private void RetryButton_Click(object sender, RoutedEventArgs e)
        {
            // Re-resolves the SID before checking, so a retry can pick up a newly available
            // account or a switch to the system SID.
            OneAuthHelper.GetUserSID();

            SetUI(FindResource("ValidatingUser").ToString(), false);

            Task.Delay(500).ContinueWith(_ =>
            {
                CheckUserforOneAuth();
            });
        }

        private void CheckUserforOneAuth()
        {
            try
            {
                OneAuthHelper.one_authData = OneAuthHelper.GetOneAUthInfoForCurrentUser();

                if (OneAuthHelper.one_authData != null)
                {
                    this.Dispatcher.Invoke(() =>
                    {
                        ConfigAvailable.Invoke(this, null);
                    });
                }
                else
                {
                    this.Dispatcher.Invoke(() => SetUI(FindResource("NotConfigured").ToString(), true));
                }
            }
            catch (Exception err)
            {
                LogsManager.Log(err);
            }


        }

        public delegate void OnOneAuthConfigAVilable(object sender, RoutedEventArgs e);
        /// <summary>
        /// Raised on the UI thread with null event args once one_authData is non-null.
        /// </summary>
        public event OnOneAuthConfigAVilable ConfigAvailable;

        private void SetUI(string msg, bool isretryvisible)
        {
            this.Dispatcher.Invoke(() =>
            {
                this.stateLabel.Content = msg;
                this.RetryButton.Visibility = isretryvisible ? Visibility.Visible : Visibility.Hidden;
            });
        }

    }
}
