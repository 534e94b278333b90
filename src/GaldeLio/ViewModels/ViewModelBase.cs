using System.ComponentModel;
using System.Runtime.CompilerServices;

namespace GaldeLio.ViewModels;

/// <summary>Base dos view models: notificação de mudança de propriedade.</summary>
public abstract class ViewModelBase : INotifyPropertyChanged
{
    public event PropertyChangedEventHandler? PropertyChanged;

    /// <summary>Atribui e avisa; devolve se o valor mudou.</summary>
    protected bool Set<T>(ref T field, T value, [CallerMemberName] string? name = null)
    {
        if (EqualityComparer<T>.Default.Equals(field, value)) return false;
        field = value;
        Raise(name ?? string.Empty);
        return true;
    }

    /// <summary>Avisa a mudança das propriedades dadas; <c>string.Empty</c> = todas.</summary>
    protected void Raise(params string[] names)
    {
        foreach (var name in names) PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(name));
    }
}
