using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;

namespace Toolbox.Installer.Common;

/// <summary>
/// Shows the progress of a ProgressViewModel's job; Cancel cancels the job's Cts.
/// </summary>
public partial class ProgressPage : UserControl
{
  public ProgressViewModel ViewModel { get; }

  public ProgressPage(ProgressViewModel viewModel)
  {
    ViewModel = viewModel;
    InitializeComponent();

    MainLayout.DataContext = ViewModel;
  }

  public Task FinishedAsync() => ViewModel.FinishedAsync();

  private void CancelButton_OnClick(object sender, RoutedEventArgs e)
  {
    ViewModel.Cts.Cancel();
  }
}
