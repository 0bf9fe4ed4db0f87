/*
 * Gives view models change notification: SetProperty stores a value and raises PropertyChanged
 * only on a real change, using the calling property's name by default.
 */
using System.ComponentModel;
using System.Runtime.CompilerServices;

namespace SelreVia.ViewModels
{
    public abstract class BaseViewModel : INotifyPropertyChanged
    {
        public event PropertyChangedEventHandler? PropertyChanged;

        protected bool SetProperty<T>(ref T storage, T value, [CallerMemberName] string? propertyName = null)
        {
            // Equals uses the type's own equality, so assigning an equal value returns false and
            // raises nothing.
            if (Equals(storage, value)) return false;

            storage = value;
            OnPropertyChanged(propertyName);
            return true;
        }

        protected void OnPropertyChanged([CallerMemberName] string? propertyName = null)
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
        }
    }
}
