/*
 * ICommand implementations that run an asynchronous delegate and refuse to start it again until
 * the previous run ends. Execute sets a running flag, raises CanExecuteChanged so bound controls
 * re-query and disable, awaits the delegate, and clears the flag in finally even when the delegate
 * throws.
 */
using System.Windows.Input;

namespace CalneFen.Desktop.ViewModels;

public sealed class AsyncRelayCommand(Func<Task> execute, Func<bool>? canExecute = null) : ICommand
{
    private bool _isRunning;

    public bool CanExecute(object? parameter) => !_isRunning && (canExecute?.Invoke() ?? true);

    /// <summary>
    /// Because this is async void, an exception from execute is not returned to the caller. It is
    /// rethrown on the captured synchronization context after finally has reset the flag.
    /// </summary>
    public async void Execute(object? parameter)
    {
        if (!CanExecute(parameter))
        {
            return;
        }

        _isRunning = true;
        RaiseCanExecuteChanged();
        try
        {
            await execute();
        }
        finally
        {
            _isRunning = false;
            RaiseCanExecuteChanged();
        }
    }

    public event EventHandler? CanExecuteChanged;

    public void RaiseCanExecuteChanged() => CanExecuteChanged?.Invoke(this, EventArgs.Empty);
}

public sealed class AsyncRelayCommand<T>(Func<T, Task> execute, Predicate<T>? canExecute = null) : ICommand
{
    private bool _isRunning;

    public bool CanExecute(object? parameter) => !_isRunning &&
        (canExecute?.Invoke(ConvertParameter(parameter)) ?? true);

    public async void Execute(object? parameter)
    {
        var value = ConvertParameter(parameter);
        if (!CanExecute(parameter))
        {
            return;
        }

        _isRunning = true;
        RaiseCanExecuteChanged();
        try
        {
            await execute(value);
        }
        finally
        {
            _isRunning = false;
            RaiseCanExecuteChanged();
        }
    }

    public event EventHandler? CanExecuteChanged;

    public void RaiseCanExecuteChanged() => CanExecuteChanged?.Invoke(this, EventArgs.Empty);

    /// <summary>
    /// A null or differently typed parameter becomes default(T), for example 0 for int, and that
    /// value is passed to both delegates.
    /// </summary>
    private static T ConvertParameter(object? parameter) =>
        parameter is T typed ? typed : default!;
}
