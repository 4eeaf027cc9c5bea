using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using System.Windows;
using Toolbox.Installer.Common;

namespace Toolbox.Installer;

/// <summary>
/// Interaction logic for App.xaml
/// This is also the entry point of the app
/// </summary>
public partial class App : ApplicationBase
{
  /// <summary>
  /// Any command-line argument switches to headless mode: the command runs and the app shuts down
  /// without ever creating a window.
  /// </summary>
  protected override void OnStartup(StartupEventArgs e)
  {
    base.OnStartup(e);
    InjectCustomResourceManager<Resources>("Toolbox.Installer");
    InjectCustomResourceManager<CommonResources>("Toolbox.Installer.Common.CommonResources");

    // Any command-line argument selects console mode. No window is created, and the app shuts down
    // once the command returns. If the command throws, the failure is logged and the exit code is 1.
    var args = Arguments;
    if (args is { Count: > 0 })
    {
      try
      {
        RunAsConsoleApplication(args);
        Shutdown(0);
      }
      catch (Exception exception)
      {
        Log.Error(exception, "Command failed");
        Shutdown(1);
      }
    }
    else
    {
      MainWindow = new MainWindow(IsSilent, ShowUi, InstallCommand);
      if (ShowUi)
        MainWindow.Show();
    }
  }

  /// <summary>
  /// Only "self-extract &lt;DESTINATION&gt;" is accepted. Extra arguments are ignored, and any
  /// other first argument throws.
  /// </summary>
  private static void RunAsConsoleApplication(IReadOnlyList<string> args)
  {
    if (args[0] == "self-extract")
    {
      Log.Information($"Self-extract requested");
      if (args.Count < 2)
        throw new InvalidOperationException("Extract directory missing. Syntax: 'installer.exe self-extract <DESTINATION>'");

      var extractDir = args[1];
      Log.Information($"Target directory for extraction: {extractDir}");

      // Auto-start is off and no install command is given, so only extraction runs. Wait blocks
      // startup until it ends and rethrows any failure wrapped in an AggregateException.
      var toolboxStartParams = new ToolboxStartParams(false, null);
      var extractor = new ExtractProgressViewModel(toolboxStartParams);
      // Extract runs on a pool thread so that its awaits do not try to resume on the UI thread
      // that Wait is blocking. Wait wraps any failure in an AggregateException.
      Task.Run(async () => await extractor.Extract(extractDir, () => new NullProgressTracker())).Wait();

      Log.Information($"Successfully extracted to '{extractDir}'");
    }
    else
    {
      throw new InvalidOperationException($"Unknown command: '{args[0]}'");
    }

  }
}
