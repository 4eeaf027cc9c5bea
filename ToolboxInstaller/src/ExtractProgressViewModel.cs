using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using System.Reflection;
using System.Threading;
using System.Threading.Tasks;
using Toolbox.Installer.Common;

namespace Toolbox.Installer;

/// <summary>
/// Drives the install: stop running copies, extract, register, then optionally launch. _stage
/// records the last completed step, so a repeated FinishedAsync call resumes after it instead of
/// redoing earlier steps.
/// This progress page stops running instances, swaps in the freshly extracted app, registers the
/// uninstaller and start-menu entry, and can launch the app.
/// </summary>
public sealed class ExtractProgressViewModel : ProgressViewModel
{
  public enum InstallStage
  {
    Started = 0,
    Extracted = 1,
    Integrated = 2,
    Finished = 3,
  }

  private readonly ToolboxStartParams _toolboxStartParams;
  private InstallStage _stage;

  public const string StartToolboxEnvVar = "START_JETBRAINS_TOOLBOX_AFTER_INSTALL";
  public const string ExtractInstallCommandEnvVar = "EXTRACT_INSTALL_COMMAND_FROM_CERTIFICATE";
  public const string EuaAcceptedArgument = "--eua-version-accepted";
  public const string StatisticsAllowedArgument = "--statistics-allowed";
  public const string InstallCommandArgument = "--install-command";

  private static readonly string _extractDir = FileUtils.GetInstallPath();

  private static readonly string _toolboxExePath = Path.Combine(_extractDir, Constants.BinaryName);

  public ExtractProgressViewModel(ToolboxStartParams toolboxStartParams)
    : base(Resources.WindowHeader_Toolbox_App_Installer)
  {
    _toolboxStartParams = toolboxStartParams;
    HeaderText = Resources.StartInstallPageViewModel_Welcome_to__0__Setup;
    IsIndeterminate = true;
    Progress = 0.0;
    Status = string.Format(Resources.ExtractProgressViewModel_Killing__0__processes, Constants.BinaryName);
  }

  public override async Task FinishedAsync()
  {
    if (_stage == InstallStage.Started)
    {
      // Running copies are stopped first because extraction replaces the folder they run from. A
      // failed kill only logs a warning.
      // Running instances can hold files in the install folder open, so they are stopped first. A
      // failure is only logged, since processes of other users may be out of reach.
      var processName = Path.GetFileNameWithoutExtension(Constants.BinaryName);
      if (!OsUtil.TryKillProcesses(processName))
        Log.Warning($"Failed to kill all '{processName}' processes, will continue assuming they are running under diffreent user");

      Cts.Token.ThrowIfCancellationRequested();
      await Extract(_extractDir, () => new ExtractProgressTracker(this));
      // The stage advances only after the step succeeds. A cancel or exception leaves it
      // unchanged, so that step runs again.
      _stage = InstallStage.Extracted;
    }

    if (_stage == InstallStage.Extracted)
    {
      RegistryIntegration.RegisterUninstaller(_extractDir);
      StartMenuIntegration.AddJetBrainsToolbox(_toolboxExePath, _extractDir);
      // A cancel here keeps the registry and Start menu entries, but the stage stays Extracted.
      Cts.Token.ThrowIfCancellationRequested();
      _stage = InstallStage.Integrated;
    }

    if (_stage == InstallStage.Integrated)
    {
      // The environment variable overrides the default, which is true only for interactive
      // installs.
      // An environment variable overrides the default. The default is true only when Install was
      // clicked in the visible UI.
      var start = GetEnvVarBoolean(StartToolboxEnvVar, _toolboxStartParams.IsStartedAutomatically);
      Log.Information($"Autostart={start}");
      if (start)
        StartToolbox(_toolboxExePath);
      _stage = InstallStage.Finished;
    }
  }

  [Localizable(false)]
  private static bool GetEnvVarBoolean(string envVar, bool defaultValue)
  {
    // Accepts "0", "1", or a case-insensitive "true"/"false". An unset or unparseable value falls
    // back to the default.
    var value = Environment.GetEnvironmentVariable(envVar);
    if (value == null)
      return defaultValue;

    if (value.Equals("0", StringComparison.Ordinal))
      return false;

    if (value.Equals("1", StringComparison.Ordinal))
      return true;

    if (bool.TryParse(value, out bool parsed))
      return parsed;

    Log.Warning($"Failed to parse boolean value from env var '{envVar}', value is '${value}'. Using default value '{defaultValue}'.");
    return defaultValue;
  }

