/*
 * Gives view models INotifyPropertyChanged. A setter calls OnPropertyChanged with no argument, and
 * the compiler fills in the property's name.
 */
using System.ComponentModel;
using System.Runtime.CompilerServices;

namespace NorvaVan.Dialog.UI.Messages
{
    public abstract class PropertyChangeNotificationBase : INotifyPropertyChanged
    {
        public event PropertyChangedEventHandler PropertyChanged;

        protected void OnPropertyChanged([CallerMemberName] string propertyName = null)
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
        }
    }
}
