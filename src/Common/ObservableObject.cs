/*
 * Base for view models: SetProperty stores a value and raises PropertyChanged only when it differs
 * under the type's default equality, so a binding updates once per real change.
 */
using System.ComponentModel;
using System.Runtime.CompilerServices;

namespace ExplorerGrid.Common;

/// <summary>ViewModel の基底。プロパティ変更を通知する。</summary>
public abstract class ObservableObject : INotifyPropertyChanged
{
    public event PropertyChangedEventHandler? PropertyChanged;

    protected void OnPropertyChanged([CallerMemberName] string? name = null)
        => PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(name));

    /// <summary>値が変わったときだけ代入して通知し、変わったかどうかを返す。</summary>
    protected bool SetProperty<T>(ref T field, T value, [CallerMemberName] string? name = null)
    {
        if (EqualityComparer<T>.Default.Equals(field, value)) return false;
        field = value;
        OnPropertyChanged(name);
        return true;
    }
}