  /// <summary>
  /// Builds the install in destDir + ".tmp" (e.g. "C:\X\app" is built in "C:\X\app.tmp") and
  /// replaces destDir only after everything is unpacked. A failure or cancel during unpacking
  /// leaves the existing folder as it was.
  /// The app is built in a sibling folder first, e.g. C:\X\App.tmp for C:\X\App. The old install
  /// is deleted only after the new copy is complete, and cancelling before the delete leaves it
  /// in place.
  /// </summary>
  public async Task Extract(string destDir, Func<IProgressTracker> progressTracker)
  {
    var tmpDestDir = destDir + ".tmp";

    await ExtractImpl(tmpDestDir, progressTracker);

    // This is the last cancel point before the old folder is deleted.
    Cts.Token.ThrowIfCancellationRequested();

    Log.Information($"Deleting'{destDir}'");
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
    Log.Information($"Deleting'{destDir}'");
    // Clears a temp folder left by an earlier interrupted run. Otherwise CreateNew for the
    // uninstaller and the file-count check in ExtractAsync would see stale files.
    // This clears leftovers of an interrupted run. ExtractUninstaller needs it, because
    // FileMode.CreateNew fails when Uninstall.exe already exists.
    FileUtils.DeleteDirectoryWithContentsWithMoveAside(destDir, this);
    Log.Information($"Deleted '{destDir}'");

    Cts.Token.ThrowIfCancellationRequested();

    Log.Information($"Creating '{destDir}'");
    Directory.CreateDirectory(destDir);
    Log.Information($"Created '{destDir}'");

    Cts.Token.ThrowIfCancellationRequested();

    Log.Information($"Extracting application to '{destDir}'");
    await ExtractTools.ExtractAsync(@"data/jetbrains-toolbox.zip", destDir, progressTracker, Cts.Token);
    Log.Information($"Extracted application to '{destDir}'");

    Cts.Token.ThrowIfCancellationRequested();

    // The uninstaller is written after the archive because ExtractAsync compares the folder's file
    // count with the archive's, and an extra file would fail that check.
    Log.Information($"Extracting uninstaller to '{destDir}'");
    await ExtractUninstaller(destDir, Cts.Token);
    Log.Information($"Extracted uninstaller to '{destDir}'");

    Cts.Token.ThrowIfCancellationRequested();
  }

  private async Task ExtractUninstaller(string extractDir, CancellationToken ct)
  {
    using Stream resourceStream = Assembly.GetExecutingAssembly().GetManifestResourceStream(@"data/Uninstall.exe") ??
                            throw new InvalidOperationException(string.Format(Resources.ExtractProgressViewModel_ExtractUninstaller_Failed_to_find_embedded_resource_with_path_data__0_, Constants.UninstallerBinaryName));
    // CreateNew throws if Uninstall.exe already exists, for example when the archive holds a file
    // of that name.
    using var destination = new FileStream(Path.Combine(extractDir, Constants.UninstallerBinaryName), FileMode.CreateNew, FileAccess.Write);
    // The buffer is the size of the whole resource, so the copy needs a single buffer pass.
    await resourceStream.CopyToAsync(destination, (int)resourceStream.Length, ct);
  }

  [Localizable(false)]
  private void StartToolbox(string toolboxExePath)
  {
    string parentDirectory = Path.GetDirectoryName(toolboxExePath) ?? throw new InvalidOperationException("Couldn't find parent directory of " + toolboxExePath);

    if (!File.Exists(toolboxExePath))
      throw new InvalidOperationException("'" + toolboxExePath + "' does not exist. JetBrains Toolbox installation is corrupted");

    var arguments = new List<string>();

    var installCommand = _toolboxStartParams.InstallCommand;
    // The value from the file replaces the one in the start params unless
    // EXTRACT_INSTALL_COMMAND_FROM_CERTIFICATE is "0" or false. If reading throws, the earlier
    // value is kept.
    // A tag in the executable replaces the passed-in command unless the variable is "0" or
    // "false". If extraction throws, the passed-in command stays.
    if (GetEnvVarBoolean(ExtractInstallCommandEnvVar, defaultValue: true))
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

      // Only Base64 characters (A–Z, a–z, 0–9, +, /, =) are passed on, so the value holds no space
      // or quote and stays one argument. A single bad character drops the whole command.
      var isValid = true;
      for (int i = 0; i < installCommand.Length; i++)
      {
        char c = installCommand[i];
        bool isBase64Char = 
          (c >= '0' && c <= '9') ||
          (c >= 'A' && c <= 'Z') ||
          (c >= 'a' && c <= 'z') ||
          c == '+' || c == '/' || c == '=';
        if (!isBase64Char)
        {
          Log.Warning($"Install command has an invalid char {c} at position {i}. Ignoring it.");
          isValid = false;
          break;
        }
      }

      if (isValid)
      {
        arguments.Add(InstallCommandArgument);
        arguments.Add(installCommand);
      }
    }

    // Arguments are joined with spaces and no quoting, e.g. "--install-command QUJD".
    // The argument string is either empty or "--install-command <value>".
    var processStartInfo = new ProcessStartInfo(toolboxExePath, string.Join(" ", arguments))
    {
      UseShellExecute = false,
      WorkingDirectory = parentDirectory
    };
    Log.Information("Starting '" + processStartInfo.FileName + "' arguments '" + processStartInfo.Arguments + "' working directory " + processStartInfo.WorkingDirectory + " " + $"shellExecute {processStartInfo.UseShellExecute}");
    Process.Start(processStartInfo);
  }

  /// <summary>
  /// Turns a count of entries into a 0–100 percentage: 25 of 200 entries gives 12.5, shown as 12%.
  /// Maps entry counts to percent; for example, 50 of 200 entries gives 25.
  /// </summary>
  private class ExtractProgressTracker : IProgressTracker
  {
    private string _previousName = "";
    private long _previousValue;
    private readonly ProgressViewModel _progress;
    private long _maxValue;

    public ExtractProgressTracker(ProgressViewModel progress)
    {
      _progress = progress;
    }

    public void SetMaxValue(long maxValue)
    {
      // A non-positive maximum switches the bar to indeterminate.
      _progress.IsIndeterminate = maxValue <= 0L;
      _maxValue = maxValue;
    }

    public void OnProgress(long value) => UpdateProgress(_previousName, value);

    public void OnProgress(string name) => UpdateProgress(name, _previousValue);

    private void UpdateProgress(string name, long value)
    {
      _previousName = name;
      _previousValue = value;
      var progress = 100.0 * value / _maxValue;
      _progress.Progress = progress;
      _progress.Status = string.Format(Resources.ExtractProgressTracker_OnProgress_Extracting__0____1_0_0__, name, (int)progress);
    }
  }
}
