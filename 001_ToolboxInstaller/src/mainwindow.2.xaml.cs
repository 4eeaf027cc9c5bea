using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using Serilog;
using Toolbox.Installer.Common;

namespace Toolbox.Installer;

public partial class MainWindow
{
  private readonly string? _installCommand;

  protected override System.Windows.Controls.Grid InnerGrid => Grid;

  public MainWindow(bool isSilent, bool showUi, string? installCommand) : base(isSilent, showUi)
  {
    ViewModel.Title = Resources.MainWindow_JetBrains_Toolbox_Setup;
    _installCommand = installCommand;
    InitializeComponent();
  }

  /// <summary>
  /// The start page yields the parameters that configure the extraction page, so the order is
  /// fixed.
  /// </summary>
  protected override async Task ShowPages()
  {
    try
    {
      var page1 = ChangePage(() => new StartInstallPage(IsSilent, _installCommand));
      var startParams = await TaskHelper.RunOnBackgroundThread(page1.FinishedAsync);
      HandleCurrentExceptions(null);
      var progressViewModel = new ExtractProgressViewModel(startParams);
      var page2 = ChangePage(() => new ProgressPage(progressViewModel));
      await TaskHelper.RunOnBackgroundThread(page2.FinishedAsync);
      HandleCurrentExceptions(null);
      Log.Information("Done showing pages");
    }
    catch (Exception e)
    {
      // Failures from either page are unwrapped when they come as an AggregateException. The
      // window closes in every case.
      var aggregateException = e as AggregateException;
      IReadOnlyCollection<Exception>? exceptions = aggregateException?.InnerExceptions;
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
