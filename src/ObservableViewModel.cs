using System.ComponentModel;
using System.Runtime.CompilerServices;

namespace MelreVo;

/// <summary>
/// Base of the bindable workflows and rows. SetProperty stores the value and raises PropertyChanged
/// only when the value actually changes, and tells the caller whether it did.
/// </summary>
public abstract class ObservableViewModel : INotifyPropertyChanged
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

    protected void OnPropertyChanged([CallerMemberName] string? propertyName = null) =>
        PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
}
