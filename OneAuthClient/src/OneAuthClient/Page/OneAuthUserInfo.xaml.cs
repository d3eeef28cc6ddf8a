/*
 * Main view that shows one ServiceOTP control per service of the current SID, or a NoServiceInfo
 * message when the account is not allowed or no service has a secret. SetUI builds the panel after
 * one_authData is loaded and subscribes to the refresh button and the pipe's UpdateReceived event.
 * The refresh button only asks the pipe for the service list. The reply arrives through
 * UpdateReceived, which re-resolves the SID, reloads the account and rebuilds the panel through
 * UpdateServiceList. OTPServers tracks the ServiceOTP controls currently in the panel.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using CymeNex.Common.Logs;
using OneAuthClient.Helper;
using OneAuthClient.Views;
using CymeNex.Common.Model.OneAuth;
using CymeNex.Common.Model.General;
using OneAuthClient.Views.CustomControl;
using CymeNex.Common.Constants;

namespace OneAuthClient.Page
{
    /// <summary>
    /// Interaction logic for OneAuthUserInfo.xaml
    /// </summary>
    public partial class OneAuthUserInfo : System.Windows.Controls.UserControl
    {
        public OneAuthUserInfo()
        {
            InitializeComponent();
            OTPServers = new List<ServiceOTP>();
        }

        /// <summary>
        /// Requires a non-null one_authData; each call adds both handlers again and appends to the
        /// panel without clearing it.
        /// </summary>
        public void SetUI()
        {
            Dispatcher.Invoke(() =>
            {
                // When acting as the system SID, the device name is shown in place of an email.
                if (OneAuthHelper.CurrentUserSID.Equals(OneIDConstants.SYSTEM_USER_SID))
                {
                    this.UInfoSection.UserServiceEmail.Text = OneAuthHelper.DeviceName;
                }
                else//UserLevel
                {
                    this.UInfoSection.UserServiceEmail.Text = OneAuthHelper.one_authData.UserEmail;
                }
               
                
            });

            UInfoSection.UserServiceRefreshButton.Click += UserServiceRefreshButton_Click;
            SendTOTPRequest.Instance.UpdateReceived += PipeInstance_UpdateReceived;

            // A disallowed account gets the centred NotAllowed message, and no services are
            // listed.
            if (!OneAuthHelper.one_authData.OneAuthAllowed)
            {
                 
                NoServiceInfo notAllowedInfo = new NoServiceInfo();
                notAllowedInfo.stateLabel.Content = FindResource("NotAllowed");
                this.ServiceOTPPannel.Children.Add(notAllowedInfo);
                this.ServiceOTPPannel.VerticalAlignment = System.Windows.VerticalAlignment.Center;
                return;
            }

            var serviceList = OneAuthHelper.GetOneAUthServicesForCurrentUser();
            bool isTOTPPresent = false;

            // Only a service with a non-blank Secret counts; once one does, every service in the
            // list gets a control, including those without a secret.
            foreach (var service in serviceList)
            {
                if (!string.IsNullOrWhiteSpace(service.Secret))
                {
                    isTOTPPresent = true;
                }
            }

            if (!isTOTPPresent)
            {
                NoServiceInfo noServiceInfo = new NoServiceInfo();
                noServiceInfo.stateLabel.Content = FindResource("NoServiceConfigured");
                this.ServiceOTPPannel.Children.Add(noServiceInfo);
                this.ServiceOTPPannel.VerticalAlignment = System.Windows.VerticalAlignment.Center;
                return;
            }

            foreach (var service in serviceList)
            {
                ServiceOTP serviceOTP = new ServiceOTP(service);
                OTPServers.Add(serviceOTP);
                this.ServiceOTPPannel.Children.Add(serviceOTP);
                this.ServiceOTPPannel.VerticalAlignment = System.Windows.VerticalAlignment.Top;
            }
        }
       
        /// <summary>
        /// Runs on a worker thread: the list is read there, and only the panel rebuild goes through
        /// the dispatcher. Unlike SetUI, it clears the panel and OTPServers first, so each update
        /// replaces the list instead of adding to it.
        /// </summary>
        internal void UpdateServiceList()
        {
            try
            {
                LogsManager.Log("Updating the service list for UI.");
                var serviceList = OneAuthHelper.GetOneAUthServicesForCurrentUser();

                bool isTOTPPresent = false;

                foreach (var service in serviceList)
                {
                    if (!string.IsNullOrWhiteSpace(service.Secret))
                    {
                        isTOTPPresent = true;
                    }
                }

                Dispatcher.Invoke(() =>
                {

                    if (OneAuthHelper.CurrentUserSID.Equals(OneIDConstants.SYSTEM_USER_SID))
                    {
                        this.UInfoSection.UserServiceEmail.Text = OneAuthHelper.DeviceName;
                    }
                    else//UserLevel
                    {
                        this.UInfoSection.UserServiceEmail.Text = OneAuthHelper.one_authData.UserEmail;
                    }

                    this.ServiceOTPPannel.Children.Clear();
                    OTPServers.Clear();

                    if (!OneAuthHelper.one_authData.OneAuthAllowed)
                    {

                        NoServiceInfo notAllowedInfo = new NoServiceInfo();
                        notAllowedInfo.stateLabel.Content = FindResource("NotAllowed");
                        this.ServiceOTPPannel.Children.Add(notAllowedInfo);
                        this.ServiceOTPPannel.VerticalAlignment = System.Windows.VerticalAlignment.Center;
                        return;
                    }

                    if (!isTOTPPresent)
                    {
                        NoServiceInfo noServiceInfo = new NoServiceInfo();
                        noServiceInfo.stateLabel.Content = FindResource("NoServiceConfigured");
                        this.ServiceOTPPannel.Children.Add(noServiceInfo);
                        this.ServiceOTPPannel.VerticalAlignment = System.Windows.VerticalAlignment.Center;
                        return;
                    }



                    foreach (var service in serviceList)
                    {
                        ServiceOTP serviceOTP = new ServiceOTP(service);
                        OTPServers.Add(serviceOTP);
                        this.ServiceOTPPannel.Children.Add(serviceOTP);
                        this.ServiceOTPPannel.VerticalAlignment = System.Windows.VerticalAlignment.Top;
                    }
                });



            }
            catch (Exception err)
            {
                LogsManager.Log(err);
            }
        }

        private void PipeInstance_UpdateReceived(object sender, EventArgs e)
        {
            try
            {
                // The type is read from the singleton, not the event args, so the handler sees
                // whatever update type was stored last when it runs.
                int type = SendTOTPRequest.Instance.lastUpdateType;
                LogsManager.Log($"last upadte recived is : {type}");

                // Only a service-list response triggers a rebuild; other update types are just
                // logged.
                if (type == (int)PipeMessageType.Response_ServiceList)//Update Service List
                {
                    Task.Run(() =>
                    {
                        // After the pause, the SID is resolved first because it selects which
                        // account and services are read. The account is then reloaded before
                        // UpdateServiceList reads OneAuthAllowed and UserEmail.
                        System.Threading.Thread.Sleep(2000);

                        OneAuthHelper.GetUserSID();
                        OneAuthHelper.one_authData = OneAuthHelper.GetOneAUthInfoForCurrentUser();


                        this.UpdateServiceList();
                    });
                }
            }
            catch (Exception err)
            {
                LogsManager.Log(err);
            }
        }

        /// <summary>
        /// Sends on a thread-pool task so the click handler returns at once; the panel changes only
        /// later, when UpdateReceived reports a service-list response.
        /// </summary>
        private void UserServiceRefreshButton_Click(object sender, RoutedEventArgs e)
        {
            try
            {

                Task.Run(() =>
                {
                    LogsManager.Log("Refreshing the Service List for user : " + OneAuthHelper.CurrentUserSID + " ");
                    RefreshOTPList();
                });

            }
            catch (Exception err)
            {
                LogsManager.Log(err);
            }
        }

        private void RefreshOTPList()
        {
            try
            {
                OneAuthHelper.SendFetchServiceList();
            }
            catch (Exception err)
            {
                LogsManager.Log(err);
            }
        }

        private void UInfoSection_Loaded(object sender, RoutedEventArgs e)
        {

        }

        public delegate void OnOneAuthConfigNotAVilable(object sender, RoutedEventArgs e);
        /// <summary>
        /// Controls for the services currently shown; UpdateServiceList clears this list together
        /// with the panel.
        /// </summary>
        System.Collections.Generic.List<ServiceOTP> OTPServers;
    }
}
