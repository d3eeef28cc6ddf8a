/*
 * A banner control that shows a message with a background color and icon for success, failure or
 * info, plus an optional link and an optional close button. SetupUI applies all settings and can
 * be run again on the same instance through RefreshUIWithNewMessage. It can also start a
 * five-second auto-close timer. Closing by button, timer or caller stops the timer, shrinks the
 * control's height to zero and raises MessageBannerClosed only when that animation ends. The timer
 * fires off the UI thread, so its handler goes back through the Dispatcher before closing.
 */
using NorvaVan.Bamboo.Logs;
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Windows.Media.Animation;
using System.Timers;
using System.Windows.Navigation;
using System.Diagnostics;
using System.ComponentModel;
using System.Runtime.CompilerServices;

namespace NorvaVan.Dialog.UI.UserControls
{
    public partial class MessageBannerUC : UserControl, INotifyPropertyChanged
    {
        /// <summary>
        /// Non-null only while auto-close is armed. DestroyTimer disposes and nulls it, so a
        /// refresh or close stops any earlier countdown.
        /// </summary>
        private Timer _autoCloseTimer;
        private string _hyperlinkText;

        /// <summary>
        /// Hyper link text to display
        /// </summary>
        public string HyperlinkText
        {
            get => _hyperlinkText;
            set
            {
                // Setting the same text again raises no notification.
                if (_hyperlinkText != value)
                {
                    _hyperlinkText = value;
                    OnPropertyChanged(nameof(HyperlinkText));
                }
            }
        }

        // This will fire when the banner is closed
        public event EventHandler<EventArgs> MessageBannerClosed;

        // Notify property change event
        public event PropertyChangedEventHandler PropertyChanged;

        /// <summary>
        /// Raises a event if and only if there are any listeners to this event.
        /// </summary>
        /// <param name="propertyName"></param>
        private void OnPropertyChanged([CallerMemberName] string propertyName = null)
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
        }

        /// <summary>
        /// Constructor
        /// </summary>
        /// <param name="Message"></param>
        /// <param name="isFailure"></param>
        /// <param name="ShouldAutoClose"></param>
        /// <param name="ShouldShowCloseButton"></param>
        public MessageBannerUC(string Message, bool isFailure, bool ShouldAutoClose, bool ShouldShowCloseButton, bool isInfo = false, string URL = null)
        {
            InitializeComponent();

            // Points bindings in this control's markup at its own properties.
            DataContext = this;
            // Default link text. SetupUI replaces it when a URL is given and collapses the link
            // row when none is.
            HyperlinkText = "https://www.google.com";

            SetupUI(Message, isFailure, ShouldAutoClose, ShouldShowCloseButton, isInfo, URL);
        }

        #region UI Setup

        private void SetupUI(string Message, bool isFailure, bool ShouldAutoClose, bool ShouldShowCloseButton, bool isInfo = false, string URL = null)
        {
            // new Uri throws for a relative or malformed URL. Nothing here catches it, so the
            // constructor or refresh throws to its caller.
            if (!string.IsNullOrEmpty(URL))
            {
                urlVisibility.Visibility = Visibility.Visible;
                moreinfohyperlink.NavigateUri = new Uri(URL);
                HyperlinkText = URL;
            }
            else
            {
                // Without a URL the row is hidden, but NavigateUri and HyperlinkText keep whatever
                // an earlier setup gave them.
                urlVisibility.Visibility = Visibility.Collapsed;
            }

            MessageTextBox.Foreground = Brushes.Black;

            BannerGrid.Background = isFailure
                ? new BrushConverter().ConvertFromString("#FDE7E9") as SolidColorBrush
                : new BrushConverter().ConvertFromString("#DFF6DD") as SolidColorBrush;

            BannerGrid.Opacity = 0.85;

            // Hidden, unlike Collapsed, keeps the button's layout space, so the message does not
            // shift when the button is toggled.
            if (!ShouldShowCloseButton)
            {
                CloseButton.Visibility = Visibility.Hidden;
            }
            else
            {
                CloseButton.Visibility = Visibility.Visible;
            }

            InfoImage.Visibility = Visibility.Visible;

            InfoImage.Source = isFailure
                ? new BitmapImage(new Uri("pack://application:,,,/images/fail.png"))
                : new BitmapImage(new Uri("pack://application:,,,/images/sucess.png"));

            MessageTextBox.Text = Message;

            // Applied after the failure/success choice, so the info color and icon win even when
            // isFailure is true.
            if (isInfo)
            {
                BannerGrid.Background = new BrushConverter().ConvertFromString("#FFF4CE") as SolidColorBrush;
                InfoImage.Source = new BitmapImage(new Uri("pack://application:,,,/images/info.png"));
            }

            // Drops any timer from an earlier setup. A refresh with auto-close restarts the full
            // five seconds, and one without auto-close cancels the pending close.
            DestroyTimer();

            if (ShouldAutoClose)
            {
                _autoCloseTimer = new Timer();
                _autoCloseTimer.Interval = TimeSpan.FromSeconds(5).TotalMilliseconds;
                _autoCloseTimer.Elapsed -= TimerFired;
                _autoCloseTimer.Elapsed += TimerFired;
                _autoCloseTimer.Start();
            }
        }

