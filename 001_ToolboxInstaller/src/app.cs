using System;
using System.CodeDom.Compiler;
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Threading.Tasks;
using System.Windows;
using Serilog;
using Toolbox.Installer.Common;

namespace Toolbox.Installer;

/// <summary>
/// Interaction logic for App.xaml
/// This is also the entry point of the app
/// </summary>
public partial class App
{
  protected override void OnStartup(StartupEventArgs e)
  {
    base.OnStartup(e);

    InjectCustomResourceManager<Resources>("Toolbox.Installer");
    InjectCustomResourceManager<CommonResources>("Toolbox.Installer.Common.CommonResources");
    // Any command-line argument selects console mode. No window is created, and the app shuts down
    // once the command returns. If the command throws, the exception propagates out of OnStartup
    // instead.
    var args = Arguments;
    if (args is { Count: > 0 })
    {
      RunAsConsoleApplication(args);
      Shutdown();
    }
    else
    {
      MainWindow = new MainWindow(IsSilent, ShowUi, InstallCommand);
      if (ShowUi)
      {
        MainWindow.Show();
      }
    }
  }

  private static void RunAsConsoleApplication(IReadOnlyList<string> args)
  {
    ExtractProgressViewModel extractor;
    string extractDir;
    switch (args[0])
    {
      case "self-extract":
        Log.Information("Self-extract requested");
        if (args.Count < 2)
        {
          throw new InvalidOperationException("Extract directory missing. Syntax: 'installer.exe self-extract <DESTINATION>'");
        }

        extractDir = args[1];
        Log.Information($"Target directory for extraction: {extractDir}");
        var startParams = new ToolboxStartParams(false, null);
        extractor = new ExtractProgressViewModel(startParams);
        // Extract runs on a pool thread so that its awaits do not try to resume on the UI thread
        // that Wait is blocking. Wait wraps any failure in an AggregateException.
        Task.Run(() => extractor.Extract(extractDir, () => new NullProgressTracker())).Wait();
        Log.Information($"Successfully extracted to '{extractDir}'");
        break;
      default:
        throw new InvalidOperationException($"Unknown command: '{args[0]}'");
    }
  }
}
