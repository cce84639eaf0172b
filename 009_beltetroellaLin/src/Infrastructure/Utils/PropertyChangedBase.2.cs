/*
 * Base class that gives view models a PropertyChanged event. Calling OnPropertyChanged from a
 * property setter raises the event with that property's name, which CallerMemberName fills in.
 */
using System.ComponentModel;
using System.Runtime.CompilerServices;

namespace beltetro.ellaLin.Infrastructure.Utils
{
    public abstract class PropertyChangedBase : INotifyPropertyChanged
    {
        public event PropertyChangedEventHandler PropertyChanged;

        public void OnPropertyChanged([CallerMemberName] string propertyName = null)
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
        }
    }
}
