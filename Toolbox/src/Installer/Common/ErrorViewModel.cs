/*
 * View model for the error page, built on the shared layout view model. Each exception added to
 * Exceptions appends its message as a line of ErrorMessage, and SetExceptions fills the collection
 * through ExceptionDiagnostics. ShowFailure turns the page into a single Close button. Its two
 * commands open the support page or show the current log file in Explorer.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Diagnostics;
using System.Windows;
using System.Windows.Input;

namespace Toolbox.Installer.Common;

public class ErrorViewModel : MainLayoutViewModel
{
  private string _errorMessage = "";

  public string ErrorMessage
  {
    get => _errorMessage;
    set => SetField(ref _errorMessage, value);
  }

  private bool _retryButtonClosesApp;

  public bool RetryButtonClosesApp
  {
    get => _retryButtonClosesApp;
    set => SetField(ref _retryButtonClosesApp, value);
  }

  private Visibility _cancelButtonVisibility;

  public Visibility CancelButtonVisibility
  {
    get => _cancelButtonVisibility;
    set => SetField(ref _cancelButtonVisibility, value);
  }

  /// <summary>
  /// Shell execution lets the support URL open in the default browser.
  /// </summary>
  private ICommand _openSupportUrlCommand = new SimpleDelegateCommand(_ => Process.Start(new ProcessStartInfo
  {
    FileName = Constants.SupportURL,
    UseShellExecute = true
  }));

  public ICommand OpenSupportUrlCommand
  {
    get => _openSupportUrlCommand;
    set => SetField(ref _openSupportUrlCommand, value);
  }

  /// <summary>
  /// Shows the current log file selected in Explorer; it does nothing when ApplicationBase.LogFile
  /// is not set, and start failures are swallowed.
  /// </summary>
  private ICommand _collectLogsCommand = new SimpleDelegateCommand(_ =>
  {
    try
    {
      var logFile = ApplicationBase.LogFile;
      if (string.IsNullOrEmpty(logFile))
        return;

      Process.Start(new ProcessStartInfo
      {
        FileName = "explorer.exe",
        Arguments = $"/select,\"{logFile}\"",
        UseShellExecute = true
      });
    }
    catch
    {
    }
  });

  public ICommand CollectLogsCommand
  {
    get => _collectLogsCommand;
    set => SetField(ref _collectLogsCommand, value);
  }

  public static readonly ErrorViewModel Nothing = new("Nothing");

  /// <summary>
  /// The change handler is attached in the constructor, so a collection assigned through the setter
  /// no longer updates ErrorMessage.
  /// </summary>
  public ObservableCollection<DiagnosedException> Exceptions { get; set; } = new();

  public ErrorViewModel(string windowHeader, bool uninstalling = false)
  {
    DescriptionText = string.Empty;
    SecondaryContentVisibility = Visibility.Collapsed;
    WindowHeaderText = windowHeader;
    HeaderText = $"An error occurred during {(uninstalling ? "uninstallation" : "installation")}.";

    Exceptions.CollectionChanged += ExceptionsOnCollectionChanged;
  }

  public void ShowFailure()
  {
    CancelButtonVisibility = Visibility.Collapsed;
    RetryButtonText = "Close";
    RetryButtonClosesApp = true;
  }

  private void ExceptionsOnCollectionChanged(object? sender, System.Collections.Specialized.NotifyCollectionChangedEventArgs e)
  {
    // Only additions append text; other changes leave ErrorMessage as it is.
    if (e.Action != System.Collections.Specialized.NotifyCollectionChangedAction.Add)
      return;

    foreach (var ex in e.NewItems!)
    {
      if (ex is Exception exception)
      {
        ErrorMessage += exception.Message + Environment.NewLine;
      }
    }
  }

  /// <summary>
  /// Each exception is diagnosed against installPath before it is added, so the page shows the
  /// diagnosed title and details.
  /// </summary>
  public void SetExceptions(IReadOnlyCollection<Exception> exceptions, string installPath)
  {
    Exceptions.Clear();
    foreach (var ex in exceptions)
    {
      Exceptions.Add(ExceptionDiagnostics.Diagnose(ex, installPath));
    }
  }
}
