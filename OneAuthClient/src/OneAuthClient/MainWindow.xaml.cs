/*
 * Hooks the window's message loop once a handle exists, so requests from other instances arrive as
 * WM_COPYDATA. It shows the initialize page until that page reports the configuration is
 * available, then swaps in the user info page. Each request runs ProcessServiceRequest on a pool
 * thread, so the UI thread returns from the message at once.
 */
using CymeNex.Common.Logs;
using OneAuthClient.Helper;
using OneAuthClient.Page;
using System;
using System.Runtime.InteropServices;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Interop;

namespace OneAuthClient
{
    /// <summary>
    /// Shows the validation page, then the user's page once the configuration is available,
    /// and takes the TOTP requests that other instances send with WM_COPYDATA ("RequestID;ServiceID").
    /// </summary>
    public partial class MainWindow : Window
    {
        public MainWindow()
        {
            InitializeComponent();
        }

        private void Window_Loaded(object sender, RoutedEventArgs e)
        {
            // The handle exists only once the window is shown, so the hook is added in Loaded
            // rather than in the constructor.
            HwndSource.FromHwnd(new WindowInteropHelper(this).Handle)?.AddHook(WndProc);

            var intalizePage = new IntalizePage();
            intalizePage.ConfigAvailable += (s, args) =>
            {
                var userInfo = new OneAuthUserInfo();
                PageHost.Content = userInfo;
                // SetUI runs after the page is placed in the host.
                userInfo.SetUI();
            };
            PageHost.Content = intalizePage;
            intalizePage.ResetUI();
        }

        private IntPtr WndProc(IntPtr hwnd, int msg, IntPtr wParam, IntPtr lParam, ref bool handled)
        {
            if (msg == OneAuthHelper.WM_COPYDATA)
            {
                // lParam points to the sender's COPYDATASTRUCT, which is valid only while this
                // message is handled. The text is therefore copied out here, before the task
                // starts.
                var data = (CopyDataStruct)Marshal.PtrToStructure(lParam, typeof(CopyDataStruct));
                // Reads ANSI text up to a zero byte, so the sender must send ANSI bytes that end
                // in a zero.
                string message = Marshal.PtrToStringAnsi(data.lpData) ?? string.Empty;
                LogsManager.Log("Request received from another instance: " + message, LogType.INFO);

                // For example, "abc;42" gives request abc and service 42. Text without a semicolon
                // is ignored, and any parts after the second are dropped.
                string[] ids = message.Split(';');
                if (ids.Length >= 2)
                {
                    Task.Run(() => OneAuthHelper.ProcessServiceRequest(ids[0], ids[1]));
                }
                // Marks every WM_COPYDATA as handled, including ignored ones, so later hooks never
                // receive it.
                handled = true;
            }
            return IntPtr.Zero;
        }
    }
}
