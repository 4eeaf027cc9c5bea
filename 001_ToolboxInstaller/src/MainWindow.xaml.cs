using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using Toolbox.Installer.Common;

namespace Toolbox.Installer;

public partial class MainWindow : MainWindowBase
{
  private readonly string _installCommand;

  protected override Grid InnerGrid => Grid;

  public MainWindow(bool isSilent, bool showUi, string installCommand) : base(isSilent, showUi)
  {
    ViewModel.Title = Resources.MainWindow_JetBrains_Toolbox_Setup;
    _installCommand = installCommand;
    InitializeComponent();
  }

  /// <summary>
  /// Pages run in order: the start page completes with the start params, which then drive the
  /// progress page. In silent mode the start page completes as soon as it is built.
  /// </summary>
  protected override async Task ShowPages()
  {
    var startInstallPage = new StartInstallPage(IsSilent, _installCommand);
    var installParams = await ShowPage(() => startInstallPage.FinishedAsync(), () => startInstallPage);
    var progressViewModel = new ExtractProgressViewModel(installParams);
    await ShowPage(() => progressViewModel.FinishedAsync(), () => new ProgressPage(progressViewModel));
  }
}
