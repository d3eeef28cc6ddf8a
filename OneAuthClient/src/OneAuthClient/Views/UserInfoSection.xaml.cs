namespace OneAuthClient.Views
{
    /// <summary>
    /// The user's e-mail (or the device's name) and the refresh button.
    /// </summary>
    public partial class UserInfoSection : System.Windows.Controls.UserControl
    {
        /// <summary>
        /// OneAuthUserInfo fills the e-mail text and hooks the refresh button.
        /// </summary>
        public UserInfoSection()
        {
            InitializeComponent();
        }
    }
}
