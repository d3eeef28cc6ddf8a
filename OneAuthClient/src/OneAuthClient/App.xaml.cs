using CymeNex.Common.Logs;
using OneAuthClient.Helper;
using System.Threading.Tasks;
using System.Windows;

namespace OneAuthClient
{
    /// <summary>
    /// Started with a TOTP request (an argument holding "t=&lt;requestId&gt;&amp;user=&lt;serviceId&gt;"), the app hands it
    /// to the running instance, or processes it itself when none runs.
    /// </summary>
    public partial class App : Application
    {
        /// <summary>
        /// The arguments are joined with spaces so the request pattern is found even when the shell
        /// split it into several arguments.
        /// </summary>
        protected override void OnStartup(StartupEventArgs e)
        {
            base.OnStartup(e);
            LogsManager.Log("OneAuth client started with: " + string.Join(" ", e.Args));

            var request = OneAuthHelper.GetRequestAndServiceID(string.Join(" ", e.Args));
            if (!string.IsNullOrWhiteSpace(request.Item1))
            {
                // Another instance took the request, so this one exits without showing a window.
                if (OneAuthHelper.SendMessageToUI(request.Item1, request.Item2))
                {
                    Shutdown();
                    return;
                }
                // Otherwise this instance handles the request off the UI thread and shows its own
                // window. Once loaded, that window is the one later instances hand off to.
                Task.Run(() => OneAuthHelper.ProcessServiceRequest(request.Item1, request.Item2));
            }

            new MainWindow().Show();
        }
    }
}
