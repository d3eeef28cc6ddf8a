/*
 * Shows one service's TOTP code and its remaining seconds. Otp.NET computes them from the
 * service's Base32 secret, and a one-second dispatcher timer refreshes them on the UI thread. The
 * values go to a controller bound as DataContext.
 */
using CymeNex.Common.Model.OneAuth;
using OneAuthClient.Controller;
using OtpNet;
using System;
using System.Windows.Threading;

namespace OneAuthClient.Views.CustomControl
{
    /// <summary>
    /// One service: its name, its current TOTP code and the seconds the code has left, renewed each second.
    /// </summary>
    public partial class ServiceOTP : System.Windows.Controls.UserControl
    {
        private readonly TOPTController _controller = new TOPTController();
        private readonly Totp _totp;
        private readonly DispatcherTimer _timer = new DispatcherTimer { Interval = TimeSpan.FromSeconds(1) };

        public ServiceOTP(OneAuthServiceInfoDB service)
        {
            InitializeComponent();
            _controller.ServiceName = service.ServiceName;
            DataContext = _controller;

            // Without a secret, the timer never starts and the display stays on dashes.
            if (!string.IsNullOrWhiteSpace(service.Secret))
            {
                // Uses Totp's defaults: a 30-second step and six digits. A secret that is not
                // valid Base32 throws from the constructor.
                _totp = new Totp(Base32Encoding.ToBytes(service.Secret));
                _timer.Tick += (s, e) => Refresh();
                _timer.Start();
                // Stops ticking when the control leaves the visual tree; nothing restarts the
                // timer if the control is loaded again.
                Unloaded += (s, e) => _timer.Stop();
            }
            // Fills the values at once, so they are not blank during the first second.
            Refresh();
        }

        private void Refresh()
        {
            if (_totp == null)
            {
                _controller.TOTP = "------";
                _controller.TimeLeft = string.Empty;
                return;
            }
            _controller.TOTP = _totp.ComputeTotp();
            // For example, at 12:00:20 with 30-second steps this gives "10s".
            _controller.TimeLeft = _totp.RemainingSeconds() + "s";
        }
    }
}
