/*
 * Wraps an action and a predicate as a WPF ICommand. Execute checks the predicate again and does
 * nothing when it is false, and CanExecuteChanged is raised only when the view model calls
 * RaiseCanExecuteChanged.
 */
using System.Windows.Input;

namespace NvrViewer.ViewModels;

/// <summary>ICommand over a delegate; the view model says when CanExecute may have changed.</summary>
public sealed class RelayCommand : ICommand
{
    private readonly Action _execute;
    private readonly Func<bool> _canExecute;

    public RelayCommand(Action execute, Func<bool> canExecute)
    {
        _execute = execute;
        _canExecute = canExecute;
    }

    public event EventHandler? CanExecuteChanged;

    public bool CanExecute(object? parameter) => _canExecute();

    public void Execute(object? parameter)
    {
        if (_canExecute())
            _execute();
    }

    public void RaiseCanExecuteChanged() => CanExecuteChanged?.Invoke(this, EventArgs.Empty);
}
