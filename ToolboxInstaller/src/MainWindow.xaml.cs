using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using System.Windows.Controls;
using Toolbox.Installer.Common;

namespace Toolbox.Installer;

public partial class MainWindow : MainWindowBase
{
  private readonly string? _installCommand;

  protected override Grid InnerGrid => Grid;

  public MainWindow(bool isSilent, bool showUi, string? installCommand) : base(isSilent, showUi)
  {
    ViewModel.Title = Toolbox.Installer.Resources.MainWindow_JetBrains_Toolbox_Setup;
    _installCommand = installCommand;
    InitializeComponent();
  }

  /// <summary>
  /// Pages run in order: the start page completes with the start params, which then drive the
  /// progress page. In silent mode the start page completes as soon as it is built.
  /// The start page yields the parameters that configure the extraction page, so the order is
  /// fixed.
  /// </summary>
  protected override async Task ShowPages()
  {
    try
    {
      var startInstallPage = new StartInstallPage(IsSilent, _installCommand);
      var installParams = await ShowPage(() => startInstallPage.FinishedAsync(), () => startInstallPage);
      HandleCurrentExceptions(null);
      var progressViewModel = new ExtractProgressViewModel(installParams);
      await ShowPage(() => progressViewModel.FinishedAsync(), () => new ProgressPage(progressViewModel));
      HandleCurrentExceptions(null);
      Log.Information("Done showing pages");
    }
    catch (Exception e)
    {
      // Failures from either page are unwrapped when they come as an AggregateException. The
      // window closes in every case.
      IReadOnlyCollection<Exception>? exceptions = (e as AggregateException)?.InnerExceptions;
      exceptions ??= new List<Exception> { e };
      HandleCurrentExceptions(exceptions);
    }
    finally
    {
      Log.Information("Closing main window");
      Close();
    }
  }
}
