/*
 * Shows a custom message dialog described by JSON held in App.DialogTypeDetails. The constructor
 * deserializes that JSON into _dialogInput, sets the view model and starts an optional timeout
 * timer. The Loaded handler then fills in the title, icon, message runs and buttons, and can grey
 * out the system-menu Close item. A button click or the timer tick writes a DialogOutput through
 * App.UpdateDialogOutput and then calls App.ExitDialogUIApp. Each step logs and swallows its own
 * exceptions, so a failing step leaves the dialog partly built rather than ending the process.
 */
using NorvaVan.Dialog.Constants;
using NorvaVan.Dialog.Helpers;
using NorvaVan.Dialog.Model;
using NorvaVan.Dialog.UI.Helpers;
using NorvaVan.Dialog.UI.Viewmodels;
using System;
using System.Collections.Generic;
using System.IO;
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Interop;
using System.Windows.Media.Imaging;
using System.Windows.Threading;

namespace NorvaVan.Dialog.UI
{
    using NorvaVan.Bamboo.Logs;

    /// <summary>
    /// Main DialogUI window class
    /// </summary>
    public partial class MainWindow : Window
    {
        /// <summary>
        /// Deserialized dialog description. It stays null when App.DialogTypeDetails is null, and
        /// then no timer is started and UpdateUI builds nothing.
        /// </summary>
        private CustomMessageBoxInput _dialogInput;
        /// <summary>
        /// Set once UpdateUI has run, so a repeated Loaded event does not add a second set of
        /// buttons or message runs.
        /// </summary>
        private bool _updatedUI;

        /// <summary>
        /// Win32 imports used to edit the window style (HideMinimizeAndMaximizeButtons) and the
        /// system menu (DisableClose).
        /// </summary>
        [DllImport("user32.dll")]
        static extern int SetWindowLong(IntPtr hWnd, int nIndex, int dwNewLong);
        [DllImport("user32.dll")]
        static extern int GetWindowLong(IntPtr hWnd, int nIndex);
        [DllImport("user32.dll")]
        static extern IntPtr GetSystemMenu(IntPtr hWnd, bool bRevert);
        [DllImport("user32.dll")]
        static extern bool EnableMenuItem(IntPtr hMenu, uint uIDEnableItem, uint uEnable);

        /// <summary>
        /// Holds IntPtr.Zero until SourceInitialized fires, because WPF creates the native window
        /// only at that point.
        /// </summary>
        private IntPtr _windowHandle = new IntPtr();
        /// <summary>
        /// GWL_STYLE selects the window style word; the two flags are the maximize-box and
        /// minimize-box bits that get cleared.
        /// </summary>
        private const int GWL_STYLE = -16, WS_MAXIMIZEBOX = 0x10000, WS_MINIMIZEBOX = 0x20000;

        /// <summary>
        /// SC_CLOSE is the command id of the system-menu Close item.
        /// </summary>
        private const uint SC_CLOSE = 0xF060;
        /// <summary>
        /// Because MF_BYCOMMAND is zero, passing MF_GRAYED alone still addresses the menu item by
        /// its command id.
        /// </summary>
        private const uint MF_GRAYED = 0x1;
        private const uint MF_BYCOMMAND = 0x0;


        public MainWindow()
        {
            try
            {
                InitializeComponent();
                Bamboo.LogInfo($"Ctor - MainWindow");
                // The style change is deferred to SourceInitialized because the native handle does
                // not exist yet inside the constructor.
                SourceInitialized += MainWindow_SourceInitialized; 
                // The timeout timer starts inside this call, so the timeout counts from window
                // construction, not from Loaded.
                SetViewmodel();
            }
            catch (Exception ex)
            {
                Bamboo.LogException(ex);
            }
        }

        #region Window Events

        private void MainWindow_SourceInitialized(object sender, EventArgs e)
        {
            try
            {
                Bamboo.LogInfo($"Source initialized");
                _windowHandle = new WindowInteropHelper(this).Handle;
                HideMinimizeAndMaximizeButtons();
            }
            catch (Exception ex)
            {
                Bamboo.LogException(ex);
            }
        }

