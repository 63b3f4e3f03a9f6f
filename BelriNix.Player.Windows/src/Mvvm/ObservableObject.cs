using System.ComponentModel;
using System.Runtime.CompilerServices;

namespace BelriNix.Player.Windows.Mvvm;

/// <summary>Base of the view models: raises PropertyChanged for the bindings of the admin window.</summary>
public abstract class ObservableObject : INotifyPropertyChanged
{
    public event PropertyChangedEventHandler? PropertyChanged;

    /// <summary>Tells the bindings that the named property changed.</summary>
    protected void Raise(string? name) => PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(name));

    /// <summary>Stores the value and raises PropertyChanged when it differs; returns whether it changed.</summary>
    protected bool Set<T>(ref T field, T value, [CallerMemberName] string? name = null)
    {
        if (EqualityComparer<T>.Default.Equals(field, value))
            return false;
        field = value;
        Raise(name);
        return true;
    }
}
