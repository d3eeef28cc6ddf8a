/*
 * Shows one dialog window chosen from a JSON description and writes the user's result to a file,
 * with both files named after an ID passed on the command line. On startup it sets up logging,
 * takes the ID from the first argument, then reads and deletes the matching info file in the
 * common application data directory. The dialog type picks the startup window, and a nonzero
 * timeout starts a timer that records a timeout result and shuts the app down. Results are written
 * as JSON to the dialog output folder. OnExit writes a cross-button-close result unless the
 * explicit-exit flag, set by ExitDialogUIApp, is already true.
 */
using NorvaVan.Dialog.Constants;
using NorvaVan.Dialog.Helpers;
using NorvaVan.Dialog.Model;
using NorvaVan.Dialog.UI.Helpers;
using System;
using System.IO;
using System.Timers;
using System.Windows;

namespace NorvaVan.Dialog.UI
{
    using NorvaVan.Bamboo.Logs;

    /// <summary>
    /// Interaction logic for App.xaml
    /// </summary>
    public partial class App : Application
    {
        /// <summary>
        /// Stays null when the timeout is zero and is set back to null once stopped.
        /// System.Timers.Timer raises Elapsed on a thread-pool thread, not the UI thread.
        /// </summary>
        private Timer _dialogTimeoutTimer;
        /// <summary>
        /// Static, so the static exit path can set it and OnExit can read it to skip writing the
        /// default close result.
        /// </summary>
        private static bool _explicitExit = false;
        /// <summary>
        /// Stays empty until ExtractStartUpArgs runs. With ID "abc", input is read from &lt;common
        /// app data&gt;/abc.txt and output is written to &lt;output folder&gt;/abc.txt; with no
        /// arguments both names become ".txt".
        /// </summary>
        private static string _dialogID = string.Empty;
        /// <summary>
        /// Internal static so the dialog windows can read it. It is null if reading or
        /// deserializing the info file failed.
        /// </summary>
        internal static DialogInfo DialogTypeDetails;

        /// <summary>
        /// Any exception is logged and swallowed. If StartupUri was never set, WPF opens no window.
        /// </summary>
        protected override void OnStartup(StartupEventArgs e)
        {
            base.OnStartup(e);

            try
            {
                string logDirectory = GenericHelper.GetBambooLogsDirectory();

                // The log directory is created before Bamboo is initialized so the logger has
                // somewhere to write.
                DirectoryHelper.CreateDirectory(logDirectory);

                Bamboo.Initialize(logDirectory, "Custom Dialog");

                Bamboo.LogInfo("DialogUI start up");
                Bamboo.LogInfo("DialogUI Assembly Version: " + AssemblyInfoHelper.GetAssemblyVersion());

                // Must run before SetStartUpUri, because the info file name is built from the ID
                // stored here.
                ExtractStartUpArgs(e?.Args);

                SetStartUpUri();
            }
            catch (Exception ex)
            {
                Bamboo.LogException(ex);
            }
        }

