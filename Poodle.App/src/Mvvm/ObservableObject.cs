using System.ComponentModel;
using System.Runtime.CompilerServices;

namespace Poodle.App.Mvvm;

/// <summary>
/// Base of every view model. <see cref="Set{T}"/> reports whether the value changed, so a setter
/// can skip its follow-up work when nothing did.
/// </summary>
public abstract class ObservableObject : INotifyPropertyChanged
{
    public event PropertyChangedEventHandler? PropertyChanged;

    protected bool Set<T>(ref T field, T value, [CallerMemberName] string? propertyName = null)
    {
        if (EqualityComparer<T>.Default.Equals(field, value)) return false;
        field = value;
        OnPropertyChanged(propertyName);
        return true;
    }

    /// <summary>An empty name tells WPF that every property changed.</summary>
    protected void OnPropertyChanged([CallerMemberName] string? propertyName = null) =>
        PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
}
