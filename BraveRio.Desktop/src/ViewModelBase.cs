/*
 * Provides a view-model base that raises PropertyChanged with the caller's member name, plus an
 * ICommand built from delegates whose re-query notifications come from WPF's CommandManager.
 */
namespace BraveRio.Desktop;
using System.ComponentModel;
using System.Runtime.CompilerServices;
using System.Windows.Input;

internal abstract class ViewModelBase : INotifyPropertyChanged
{
    public event PropertyChangedEventHandler? PropertyChanged;

    protected void Raise([CallerMemberName] string? name = null)
        => PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(name));

    /// <summary>
    /// Returns false and raises nothing when object.Equals reports the value unchanged, so callers
    /// can run follow-up work only on real changes.
    /// </summary>
    protected bool Set<T>(ref T field, T value, [CallerMemberName] string? name = null)
    {
        if (Equals(field, value)) return false;
        field = value;
        Raise(name);
        return true;
    }
}

internal sealed class RelayCommand : ICommand
{
    private readonly Action<object?> execute;
    private readonly Predicate<object?>? canExecute;

    public RelayCommand(Action<object?> execute, Predicate<object?>? canExecute = null)
    {
        this.execute = execute;
        this.canExecute = canExecute;
    }

    public bool CanExecute(object? parameter) => canExecute == null || canExecute(parameter);
    public void Execute(object? parameter) => execute(parameter);
    /// <summary>
    /// Handlers join the global RequerySuggested event, so CanExecute is re-evaluated whenever WPF
    /// suggests a re-query, with no explicit raise method.
    /// </summary>
    public event EventHandler? CanExecuteChanged
    {
        add => CommandManager.RequerySuggested += value;
        remove => CommandManager.RequerySuggested -= value;
    }
}
