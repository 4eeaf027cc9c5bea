using System;
using System.Diagnostics;

namespace Toolbox.Installer.Common;

public static class OsUtil
{
  /// <summary>
  /// Ends every process of that name, e.g. "app" for app.exe, and waits until each has exited.
  /// Returns false if one could not be ended, for example one of another user.
  /// </summary>
  public static bool TryKillProcesses(string processName)
  {
    var allKilled = true;
    foreach (var process in Process.GetProcessesByName(processName))
    {
      using (process)
      {
        try
        {
          Log.Information($"Killing '{processName}' process {process.Id}");
          process.Kill();
          process.WaitForExit();
        }
        catch (Exception e)
        {
          Log.Warning(e, $"Failed to kill '{processName}' process {process.Id}");
          allKilled = false;
        }
      }
    }

    return allKilled;
  }
}
