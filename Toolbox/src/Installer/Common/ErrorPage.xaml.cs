/*
 * Error screen whose caller awaits FinishedAsync: the task completes with true when Retry is
 * pressed and with false on Cancel. Once RetryButtonClosesApp is set, Retry closes the hosting
 * window instead and the task is left pending.
 */
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;

namespace Toolbox.Installer.Common;

public partial class ErrorPage : UserControl
{
  private readonly TaskCompletionSource<bool> _retryRequested = new();

  public ErrorViewModel ViewModel { get; }

  public ErrorPage() : this(new ErrorViewModel("Header"))
  { }

  public ErrorPage(ErrorViewModel viewModel)
  {
    ViewModel = viewModel;
    InitializeComponent();

    // Binds only MainLayout to the view model, not the whole control.
    MainLayout.DataContext = ViewModel;
  }

  public Task<bool> FinishedAsync() => _retryRequested.Task;

  private void RetryButton_OnClick(object sender, RoutedEventArgs e)
  {
    // In failure mode, set by ShowFailure, the retry button acts as Close.
    if (!ViewModel.RetryButtonClosesApp)
      _retryRequested.SetResult(true);
    else
      Window.GetWindow(this)?.Close();
  }
  private void CancelButton_OnClick(object sender, RoutedEventArgs e)
  {
    _retryRequested.SetResult(false);
  }
}
