using System.Windows.Input;

namespace BelriNix.Player.Windows.Mvvm;

/// <summary>
/// A command that runs an asynchronous action with the command parameter. It cannot be executed
/// again while a run is in progress; a failure reaches the dispatcher's unhandled-exception handler.
/// </summary>
public sealed class AsyncRelayCommand(Func<object?, Task> execute) : ICommand
{
    private bool _running;

    public event EventHandler? CanExecuteChanged;

    public bool CanExecute(object? parameter) => !_running;

    public async void Execute(object? parameter)
    {
        if (_running)
            return;
        SetRunning(true);
        try { await execute(parameter); }
        finally { SetRunning(false); }
    }

    private void SetRunning(bool running)
    {
        _running = running;
        CanExecuteChanged?.Invoke(this, EventArgs.Empty);
    }
}
