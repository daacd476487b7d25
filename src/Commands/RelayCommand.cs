/*
 * Adapts delegates to WPF's ICommand. Execute passes the parameter to the stored action, and
 * CanExecute asks the optional predicate. CanExecuteChanged handlers are hooked onto
 * CommandManager.RequerySuggested, so WPF decides when commands are re-queried.
 */
using System;
using System.Windows.Input;

namespace Solraro.App.Commands;

/// <summary>
/// Einfache ICommand-Implementierung für MVVM.
/// </summary>
public sealed class RelayCommand : ICommand
{
    private readonly Action<object?> _execute;
    private readonly Predicate<object?>? _canExecute;

    public RelayCommand(Action execute)
    {
        _execute = _ => execute();
    }

    public RelayCommand(Action<object?> execute, Predicate<object?>? canExecute = null)
    {
        _execute = execute ?? throw new ArgumentNullException(nameof(execute));
        _canExecute = canExecute;
    }

    /// <summary>
    /// Without a predicate, including via the parameterless constructor, the command is always
    /// executable.
    /// </summary>
    public bool CanExecute(object? parameter) => _canExecute?.Invoke(parameter) ?? true;

    public void Execute(object? parameter) => _execute(parameter);

    public event EventHandler? CanExecuteChanged
    {
        add => CommandManager.RequerySuggested += value;
        remove => CommandManager.RequerySuggested -= value;
    }
}
