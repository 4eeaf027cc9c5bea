using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using System.IO.Compression;
using System.Reflection;
using System.Threading;
using System.Threading.Tasks;
using Serilog;
using Toolbox.Installer.Common;

namespace Toolbox.Installer;

/// <summary>
/// This progress page stops running instances, swaps in the freshly extracted app, registers the
/// uninstaller and start-menu entry, and can launch the app.
/// </summary>
public sealed class ExtractProgressViewModel : ProgressViewModel
{
  private readonly ToolboxStartParams _toolboxToolboxStartParams;
  public const string StartToolboxEnvVar = "START_JETBRAINS_TOOLBOX_AFTER_INSTALL";
  public const string ExtractInstallCommandEnvVar = "EXTRACT_INSTALL_COMMAND_FROM_CERTIFICATE";

  public const string EuaAcceptedArgument = "--eua-version-accepted";
  public const string StatisticsAllowedArgument = "--statistics-allowed";

  public const string InstallCommandArgument = "--install-command";

  public ExtractProgressViewModel(ToolboxStartParams toolboxToolboxStartParams) : base(Resources.WindowHeader_Toolbox_App_Installer)
  {
    _toolboxToolboxStartParams = toolboxToolboxStartParams;
    HeaderText = Resources.StartInstallPageViewModel_Welcome_to__0__Setup;
    IsIndeterminate = true;
    Progress = 0;
    Status = string.Format(Resources.ExtractProgressViewModel_Killing__0__processes, "jetbrains-toolbox.exe");
  }

  public override async Task FinishedAsync()
  {
    string processNameToKill = "jetbrains-toolbox";
    // Running instances can hold files in the install folder open, so they are stopped first. A
    // failure is only logged, since processes of other users may be out of reach.
    if (!OsUtil.TryKillProcesses(processNameToKill))
    {
      Log.Warning($"Failed to kill all '{processNameToKill}' processes, will continue assuming they are running under diffreent user");
    }

    Cts.Token.ThrowIfCancellationRequested();
    var extractDir = FileUtils.GetInstallPath();
    await Extract(extractDir, () => new ExtractProgressTracker(this));

    var toolboxExePath = Path.Combine(extractDir, "jetbrains-toolbox.exe");
    RegistryIntegration.RegisterUninstaller(extractDir);
    StartMenuIntegration.AddJetBrainsToolbox(toolboxExePath, extractDir);

    Cts.Token.ThrowIfCancellationRequested();

    // An environment variable overrides the default. The default is true only when Install was
    // clicked in the visible UI.
    bool shouldStart = GetEnvVarBoolean(StartToolboxEnvVar, _toolboxToolboxStartParams.IsStartedAutomatically);
    Log.Information($"Autostart={shouldStart}");
    if (shouldStart)
    {
      StartToolbox(toolboxExePath);
    }
  }

  [Localizable(false)]
  private static bool GetEnvVarBoolean(string envVar, bool defaultValue)
  {
    // Accepts "0", "1", or a case-insensitive "true"/"false". An unset or unparseable value falls
    // back to the default.
    var value = Environment.GetEnvironmentVariable(envVar);
    if (value == null)
    {
      return defaultValue;
    }

    if (value.Equals("0", StringComparison.Ordinal))
    {
      return false;
    }

    if (value.Equals("1", StringComparison.Ordinal))
    {
      return true;
    }

    if (bool.TryParse(value, out var bValue))
    {
      return bValue;
    }

    Log.Warning($"Failed to parse boolean value from env var '{envVar}', value is '${value}'. Using default value '{defaultValue}'.");
    return defaultValue;
  }

  public async Task Extract(string destDir, Func<IProgressTracker> progressTracker)
  {
    // The app is built in a sibling folder first, e.g. C:\X\App.tmp for C:\X\App. The old install
    // is deleted only after the new copy is complete, and cancelling before the delete leaves it
    // in place.
    var tmpDestDir = destDir + ".tmp";
    await ExtractImpl(tmpDestDir, progressTracker);
    Cts.Token.ThrowIfCancellationRequested();

    Log.Information("Deleting'" + destDir + "'");
    FileUtils.DeleteDirectoryWithContentsWithMoveAside(destDir, this);
    Log.Information($"Deleted '{destDir}'");
    Cts.Token.ThrowIfCancellationRequested();

    Log.Information($"Moving '{tmpDestDir}' -> '{destDir}'");
    // Directory.Move throws if destDir still exists, so the delete just above must come first.
    Directory.Move(tmpDestDir, destDir);
    Log.Information($"Moved '{tmpDestDir}' -> '{destDir}'");
  }

