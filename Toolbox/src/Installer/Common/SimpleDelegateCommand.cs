/*
 * Command that always runs its delegate, with the parameter passed on.
 */
using System;
using System.Windows.Input;

namespace Toolbox.Installer.Common;

public class SimpleDelegateCommand : ICommand
{
  public SimpleDelegateCommand(Action<object?> executeDelegate)
  {
    _executeDelegate = executeDelegate;
  }

  public void Execute(object? parameter) => _executeDelegate(parameter);

  /// <summary>
  /// Always enabled, so the delegate runs on every invocation.
  /// </summary>
  public bool CanExecute(object? parameter) => true;

  public event EventHandler? CanExecuteChanged
  {
    // Subscribers are attached to CommandManager.RequerySuggested, so WPF's global requery events
    // stand in for a change event of this command.
    add => CommandManager.RequerySuggested += value;
    remove => CommandManager.RequerySuggested -= value;
  }

  private readonly Action<object?> _executeDelegate;
}
