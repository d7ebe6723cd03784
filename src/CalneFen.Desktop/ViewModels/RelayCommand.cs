/*
 * Synchronous ICommand over an action and an optional predicate. Without a predicate it is always
 * executable, and CanExecuteChanged fires only through RaiseCanExecuteChanged.
 */
using System.Windows.Input;

namespace CalneFen.Desktop.ViewModels;

public sealed class RelayCommand(Action<object?> execute, Predicate<object?>? canExecute = null) : ICommand
{
    /// <summary>
    /// Adapts parameterless delegates by ignoring the command parameter. A null canExecute stays
    /// null.
    /// </summary>
    public RelayCommand(Action execute, Func<bool>? canExecute = null)
        : this(_ => execute(), canExecute is null ? null : _ => canExecute())
    {
    }

    public bool CanExecute(object? parameter) => canExecute?.Invoke(parameter) ?? true;

    public void Execute(object? parameter) => execute(parameter);

    public event EventHandler? CanExecuteChanged;

    public void RaiseCanExecuteChanged() => CanExecuteChanged?.Invoke(this, EventArgs.Empty);
}
