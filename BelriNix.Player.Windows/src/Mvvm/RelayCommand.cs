using System.Windows.Input;

namespace BelriNix.Player.Windows.Mvvm;

/// <summary>A command that runs a synchronous action with the command parameter.</summary>
public sealed class RelayCommand(Action<object?> execute) : ICommand
{
    public event EventHandler? CanExecuteChanged { add { } remove { } }

    public bool CanExecute(object? parameter) => true;

    public void Execute(object? parameter) => execute(parameter);
}
