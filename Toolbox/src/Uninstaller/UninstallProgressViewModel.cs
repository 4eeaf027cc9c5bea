/*
 * Does the uninstall work behind the progress page. It kills the app's running processes, then
 * deletes the install directory while leaving the running uninstaller and its folder in place. It
 * then writes a script to the temp folder and launches it to remove the remaining folder after
 * this process exits. Finally it removes the uninstaller's registry entry and the Start menu
 * entries. Status text changes between steps, and cancellation is checked once, after the kill
 * step.
 */
using System;
using System.IO;
using System.Reflection;
using System.Threading.Tasks;
using System.Windows;
using Toolbox.Installer.Common;

namespace Toolbox.Uninstaller;

public class UninstallProgressViewModel : ProgressViewModel
{
    public UninstallProgressViewModel() : base(Resources.WindowHeader_Toolbox_App_Uninstaller)
    {
        HeaderText = string.Empty;
        DescriptionText = Resources.UninstallProgressViewModel__0__is_being_uninstalled;
        IsIndeterminate = true;
        Status = string.Format(Resources.UninstallProgressViewModel_Killing__0__processes,
            Constants.BinaryName);
        SecondaryContentVisibility = Visibility.Collapsed;
    }

    public override Task FinishedAsync()
    {
        // Strips the extension from the executable name to get the bare process name, for example
        // the main binary's name without ".exe".
        var fileName = Path.GetFileNameWithoutExtension(Constants.BinaryName);
        var success = OsUtil.TryKillProcesses(fileName);
        if (!success)
        {
            // A failed kill only logs a warning; the uninstall goes on.
            Log.Warning("Failed to kill all '" + fileName +
                        "' processes, will continue assuming they are running under different user");
        }

        // This is the only cancellation check, so cancelling after this point does not stop
        // deletion.
        Cts.Token.ThrowIfCancellationRequested();
        var extractDir = FileUtils.GetInstallPath();
        Status = string.Format(Resources.FinishedAsync_Deleting_installation_files_from__0_, extractDir);

        // The running executable and its directory are excluded from deletion, because a running
        // file cannot be removed. The cleanup script deletes them later.
        var currentExecutable = Assembly.GetEntryAssembly()!.Location;
        var immediateParent = Path.GetDirectoryName(currentExecutable);
        FileUtils.DeleteDirectoryWithContents(extractDir, this,
            p => FileUtils.AreTheSameFullPaths(p, currentExecutable)
                 || FileUtils.AreTheSameFullPaths(p, immediateParent));

        // The script goes in the temp folder, so it lies outside the directory it deletes.
        var cleanupScript = Path.Combine(Path.GetTempPath(), "uninstall_toolbox.js");
        EmitCleanupScript(extractDir, cleanupScript);
        // The script is started and not waited for. The "/B" option runs wscript in batch mode,
        // which suppresses script errors and prompts.
        System.Diagnostics.Process.Start("wscript", $"/B \"{cleanupScript}\"");

        RegistryIntegration.UnregisterUninstaller();
        StartMenuIntegration.RemoveJetBrainsToolbox(this);
        // All the work above runs synchronously, and an already-completed task is returned.
        return Task.FromResult(true);
    }

    /// <summary>
    /// Uninstaller will delete itself and the folder it is in.
    /// Best you can do is to emit a cleanup script.
    /// </summary>
    private static void EmitCleanupScript(string extractDir, string saveScriptTo)
    {
        // Paths are percent-encoded and decoded in the script with decodeURIComponent, so quotes
        // or backslashes cannot break the JScript string literals. The script deletes itself, then
        // tries to delete the folder up to 40 times, 500 ms apart (about 20 seconds). It stops
        // once a delete succeeds or the folder is gone, and swallows errors from a still-locked
        // folder. Doubled braces are interpolation escapes for literal braces.
        var script = $@"  var fso = new ActiveXObject('Scripting.FileSystemObject');
  var saveScriptTo = decodeURIComponent('{
      Uri.EscapeDataString(saveScriptTo)
      }');
  fso.DeleteFile(saveScriptTo);
  var path = decodeURIComponent('{Uri.EscapeDataString(extractDir)}');
  for (var count = 0; fso.FolderExists(path) && count < 40; count++) {{
      try {{ fso.DeleteFolder(path, true); break; }} catch (e) {{ }}
      WSH.Sleep(500);
  }}";
        Log.Information("Emitting self-cleanup script, contents:\n" + script);
        // Encoding.Unicode writes UTF-16 with a byte-order mark, which wscript recognises.
        File.WriteAllText(saveScriptTo, script, System.Text.Encoding.Unicode);
    }
}