        /// <summary>
        /// Method to set viewmodel
        /// </summary>
        private void SetViewmodel()
        {
            try
            {
                Bamboo.LogInfo($"Set main page viewmodel");
                // A null DialogTypeDetails short-circuits to null, and the view model is then
                // built with null input.
                _dialogInput = App.DialogTypeDetails?.InputData.JsonDeserializeObject<CustomMessageBoxInput>();
                DataContext = new MainPageViewmodel(_dialogInput);
                // Must run after _dialogInput is assigned, since the timeout is read from it.
                ProcessDialogTimeout();
            }
            catch (Exception ex)
            {
                Bamboo.LogException(ex);
            }
        }

        /// <summary>
        /// Method to process the dialog timeout
        /// </summary>
        private void ProcessDialogTimeout()
        {
            try
            {
                // With no input, no timer is started.
                if (_dialogInput == null)
                {
                    Bamboo.LogError($"Dialog input is NULL");
                    return;
                }
                else if (_dialogInput.TimeoutInSeconds == 0)
                {
                    // Zero means no timeout, so the dialog waits for a button or for the window to
                    // be closed.
                    Bamboo.LogInfo($"Dialog timeout is 0 seconds, show dialog for ever");
                    return;
                }
                else
                {
                    // A DispatcherTimer raises Tick on the UI thread, so the handler can touch the
                    // window. For TimeoutInSeconds = 30 the tick fires once after 30 seconds. A
                    // negative value makes the Interval setter throw; the exception is logged and
                    // no timer runs.
                    DispatcherTimer timer = new DispatcherTimer();
                    timer.Tick += new EventHandler(Timer_Tick);
                    timer.Interval = TimeSpan.FromSeconds(_dialogInput.TimeoutInSeconds);
                    timer.Start();
                }
            }
            catch (Exception ex)
            {
                Bamboo.LogException(ex);
            }
        }

        /// <summary>
        /// Method to handle the Tick event of dialog timeout
        /// </summary>
        private void Timer_Tick(object sender, EventArgs e)
        {
            try
            {
                Bamboo.LogInfo($"Timer elapsed");

                // Stop the timer
                var timer = sender as DispatcherTimer;
                // Stopping and unhooking the timer makes the timeout fire only once.
                timer.Stop();
                timer.Tick -= Timer_Tick;

                Bamboo.LogInfo($"Update dialog timeout");
                // The constant GenericConstants.APP_TIMEOUT goes into ClickedButton in place of a
                // button name.
                App.UpdateDialogOutput(new DialogOutput { ClickedButton = GenericConstants.APP_TIMEOUT });

                Bamboo.LogInfo($"Exit DialogUI app");
                // Output is recorded before exiting, so the result is written out first.
                App.ExitDialogUIApp();
            }
            catch (Exception ex)
            {
                Bamboo.LogException(ex);
            }
        }

        /// <summary>
        /// DialogUI window loaded event
        /// </summary>
        private void Window_Loaded(object sender, RoutedEventArgs e)
        {
            try
            {
                Bamboo.LogInfo($"DialogUI Main page window loaded");
                // Content is built before the window is raised, so it appears fully populated.
                UpdateUI();
                BringIntoFocus();
            }
            catch (Exception ex)
            {
                Bamboo.LogException(ex);
            }
        }

        #endregion

        #region Private Methods

