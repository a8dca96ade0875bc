using System.ComponentModel;
using System.Runtime.CompilerServices;

namespace AlriVio.Agent.Tray.ViewModels;

/// <summary>Change notification for the tray's view models.</summary>
public abstract class NotifyBase : INotifyPropertyChanged
{
    public event PropertyChangedEventHandler? PropertyChanged;

    protected void Raise(params string[] names)
    {
        foreach (var name in names) PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(name));
    }

    /// <summary>Stores the value and raises the property and each dependent name; false when unchanged.</summary>
    protected bool Set<TValue>(ref TValue field, TValue value, string[]? also = null, [CallerMemberName] string name = "")
    {
        if (EqualityComparer<TValue>.Default.Equals(field, value)) return false;
        field = value;
        Raise(name);
        if (also is not null) Raise(also);
        return true;
    }
}
