/*
 * ICommand that wraps either a parameterised or a parameterless pair of delegates, depending on
 * which constructor ran. Only that pair is set. CanExecuteChanged is routed to
 * CommandManager.RequerySuggested, so WPF re-queries CanExecute on its own triggers rather than on
 * explicit raises.
 */
using System;
using System.Windows.Input;

namespace beltetro.ellaLin.Infrastructure.Helpers;

public class RelayCommand : ICommand
{
    private readonly Action<object> executeWithParam;
    private readonly Action executeWithoutParam;
    private readonly Func<object, bool> canExecuteWithParam;
    private readonly Func<bool> canExecuteWithoutParam;

    /// <summary>
    /// A null execute throws ArgumentNullException. A null canExecute means the command is always
    /// enabled.
    /// </summary>
    public RelayCommand(Action<object> execute, Func<object, bool> canExecute = null)
    {
        executeWithParam = execute ?? throw new ArgumentNullException("execute");
        canExecuteWithParam = canExecute;
    }

    public RelayCommand(Action execute, Func<bool> canExecute = null)
    {
        executeWithoutParam = execute ?? throw new ArgumentNullException("execute");
        canExecuteWithoutParam = canExecute;
    }

    public event EventHandler CanExecuteChanged
    {
        add { CommandManager.RequerySuggested += value; }
        remove { CommandManager.RequerySuggested -= value; }
    }

    /// <summary>
    /// The parameterised predicate wins if set. Otherwise a missing parameterless predicate counts
    /// as true.
    /// </summary>
    public bool CanExecute(object parameter)
    {
        if (canExecuteWithParam != null)
            return canExecuteWithParam(parameter);

        return canExecuteWithoutParam == null || canExecuteWithoutParam();
    }

    /// <summary>
    /// Commands built with the parameterless constructor ignore the parameter.
    /// </summary>
    public void Execute(object parameter)
    {
        if (executeWithParam != null)
            executeWithParam(parameter);
        else
            executeWithoutParam();
    }
}
