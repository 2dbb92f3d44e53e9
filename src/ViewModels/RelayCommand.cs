/*
 * Wraps a parameterless action as an ICommand that is always enabled. The command parameter is
 * ignored.
 */
using System.Windows.Input;

namespace DutyIsland.ViewModels;

public class RelayCommand : ICommand
{
    private readonly Action _execute;

    public RelayCommand(Action execute)
    {
        _execute = execute;
    }

    // Always executable, so the event is never raised.
    public event EventHandler? CanExecuteChanged { add { } remove { } }

    public bool CanExecute(object? parameter) => true;

    /// <summary>
    /// The parameter is ignored.
    /// </summary>
    public void Execute(object? parameter) => _execute();
}