        private void SetStartUpUri()
        {
            try
            {
                Bamboo.LogInfo("Set StartUp Uri");
                string dialogInfoFileName = GetDialogInfoFileName();

                // GetDialogInfoFileName returns an empty string only when building the path threw.
                if (string.IsNullOrWhiteSpace(dialogInfoFileName))
                {
                    Bamboo.LogError("Dialog info filename is NULL/Empty");
                    return;
                }

                DialogTypeDetails = DirectoryHelper.ReadJson<DialogInfo>(dialogInfoFileName);
                // The info file is deleted right after reading, whether or not deserialization
                // worked, so it can be read only once.
                DirectoryHelper.DeleteFile(dialogInfoFileName);

                if (DialogTypeDetails == null)
                {
                    Bamboo.LogError("Unable to JSON deserialize dialog type");
                    // Shuts down without writing a result here and without choosing a window.
                    ExitDialogUIApp();
                    return;
                }

                Bamboo.LogInfo($"Dialog type: {DialogTypeDetails.DialogType}");

                // The timer starts before a window is chosen, so the timeout counts from startup
                // and also runs for a type that opens no window.
                ProcessTimeoutSetting();

                switch (DialogTypeDetails.DialogType)
                {
                    case DialogTypeEnum.TestkiosCard:
                        {
                            StartupUri = new Uri("MainWindow.xaml", UriKind.Relative);
                            break;
                        }
                    case DialogTypeEnum.VProWifiConnect:
                        {
                            StartupUri = new Uri(@"Views/VProWifiInfoWindow.xaml", UriKind.Relative);
                            break;
                        }
                    case DialogTypeEnum.BitLockerPinEntry:
                        {
                            StartupUri = new Uri(@"Views/BitLockerPinPasswordUserInputWindow.xaml", UriKind.Relative);
                            break;
                        }
                    case DialogTypeEnum.OSUpgradeAlert:
                        {
                            StartupUri = new Uri(@"Views/OSUpgradeAlertWindow.xaml", UriKind.Relative);
                            break;
                        }
                    case DialogTypeEnum.DACRuntimeAlert:
                        {
                            StartupUri = new Uri(@"Views/DACInfoViewWindow.xaml", UriKind.Relative);
                            break;
                        }
                    // Unknown types leave StartupUri unset, so no window is shown.
                    default:
                        {
                            break;
                        }
                }
            }
            catch (Exception ex)
            {
                Bamboo.LogException(ex);
            }
        }

        private void ExtractStartUpArgs(string[] args)
        {
            try
            {
                if (args != null)
                {
                    Bamboo.LogInfo($"DialogUI args count : {args.Length}");

                    if (args.Length > 0)
                    {
                        _dialogID = args[0];
                        Bamboo.LogInfo($"DialogUI ID is {_dialogID}");
                    }

                    // Logs every argument, including the ID, with a 1-based position.
                    int count = 1;
                    foreach (string arg in args)
                    {
                        Bamboo.LogInfo($"Arg {count} : {arg}");
                        count++;
                    }
                }
                else
                {
                    Bamboo.LogInfo("DialogUI args NULL");
                }
            }
            catch (Exception ex)
            {
                Bamboo.LogException(ex);
            }
        }

        internal static void ExitDialogUIApp()
        {
            try
            {
                // Invoke runs the shutdown on the UI thread, because this method is also called
                // from the timer's thread-pool thread. The caller blocks until the shutdown has
                // run.
                Current.Dispatcher.Invoke(new Action(() =>
                {
                    Bamboo.LogInfo("Exiting DialogUI app");

                    Current.Shutdown();
                    _explicitExit = true;

                    Bamboo.LogInfo("Exited DialogUI app");
                }));
            }
            catch (Exception ex)
            {
                Bamboo.LogException(ex);
            }
        }

        /// <summary>
        /// On any exit where the explicit-exit flag is not set, this records CROSS_BUTTON_CLOSE as
        /// the clicked button, so the output file still gets a result.
        /// </summary>
        protected override void OnExit(ExitEventArgs e)
        {
            try
            {
                Bamboo.LogInfo($"DialogUI app exit code: {e.ApplicationExitCode}");

                if (!_explicitExit)
                {
                    UpdateDialogOutput(new DialogOutput
                    {
                        ClickedButton = GenericConstants.CROSS_BUTTON_CLOSE
                    });
                }
            }
            catch (Exception ex)
            {
                Bamboo.LogException(ex);
            }

            // Called outside the try block so that base exit handling still runs if writing the
            // output fails.
            base.OnExit(e);
        }

        /// <summary>
        /// A null output still creates the file, with empty content, so a reader finds a file
        /// either way.
        /// </summary>
        internal static void UpdateDialogOutput(DialogOutput dialogOutput)
        {
            try
            {
                string dialogoutputJsonString = string.Empty;

                if (dialogOutput != null)
                {
                    Bamboo.LogInfo("Json serializing dialog output");

                    dialogoutputJsonString = Newtonsoft.Json.JsonConvert.SerializeObject(dialogOutput);

                    Bamboo.LogInfo("Json serialized dialog output");
                }
                else
                {
                    Bamboo.LogError("Dialog output is NULL");
                }

                DirectoryHelper.CreateFileAndWriteContent(Path.Combine(GenericHelper.GetDialogOutputFolder(), _dialogID + ".txt"), dialogoutputJsonString);
            }
            catch (Exception ex)
            {
                Bamboo.LogException(ex);
            }
        }

