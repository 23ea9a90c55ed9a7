using System.ComponentModel;
using System.Runtime.CompilerServices;

namespace ManageLegion.Source.Classes
{
    /// <summary>
    /// Base of the classes whose properties are bound by the window.
    /// </summary>
    public class ChangeablePropertyContainer : INotifyPropertyChanged
    {
        public event PropertyChangedEventHandler PropertyChanged;

        protected void NotifyPropertyChanged([CallerMemberName] string propertyName = "")
        {
            if (PropertyChanged != null)
            {
                PropertyChanged.Invoke(this, new PropertyChangedEventArgs(propertyName));
            }
        }
    }
}
