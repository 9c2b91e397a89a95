using System.ComponentModel;
using System.Runtime.CompilerServices;

namespace Ace.App.Screens;

/// <summary>
/// Property-change plumbing shared by every view-model: a setter that reports only real changes,
/// and a way to report a derived property.
/// </summary>
public abstract class ViewModelBase : INotifyPropertyChanged
{
    public event PropertyChangedEventHandler? PropertyChanged;

    /// <summary>
    /// Stores the value and reports the property, but only when it differs from what was there.
    /// Returns whether it changed, so a setter can report the properties derived from it.
    /// </summary>
    protected bool Set<T>(ref T field, T value, [CallerMemberName] string? name = null)
    {
        if (EqualityComparer<T>.Default.Equals(field, value)) return false;
        field = value;
        Raise(name!);
        return true;
    }

    /// <summary>Reports one property as changed, by name.</summary>
    protected void Raise(string name) => PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(name));
}
