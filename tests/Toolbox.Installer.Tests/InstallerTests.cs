/*
 * Runs the installer's own code for extracting the payload with progress reporting, the libraries
 * embedded as resources, the current user's uninstall key, killing processes by name, neutral
 * string lookup, logging, old-file cleanup and path comparison. Each test instance works in its
 * own GUID-named temporary folder, which the constructor creates and Dispose deletes recursively.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Reflection;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.Win32;
using Toolbox.Installer;
using Toolbox.Installer.Common;
using Xunit;

namespace Toolbox.Installer.Tests;

/// <summary>
/// The parts of the install and uninstall jobs that touch no WPF type, through the Installer's own code.
/// </summary>
public class InstallerTests : IDisposable
{
  private readonly string _dir = Path.Combine(Path.GetTempPath(), "toolbox-tests-" + Guid.NewGuid().ToString("N"));

  public InstallerTests() => Directory.CreateDirectory(_dir);

  public void Dispose() => Directory.Delete(_dir, true);

  /// <summary>
  /// Keeps only the last maximum and the last progress value, and ignores progress given by name.
  /// The starting value of -1 shows that no call was made.
  /// </summary>
  private sealed class Tracker : IProgressTracker
  {
    public long Max = -1;
    public long Last = -1;
    public void SetMaxValue(long maxValue) => Max = maxValue;
    public void OnProgress(long value) => Last = value;
    public void OnProgress(string name) { }
  }

  [Fact]
  public async Task ExtractAsync_UnpacksThePayloadAndReportsEveryEntry()
  {
    var tracker = new Tracker();
    // The factory returns the same tracker each time, so the values read after the await are the
    // ones that extraction reported.
    await ExtractTools.ExtractAsync("data/jetbrains-toolbox.zip", _dir, () => tracker, CancellationToken.None);

    Assert.True(File.Exists(Path.Combine(_dir, Constants.BinaryName)));
    Assert.True(tracker.Max > 0);
    // The last progress value equals the maximum, so every entry was counted.
    Assert.Equal(tracker.Max, tracker.Last);
  }

  [Fact]
  public async Task ExtractAsync_FailsWhenTheFolderHoldsAnotherFile()
  {
    // A file already in the target folder makes extraction throw IOException.
    File.WriteAllText(Path.Combine(_dir, "stale.txt"), "left from an earlier run");

    await Assert.ThrowsAsync<IOException>(() =>
      ExtractTools.ExtractAsync("data/jetbrains-toolbox.zip", _dir, () => new NullProgressTracker(), CancellationToken.None));
  }

  [Fact]
  public void InstallerAndEmbeddedUninstaller_CarryTheLibrariesTheyLoad()
  {
    var installer = typeof(ExtractTools).Assembly;
    Assert.Contains("Serilog.dll", installer.GetManifestResourceNames());

    // The uninstaller is carried as a resource of the installer. Loading its bytes as an assembly
    // lets the test read the uninstaller's own resources without writing it to disk.
    using var stream = installer.GetManifestResourceStream("data/Uninstall.exe")!;
    var bytes = new byte[stream.Length];
    // A short read fails here, so a truncated buffer is never loaded.
    Assert.Equal(bytes.Length, stream.Read(bytes, 0, bytes.Length));
    var uninstaller = Assembly.Load(bytes);
    Assert.Contains("Serilog.dll", uninstaller.GetManifestResourceNames());
    Assert.Contains("Serilog.Sinks.File.dll", uninstaller.GetManifestResourceNames());
  }

  [Fact]
  public void RegisterUninstaller_WritesTheUninstallKeyAndUnregisterRemovesIt()
  {
    // The key is named after the binary without its extension, in the current user's uninstall
    // list.
    var keyPath = @"Software\Microsoft\Windows\CurrentVersion\Uninstall\" + Path.GetFileNameWithoutExtension(Constants.BinaryName);

    RegistryIntegration.RegisterUninstaller(_dir);
    using (var key = Registry.CurrentUser.OpenSubKey(keyPath))
    {
      Assert.NotNull(key);
      Assert.False(string.IsNullOrEmpty(key!.GetValue("DisplayName") as string));
      Assert.Contains(Path.Combine(_dir, Constants.UninstallerBinaryName), (string)key.GetValue("UninstallString")!);
    }

    RegistryIntegration.UnregisterUninstaller();
    Assert.Null(Registry.CurrentUser.OpenSubKey(keyPath));
    // A second unregister, on a key that is already gone, must not throw.
    RegistryIntegration.UnregisterUninstaller();
  }

  [Fact]
  public void TryKillProcesses_EndsTheProcessesOfThatName()
  {
    // A random suffix keeps the name unique, so only the process started here matches it.
    var name = "tbx-kill-" + Guid.NewGuid().ToString("N").Substring(0, 5);
    var exe = Path.Combine(_dir, name);
    // The test copies /bin/sleep under that name and runs chmod on it, so it needs a Unix-like
    // system. The argument 60 keeps the process alive, and the pause gives it time to start before
    // it is looked up.
    File.Copy("/bin/sleep", exe);
    Process.Start("chmod", $"+x \"{exe}\"")!.WaitForExit();
    using var process = Process.Start(exe, "60")!;
    Thread.Sleep(200);

    Assert.True(OsUtil.TryKillProcesses(name));
    Assert.True(process.WaitForExit(5000));
  }

  [Fact]
  public void NeutralStrings_AreFoundUnderTheBaseNameThatAppInjects()
  {
    var manager = new EmbeddedLocalizationResourceManager("Toolbox.Installer", typeof(ExtractTools).Assembly);

    // Asking for de-DE still yields the neutral text, so the lookup must reach the neutral
    // resources under this base name.
    Assert.Equal("Install", manager.GetString("StartInstallPageViewModel_Install", new CultureInfo("de-DE")));
  }

  [Fact]
  public void Log_WritesToTheFileItIsGiven()
  {
    var logFile = Path.Combine(_dir, "installer.txt");

    Log.Initialize(logFile);
    Log.Information("first message");
    Log.Error(new InvalidOperationException("broken"), "second message");
    // Closing and flushing Serilog's static logger writes any buffered events and releases the
    // file so it can be read.
    Serilog.Log.CloseAndFlush();

    var text = File.ReadAllText(logFile);
    Assert.Contains("first message", text);
    Assert.Contains("second message", text);
    Assert.Contains("broken", text);
  }

  [Fact]
  public async Task DeleteOldFiles_RemovesOnlyFilesOlderThanTheAge()
  {
    var old = Path.Combine(_dir, "old.txt");
    var recent = Path.Combine(_dir, "recent.txt");
    var otherMask = Path.Combine(_dir, "old.log");
    foreach (var file in new[] { old, recent, otherMask })
      File.WriteAllText(file, "");
    // The age limit is 14 days, so a file 15 days old is past it and a file just written is not.
    // old.log is also 15 days old but doesn't match *.txt, so it stays.
    File.SetLastWriteTime(old, DateTime.Now.AddDays(-15));
    File.SetLastWriteTime(otherMask, DateTime.Now.AddDays(-15));

    await Task.WhenAll(FileUtils.DeleteOldFiles(_dir, "*.txt", TimeSpan.FromDays(14)));

    Assert.False(File.Exists(old));
    Assert.True(File.Exists(recent));
    Assert.True(File.Exists(otherMask));
  }

  [Fact]
  public void AreTheSameFullPaths_IgnoresCaseAndATrailingSeparator()
  {
    var exe = Path.Combine(_dir, "Uninstall.exe");

    Assert.True(FileUtils.AreTheSameFullPaths(_dir + Path.DirectorySeparatorChar, _dir));
    Assert.True(FileUtils.AreTheSameFullPaths(exe.ToUpperInvariant(), exe));
    Assert.False(FileUtils.AreTheSameFullPaths(exe, _dir));
    // A null path compares as different rather than throwing.
    Assert.False(FileUtils.AreTheSameFullPaths(null, _dir));
  }
}