        private void TimerFired(object sender, ElapsedEventArgs e)
        {
            // System.Timers raises Elapsed on a pool thread. Invoke runs Close on the UI thread,
            // which owns the control and its animation, and blocks the timer thread until Close
            // finishes.
            Dispatcher.Invoke(new Action(() =>
            {
                Close();
            }));
        }

        #endregion

        #region Messagebanner Close Animation

        // This handles the close animation and fires the message banner closed event when the cloising animation was completed
        private void AnimateCloseView()
        {
            // Animates this control's own Height, not the grid's, from the grid's Height down to 0
            // over 150 ms.
            var heightAnimation = new DoubleAnimation
            {
                From = BannerGrid.Height,
                To = 0,
                Duration = TimeSpan.FromSeconds(0.15)
            };

            Storyboard.SetTarget(heightAnimation, this);
            Storyboard.SetTargetProperty(heightAnimation, new PropertyPath(HeightProperty));

            var sb = new Storyboard
            {
                Children = { heightAnimation }
            };

            // Hooked before Begin, so MessageBannerClosed is raised only after the shrink
            // completes, not when Close is called.
            sb.Completed += CloseAnimationCompleted;

            sb.Begin();
        }

        private void CloseAnimationCompleted(object sender, EventArgs e)
        {
            MessageBannerClosed?.Invoke(this, EventArgs.Empty);
        }

        #endregion

        #region Close View

        /// <summary>
        /// Each call builds and starts a new storyboard, so calling it twice raises
        /// MessageBannerClosed twice.
        /// </summary>
        public void Close()
        {
            DestroyTimer();
            AnimateCloseView();
        }

        private void DestroyTimer()
        {
            if (_autoCloseTimer != null)
            {
                _autoCloseTimer.Elapsed -= TimerFired;
                _autoCloseTimer.Stop();
                _autoCloseTimer?.Dispose();
                _autoCloseTimer = null;
            }
        }

        #endregion

        #region Button Click Event
        private void CloseButton_Click(object sender, RoutedEventArgs e)
        {
            Close();
        }


        #endregion

        #region Refresh Banner Content
        /// <summary>
        /// Reapplies every visual setting and restarts or cancels auto-close without creating a new
        /// control.
        /// </summary>
        public void RefreshUIWithNewMessage(string message, bool isFailure, bool shouldAutoClose, bool shouldShowCloseButton, bool isInfo, string url)
        {
            SetupUI(message, isFailure, shouldAutoClose, shouldShowCloseButton, isInfo, url);
        }

        #endregion

        #region Request Navigate Hyperlink
        private void Hyperlink_RequestNavigate(object sender, System.Windows.Navigation.RequestNavigateEventArgs e)
        {
            // Opens the address through the shell's default handler. Marking the event handled
            // stops it from routing further.
            System.Diagnostics.Process.Start(new ProcessStartInfo(e.Uri.AbsoluteUri) { UseShellExecute = true });
            e.Handled = true;
        }
        #endregion

    }
}