  private async Task ExtractImpl(string destDir, Func<IProgressTracker> progressTracker)
  {
    // This clears leftovers of an interrupted run. ExtractUninstaller needs it, because
    // FileMode.CreateNew fails when Uninstall.exe already exists.
    Log.Information("Deleting'" + destDir + "'");
    FileUtils.DeleteDirectoryWithContentsWithMoveAside(destDir, this);
    Log.Information($"Deleted '{destDir}'");
    Cts.Token.ThrowIfCancellationRequested();

    Log.Information($"Creating '{destDir}'");
    Directory.CreateDirectory(destDir);
    Log.Information($"Created '{destDir}'");
    Cts.Token.ThrowIfCancellationRequested();

    Log.Information($"Extracting application to '{destDir}'");
    await ExtractTools.ExtractAsync("data/jetbrains-toolbox.zip", destDir, progressTracker, Cts.Token);
    Log.Information($"Extracted application to '{destDir}'");
    Cts.Token.ThrowIfCancellationRequested();

    Log.Information($"Extracting uninstaller to '{destDir}'");
    await ExtractUninstaller(destDir, Cts.Token);
    Log.Information($"Extracted uninstaller to '{destDir}'");
    Cts.Token.ThrowIfCancellationRequested();
  }

  private async Task ExtractUninstaller(string extractDir, CancellationToken ct)
  {
    const string uninstallName = "Uninstall.exe";
    var resourcePath = $"data/{uninstallName}";
    using var resourceStream = Assembly.GetExecutingAssembly().GetManifestResourceStream(resourcePath)
                               ?? throw new InvalidOperationException(string.Format(Resources.ExtractProgressViewModel_ExtractUninstaller_Failed_to_find_embedded_resource_with_path_data__0_, uninstallName));
    using var destination = new FileStream(Path.Combine(extractDir, uninstallName), FileMode.CreateNew, FileAccess.Write);
    // The buffer is the size of the whole resource, so the copy needs a single buffer pass.
    await resourceStream.CopyToAsync(destination, (int)resourceStream.Length, ct);
  }

  [Localizable(false)]
  private void StartToolbox(string toolboxExePath)
  {
    string toolboxParentDir = Path.GetDirectoryName(toolboxExePath) ?? throw new InvalidOperationException($"Couldn't find parent directory of {toolboxExePath}");

    if (!File.Exists(toolboxExePath))
    {
      throw new InvalidOperationException($"'{toolboxExePath}' does not exist. JetBrains Toolbox installation is corrupted");
    }

    var toolboxArgs = new List<string>();

    var installCommand = _toolboxToolboxStartParams.InstallCommand;
    // A tag in the executable replaces the passed-in command unless the variable is "0" or
    // "false". If extraction throws, the passed-in command stays.
    if (GetEnvVarBoolean(ExtractInstallCommandEnvVar, true))
    {
      try
      {
        installCommand = CertificateTagExtractor.ExtractInstallCommand();
      }
      catch (Exception e)
      {
        Log.Warning(e, "Error extracting install command from certificate.");
      }
    }

    // base64 encoded
    if (installCommand is { Length: > 0 })
    {
      Log.Debug($"Successfully extracted install command of {installCommand.Length} characters");
      // Only the base64 alphabet passes. Arguments are joined with spaces into one command line,
      // so this keeps out spaces and quotes that would split or change it. One bad character drops
      // the whole command, and the app starts without it.
      bool allBase4 = true;
      int count = installCommand.Length;
      for (int i = 0; i < count; i++)
      {
        char c = installCommand[i];
        if (c is >= '0' and <= '9' or >= 'A' and <= 'Z' or >= 'a' and <= 'z' or '+' or '/' or '=')
        {
          continue;
        }

        Log.Warning($"Install command has an invalid char {c} at position {i}. Ignoring it.");
        allBase4 = false;
        break;
      }

      if (allBase4)
      {
        toolboxArgs.Add(InstallCommandArgument);
        toolboxArgs.Add(installCommand);
      }
    }

    // The argument string is either empty or "--install-command <value>".
    var tbStart = new ProcessStartInfo(toolboxExePath, string.Join(" ", toolboxArgs)) { UseShellExecute = false, WorkingDirectory = toolboxParentDir };

    Log.Information($"Starting '{tbStart.FileName}' arguments '{tbStart.Arguments}' working directory {tbStart.WorkingDirectory} " + $"shellExecute {tbStart.UseShellExecute}");

    Process.Start(tbStart);
  }

  /// <summary>
  /// Maps entry counts to percent; for example, 50 of 200 entries gives 25.
  /// </summary>
  private class ExtractProgressTracker(ProgressViewModel progress) : IProgressTracker
  {
    private readonly int _previousValue = 0;
    private readonly string _previousName = "";
    private readonly ProgressViewModel _progress = progress;
    private long _maxValue;

    public void SetMaxValue(long maxValue)
    {
      // A non-positive maximum switches the bar to indeterminate.
      _progress.IsIndeterminate = maxValue <= 0;
      _maxValue = maxValue;
    }

    public void OnProgress(long value)
    {
      UpdateProgress(_previousName, value);
    }

    public void OnProgress(string name)
    {
      UpdateProgress(name, _previousValue);
    }

    private void UpdateProgress(string name, long value)
    {
      var progress = 100.0 * value / _maxValue;
      _progress.Progress = progress;
      _progress.Status = string.Format(Resources.ExtractProgressTracker_OnProgress_Extracting__0____1_0_0__, name, (int)progress);
    }
  }
}
