using System.Windows.Input;

namespace FiniteSuite.Core;

/// <summary>
/// A command that runs a delegate, with or without the bound parameter; it is always executable.
/// </summary>
public sealed class RelayCommand : ICommand
{
    private readonly Action<object?> _execute;

    public RelayCommand(Action execute) => _execute = _ => execute();

    public RelayCommand(Action<object?> execute) => _execute = execute;

    /// <summary>
    /// Never raised, since CanExecute never changes.
    /// </summary>
    public event EventHandler? CanExecuteChanged { add { } remove { } }

    public bool CanExecute(object? parameter) => true;

    public void Execute(object? parameter) => _execute(parameter);
}