        /// <summary>
        /// Returns an empty string only when building the path throws; SetStartUpUri treats that as
        /// a reason to stop.
        /// </summary>
        internal static string GetDialogInfoFileName()
        {
            try
            {
                return Path.Combine(GenericHelper.GetCommonApplicationDataDirectory(), _dialogID + ".txt");
            }
            catch (Exception ex)
            {
                Bamboo.LogException(ex);
            }

            return string.Empty;
        }

        #region Dialog Timeout
        private void ProcessTimeoutSetting()
        {
            try
            {
                // The timeout is a ushort, so it can be at most 65535 seconds. Zero, or missing
                // details, means no timer is started.
                ushort timeoutInSeconds = 0;

                if (DialogTypeDetails != null)
                {
                    timeoutInSeconds = DialogTypeDetails.TimeoutInSeconds;
                }

                if (timeoutInSeconds == 0)
                {
                    Bamboo.LogError("Dialog timeout is 0 seconds " + _dialogID);
                }
                else
                {
                    StartDialogTimeoutTimer();
                }
            }
            catch (Exception ex)
            {
                Bamboo.LogException(ex);
            }
        }

        private void StartDialogTimeoutTimer()
        {
            try
            {
                Bamboo.LogInfo("Start dialog timeout timer " + _dialogID);

                // The null check means only one timer is ever created while one is running.
                if (_dialogTimeoutTimer == null)
                {
                    Bamboo.LogInfo("Starting dialog timeout timer " + _dialogID);

                    // Converts seconds to milliseconds for Interval: a timeout of 30 gives 30000.
                    _dialogTimeoutTimer = new Timer()
                    {
                        Interval = TimeSpan.FromSeconds(DialogTypeDetails.TimeoutInSeconds).TotalMilliseconds
                    };

                    // Removing the handler before adding it keeps a single subscription, so one
                    // tick runs the handler once.
                    _dialogTimeoutTimer.Elapsed -= DialogTimeoutTimer_Elapsed;
                    _dialogTimeoutTimer.Elapsed += DialogTimeoutTimer_Elapsed;
                    _dialogTimeoutTimer.Start();

                    Bamboo.LogInfo("Started dialog timeout timer " + _dialogID);
                }
            }
            catch (Exception ex)
            {
                Bamboo.LogException(ex);
            }
        }

        private void DialogTimeoutTimer_Elapsed(object sender, ElapsedEventArgs e)
        {
            try
            {
                // Stops and disposes the timer first. By default the timer repeats, and without
                // this the timeout result could be written again on later ticks.
                StopDialogTimeoutTimer();

                Bamboo.LogInfo("DialogTimeoutTimer_Elapsed " + _dialogID);

                UpdateDialogOutput(new DialogOutput
                {
                    ClickedButton = GenericConstants.APP_TIMEOUT
                });

                // ExitDialogUIApp sets the explicit-exit flag that OnExit checks before writing
                // its close result.
                ExitDialogUIApp();
            }
            catch (Exception ex)
            {
                Bamboo.LogException(ex);
            }
        }

        private void StopDialogTimeoutTimer()
        {
            try
            {
                Bamboo.LogInfo("Stop dialog timeout timer " + _dialogID);

                if (_dialogTimeoutTimer != null)
                {
                    Bamboo.LogInfo("Stopping dialog timeout timer " + _dialogID);

                    // The handler is removed before Stop and Dispose, and the field is cleared, so
                    // StartDialogTimeoutTimer could create a fresh timer.
                    _dialogTimeoutTimer.Elapsed -= DialogTimeoutTimer_Elapsed;
                    _dialogTimeoutTimer.Stop();
                    _dialogTimeoutTimer?.Dispose();
                    _dialogTimeoutTimer = null;

                    Bamboo.LogInfo("Stopped dialog timeout timer " + _dialogID);
                }
            }
            catch (Exception ex)
            {
                Bamboo.LogException(ex);
            }
        }
        #endregion Dialog Timeout
    }
}