        /// <summary>
        /// Method to update the UI
        /// </summary>
        private void UpdateUI()
        {
            try
            {
                if (_dialogInput == null)
                {
                    return;
                }

                // Loaded can fire more than once, for example when the window is re-parented; this
                // guard stops a rebuild.
                if (_updatedUI)
                {
                    Bamboo.LogInfo($"Updated buttons, window title");
                    return;
                }
                // The flag is set before the building starts, so a step that throws is not retried
                // on a later Loaded.
                _updatedUI = true;

                // Update window icon and name
                UpdateIconAndName();

                // Update message
                UpdateMessage();

                // Update buttons
                if (_dialogInput.DialogButtons != null && _dialogInput.DialogButtons.Count > 0)
                {
                    Bamboo.LogInfo($"Total buttons: {_dialogInput.DialogButtons.Count}");
                    // Buttons appear in list order; entries with a blank name are skipped inside
                    // AddNewButton.
                    foreach (var btnDetail in _dialogInput.DialogButtons)
                    {
                        AddNewButton(btnDetail);
                    }
                }
                else
                {
                    Bamboo.LogInfo($"No buttons found");
                }

                // DisableClose only greys out the system-menu Close item; it does not handle any
                // other way of closing the window.
                if (_dialogInput.DisableClose)
                {
                    DisableClose();
                }
            }
            catch (Exception ex)
            {
                Bamboo.LogException(ex);
            }
        }

        private void UpdateMessage()
        {
            try
            {
                List<MessageDetail> messages = _dialogInput?.Message;
                if (messages == null || messages.Count == 0)
                {
                    Bamboo.LogError($"No messages");
                    return;
                }

                // Clear previous message
                TxtBlkMessage.Inlines.Clear();
                Run run = null;
                // Each non-blank entry becomes one Run, appended in order with its own weight. For
                // example, entries "Error: " (bold) and "disk full" render as one line with only
                // the first part bold.
                foreach (MessageDetail message in messages)
                {
                    // A per-entry try means one bad entry is logged and skipped without dropping
                    // the entries after it.
                    try
                    {
                        // Whitespace-only entries are dropped entirely, so a spacer entry of " "
                        // adds nothing.
                        if (string.IsNullOrWhiteSpace(message.Message))
                        {
                            continue;
                        }

                        run = new Run()
                        {
                            Text = message.Message
                        };
                        if (message.IsBold)
                        {
                            run.FontWeight = FontWeights.Bold;
                        }

                        TxtBlkMessage.Inlines.Add(run);
                    }
                    catch (Exception ex)
                    {
                        Bamboo.LogException(ex);
                    }
                }
            }
            catch (Exception ex)
            {
                Bamboo.LogException(ex);
            }
        }

        /// <summary>
        /// Method to update the message type
        /// </summary>
        private void UpdateIconAndName()
        {
            try
            {
                // This default is used when the input is null or the message type is not one of
                // the listed cases.
                string messageIconName = "message.ico";
                if (_dialogInput != null)
                {
                    // Update window name
                    AssemblyInfoHelper.ChangeName(_dialogInput.MessageType.ToString());

                    // Update window icon
                    switch (_dialogInput.MessageType)
                    {
                        case MessageTypeEnum.Information:
                            messageIconName = "message.ico";
                            break;
                        case MessageTypeEnum.Warning:
                            messageIconName = "warning.ico";
                            break;
                        case MessageTypeEnum.Error:
                            messageIconName = "error.ico";
                            break;
                        case MessageTypeEnum.Success:
                            messageIconName = "success.ico";
                            break;
                        // Unlisted message types keep message.ico.
                        default:
                            break;
                    }
                }

                // The icon is resolved from the Images folder under the installation directory;
                // for example, Warning gives Images\warning.ico there.
                string iconFilePath = Path.Combine(GenericHelper.GetInstallationDirectory(), $"Images\\{messageIconName}");
                Icon = new BitmapImage(new Uri(iconFilePath, UriKind.RelativeOrAbsolute));
                Bamboo.LogInfo("DialogUI icon path is: " + iconFilePath);
            }
            catch (Exception ex)
            {
                Bamboo.LogException(ex);
            }
        }

