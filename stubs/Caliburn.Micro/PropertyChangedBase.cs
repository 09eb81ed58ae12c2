// Stand-in for Caliburn.Micro 3.x PropertyChangedBase: raises PropertyChanged by name.
using System.ComponentModel;
using System.Runtime.CompilerServices;

namespace Caliburn.Micro
{
    public class PropertyChangedBase : INotifyPropertyChanged
    {
        public event PropertyChangedEventHandler PropertyChanged;

        public virtual void NotifyOfPropertyChange([CallerMemberName] string propertyName = null)
        {
            // Raised on the calling thread; Caliburn.Micro marshals it to the UI thread.
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
        }
    }
}
