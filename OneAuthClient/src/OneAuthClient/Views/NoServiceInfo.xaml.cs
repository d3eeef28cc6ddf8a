namespace OneAuthClient.Views
{
    /// <summary>
    /// A message in place of the service list.
    /// </summary>
    public partial class NoServiceInfo : System.Windows.Controls.UserControl
    {
        /// <summary>
        /// The caller sets stateLabel's content after construction.
        /// </summary>
        public NoServiceInfo()
        {
            InitializeComponent();
        }
    }
}
