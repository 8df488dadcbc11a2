using System.Collections.Generic;
using System.ComponentModel;
using System.Runtime.CompilerServices;

namespace MRemoteWin.ViewModels;

/// <summary>The base of every view model: raises <see cref="PropertyChanged"/> for the bindings.</summary>
public abstract class ObservableObject : INotifyPropertyChanged
{
    /// <inheritdoc/>
    public event PropertyChangedEventHandler? PropertyChanged;

    /// <summary>Tells the bindings that <paramref name="name"/> changed; an empty name means every property.</summary>
    protected void OnPropertyChanged([CallerMemberName] string? name = null)
        => PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(name));

    /// <summary>Stores <paramref name="value"/> and notifies, unless it equals what is there;
    /// returns whether it changed.</summary>
    protected bool Set<T>(ref T field, T value, [CallerMemberName] string? name = null)
    {
        // Skipping equal values means a binding writing back the value it just read raises no
        // second notification; reference types compare with their Equals override.
        if (EqualityComparer<T>.Default.Equals(field, value)) return false;
        field = value;
        OnPropertyChanged(name);
        return true;
    }
}
