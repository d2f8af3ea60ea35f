/*
 * Base for bindable objects: SetProperty stores a value and raises PropertyChanged with the
 * caller's property name only when the default equality comparer sees a change, returning whether
 * it did.
 */
using System.ComponentModel;
using System.Runtime.CompilerServices;

namespace SoldaLio.Launcher.ViewModels;

public abstract class ObservableObject : INotifyPropertyChanged
{
    public event PropertyChangedEventHandler? PropertyChanged;

    protected bool SetProperty<T>(ref T field, T value, [CallerMemberName] string? propertyName = null)
    {
        if (EqualityComparer<T>.Default.Equals(field, value))
        {
            return false;
        }

        field = value;
        OnPropertyChanged(propertyName);
        return true;
    }

    protected void OnPropertyChanged([CallerMemberName] string? propertyName = null)
        => PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
}
