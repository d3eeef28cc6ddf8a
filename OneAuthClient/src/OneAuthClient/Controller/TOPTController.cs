/*
 * Gives a view a bindable model of one service's one-time code: BaseInvoker implements
 * INotifyPropertyChanged, and TOPTController keeps three strings whose setters store the value and
 * raise PropertyChanged with the property's name, so bound controls refresh.
 */
namespace OneAuthClient.Controller
{
    public class BaseInvoker : System.ComponentModel.INotifyPropertyChanged
    {
        public event System.ComponentModel.PropertyChangedEventHandler PropertyChanged;
        /// <summary>
        /// CallerMemberName fills in the calling property's name when no name is passed; the
        /// setters below pass theirs explicitly.
        /// </summary>
        protected void OnPropertyRaised([System.Runtime.CompilerServices.CallerMemberName]string name = null)
        {
            PropertyChanged?.Invoke(this, new System.ComponentModel.PropertyChangedEventArgs(name));
        }
    }
    internal class TOPTController: BaseInvoker
    {
        private string _service_name, _topt, _timeleft;

        public string TimeLeft
        {
            get { return _timeleft; }
            // Raises the event on every assignment, even when the value is unchanged.
            set
            {
                _timeleft = value;
                OnPropertyRaised("TimeLeft");
            }
        }

        public string TOTP
        {
            get { return _topt; }
            set
            {
                _topt = value;
                OnPropertyRaised("TOTP");
            }
        }
        public string ServiceName
        {
            get { return _service_name; }
            set
            {
                _service_name = value;
                OnPropertyRaised("ServiceName");
            }
        }

    }
}