        /// <summary>
        /// Method to add a new button to button container
        /// </summary>
        /// <param name="buttonDetail"></param>
        private void AddNewButton(ButtonDetail buttonDetail)
        {
            try
            {
                // A null detail or a blank name adds no button.
                if (string.IsNullOrWhiteSpace(buttonDetail?.Name))
                {
                    Bamboo.LogError($"DialogUI button name is NULL/Empty");
                    return;
                }

                Bamboo.LogInfo($"Adding button {buttonDetail.Name}");
                Button button = new Button();
                button.Content = buttonDetail.Name;
                // The button's Content, which is its name, is the text reported in DialogOutput
                // when the button is clicked.
                button.Click += DialogButton_Click;
                if (buttonDetail.IsDestructive)
                {
                    // The destructive style comes from this window's resources and the normal
                    // style from the application resources. If a key is missing, the indexer
                    // returns null and the button keeps the default style.
                    button.Style = Resources["DestructiveBtnStyle"] as Style;
                }
                else
                {
                    button.Style = Application.Current.Resources["BtnStyle"] as Style;
                }

                BtnContainer.Children.Add(button);
                Bamboo.LogInfo($"Added button {buttonDetail.Name}");
            }
            catch (Exception ex)
            {
                Bamboo.LogException(ex);
            }
        }

        /// <summary>
        /// DialogUI button click
        /// </summary>
        private void DialogButton_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                Button button = sender as Button;
                // Unhooking the handler stops a quick second click from reporting a second result.
                button.Click -= DialogButton_Click;

                Bamboo.LogInfo($"Dialog button clicked: {button.Content}");
                // Update the dialog result
                App.UpdateDialogOutput(new DialogOutput { ClickedButton = button.Content.ToString() });
            }
            catch (Exception ex)
            {
                Bamboo.LogException(ex);
            }
            finally
            {
                // The exit call sits in finally, so the app exits even when building or writing
                // the output throws.
                App.ExitDialogUIApp();
            }
        }

        /// <summary>
        /// Method to hide Min, Max buttons
        /// </summary>
        protected void HideMinimizeAndMaximizeButtons()
        {
            try
            {
                if (_windowHandle == null)
                {
                    return;
                }
                // The current style is read, both box bits are masked off and it is written back,
                // leaving every other style bit unchanged.
                var currentStyle = GetWindowLong(_windowHandle, GWL_STYLE);
                SetWindowLong(_windowHandle, GWL_STYLE, (currentStyle & ~WS_MAXIMIZEBOX & ~WS_MINIMIZEBOX));
            }
            catch (Exception ex)
            {
                Bamboo.LogException(ex);
            }
        }

        /// <summary>
        /// Method to bring the window into focus
        /// </summary>
        private void BringIntoFocus()
        {
            try
            {
                Bamboo.LogInfo($"Bring into focus");
                // Handlers here already run on the UI thread, so Invoke executes the lambda
                // synchronously.
                Dispatcher.Invoke(() =>
                {
                    Bamboo.LogInfo($"Custom dialog window state: {WindowState}");
                    if (WindowState == WindowState.Minimized)
                    {
                        // A minimized window is restored as maximized, not to its normal size.
                        WindowState = WindowState.Maximized;
                    }

                    Bamboo.LogInfo(Activate() ? $"Activated Custom dialog window" : $"Failed to activate Custom dialog window");

                    // Toggle topmost to bring the window to the front
                    Topmost = true;
                    // Resetting Topmost raises the window once without keeping it above other
                    // applications afterwards.
                    Topmost = false;

                    Bamboo.LogInfo(Focus() ? $"Focused Custom dialog window" : $"Failed to focus Custom dialog window");

                });
            }
            catch (Exception ex)
            {
                Bamboo.LogException(ex);
            }
        }

        private void DisableClose()
        {
            // The handle is looked up again here. This method runs from Loaded, after the native
            // window exists, and it has no own try, so a failure is caught and logged by UpdateUI.
            IntPtr hMenu = GetSystemMenu(new WindowInteropHelper(this).Handle, false);
            EnableMenuItem(hMenu, SC_CLOSE, MF_GRAYED);
        }
        #endregion
    }
}
