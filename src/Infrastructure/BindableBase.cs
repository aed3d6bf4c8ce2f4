using System.ComponentModel;
using System.Runtime.CompilerServices;

namespace FenriTra.App.Infrastructure;

/// <summary>
/// Raises PropertyChanged for bindings. SetProperty reports whether the value changed, so setters
/// can raise dependent properties only on a real change.
/// </summary>
public abstract class BindableBase : INotifyPropertyChanged
{
    public event PropertyChangedEventHandler? PropertyChanged;

    protected bool SetProperty<T>(ref T field, T value, [CallerMemberName] string? name = null)
    {
        if (EqualityComparer<T>.Default.Equals(field, value))
        {
            return false;
        }

        field = value;
        RaisePropertyChanged(name);
        return true;
    }

    protected void RaisePropertyChanged([CallerMemberName] string? name = null)
    {
        PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(name));
    }
}
