/*
 * Base WPF application that prepares the process before any window appears. OnStartup first hooks
 * assembly resolution so that DLLs embedded as resources can load. It then opens a log file for
 * this run and records system details. Last, it reads the command-line switches into the silent,
 * headless and install-command settings, which it logs, so logging has to be ready first. LogFile
 * and UnhandledExceptions are static so other types can read them: the error view reads LogFile,
 * and the three handlers fill the bag with exceptions from any thread.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Threading;
using Microsoft.Win32;

namespace Toolbox.Installer.Common;

public class ApplicationBase : Application
{
  /// <summary>
  /// Holds the same list that parsing trims afterwards, so Arguments ends up without the recognized
  /// switches; for example "/S", "foo" leaves ["foo"].
  /// </summary>
  private List<string> _arguments = [];
  /// <summary>
  /// Only /headless clears this; with no arguments it stays true.
  /// </summary>
  private bool _showUi = true;
  private bool _isSilent;
  private string? _installCommand;
  /// <summary>
  /// A concurrent bag because the AppDomain and task-scheduler handlers can run on threads other
  /// than the UI thread.
  /// </summary>
  public static readonly ConcurrentBag<Exception> UnhandledExceptions = new();
  /// <summary>
  /// Set only after Log.Initialize succeeds, so it stays null while logging is not set up.
  /// </summary>
  public static volatile string? LogFile;

  public IReadOnlyList<string> Arguments => _arguments;

  public bool IsSilent => _isSilent;

  public bool ShowUi => _showUi;

  public string? InstallCommand => _installCommand;

  protected override void OnStartup(StartupEventArgs e)
  {
    base.OnStartup(e);

    // Registered before logging and argument parsing so that any embedded assembly those steps
    // need can already be resolved.
    AppDomain.CurrentDomain.AssemblyResolve += OnResolveAssembly;

    InitializeLogging();
    InitializeStartupArguments(e);
  }

  /// <summary>
  /// Overwrites the private static resourceMan field of a generated resource class T. Its getter
  /// only builds a default manager while that field is null, so later lookups use the embedded
  /// manager.
  /// If T has no such field, SetValue throws on null.
  /// </summary>
  protected static void InjectCustomResourceManager<T>(string resourcePrefix)
  {
    var resourceManField = typeof(T).GetField("resourceMan", BindingFlags.Static | BindingFlags.NonPublic);
    Debug.Assert(resourceManField != null, $"Cannot find resourceMan field in {typeof(T)} namespace");

    var resourceMan = new EmbeddedLocalizationResourceManager(resourcePrefix, Assembly.GetExecutingAssembly());
    resourceManField.SetValue(null, resourceMan);
  }

  private void InitializeStartupArguments(StartupEventArgs e)
  {
    // A copy of e.Args, so removing switches from it never changes the array being enumerated
    // below.
    var args = e.Args.ToList();
    Log.Information($"args={string.Join(", ", args.Select(a => $"'{a}'"))}");
    _arguments = args;

    var appMode = AppMode.Interactive;

    // With no arguments every flag keeps its default and the mode stays interactive.
    if (args.Count <= 0)
    {
      Log.Information($@"Defaulting to the {appMode} mode due to no CL arguments");
      return;
    }

    foreach (var arg in e.Args)
    {
      // /S, /silent and /headless match in any case, while the /IC= prefix below is matched with
      // the case given.
      if (arg.Equals("/S", StringComparison.OrdinalIgnoreCase) || arg.Equals("/silent", StringComparison.OrdinalIgnoreCase))
      {
        _isSilent = true;
        args.Remove(arg);
      }
      else if (arg.Equals("/headless", StringComparison.OrdinalIgnoreCase))
      {
        _showUi = false;
        _isSilent = true;
        args.Remove(arg);
      }
      else if (arg.StartsWith("/IC="))
      {
        // Keeps everything after the four-character prefix, so "/IC=abc" gives "abc".
        _installCommand = arg[4..];
        args.Remove(arg);
      }
    }

    // Headless takes precedence because /headless also sets the silent flag.
    if (!_showUi)
    {
      appMode = AppMode.Headless;
    }
    else if (_isSilent)
    {
      appMode = AppMode.Silent;
    }

    Log.Information($@"Running in the {appMode} mode");
  }

  private void InitializeLogging()
  {
    try
    {
      string logDirectory = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "JetBrains", "Toolbox", "logs");
      // Does nothing when the folder already exists.
      Directory.CreateDirectory(logDirectory);

      // A timestamped name gives each run its own file, for example
      // installer-20240101-120000.000.txt.
      // Milliseconds in the name keep two runs in the same second from sharing a file.
      var logFile = Path.Combine(logDirectory, $@"installer-{DateTime.Now:yyyyMMdd-HHmmss.fff}.txt");
      Log.Initialize(logFile);
      LogFile = logFile;
      LogSystemInfo();

      // Deletes *.txt logs older than 14 days, but startup waits at most 500 ms for it. A failure
      // reported within that wait lands in the catch below and ends the process.
      // Delete log files older than 2 weeks
      Task.WaitAll(
        FileUtils.DeleteOldFiles(logDirectory, "*.txt", TimeSpan.FromDays(14)),
        TimeSpan.FromMilliseconds(500)
      );
    }
    catch (Exception e)
    {
      // Any failure while setting up logging shows the dialog without a log link and ends the
      // process with exit code 1, before the handlers below are registered.
      ExceptionDialog.Show(e, null);
      Environment.Exit(1);
    }

    DispatcherUnhandledException += (_, args) =>
    {
      // Marking the exception handled keeps the UI running; it is only logged and collected.
      args.Handled = true;
      Log.Error(args.Exception, $"{nameof(DispatcherUnhandledException)}");
      UnhandledExceptions.Add(args.Exception);
    };

    AppDomain.CurrentDomain.UnhandledException += (_, args) =>
    {
      // ExceptionObject need not be an Exception, so other values are wrapped in a message.
      var ex = args.ExceptionObject as Exception;
      Log.Error(ex, $"{nameof(AppDomain)}.{nameof(AppDomain.CurrentDomain)}.{nameof(AppDomain.CurrentDomain.UnhandledException)}");
      UnhandledExceptions.Add(ex ?? new Exception($"Non-exception error: {args.ExceptionObject}"));
    };

    TaskScheduler.UnobservedTaskException += (_, args) =>
    {
      // Marks the exception observed, then records each inner exception of the aggregate
      // separately.
      args.SetObserved();

      foreach (var ex in args.Exception.InnerExceptions)
      {
        Log.Error(ex, $"{nameof(TaskScheduler)}.{nameof(TaskScheduler.UnobservedTaskException)}");
        UnhandledExceptions.Add(ex);
      }
    };
  }

  /// <summary>
  /// Appends the build and update revision from the registry to the OS string, for example "build
  /// 22631.100"; the revision is added only when a build was found, and registry errors keep the
  /// plain OS string.
  /// </summary>
  private static void LogSystemInfo()
  {
    var osVer = Environment.OSVersion.ToString();
    try
    {
      var build = Registry.GetValue(@"HKEY_LOCAL_MACHINE\SOFTWARE\Microsoft\Windows NT\CurrentVersion", "CurrentBuild", null)?.ToString();
      var ubr = Registry.GetValue(@"HKEY_LOCAL_MACHINE\SOFTWARE\Microsoft\Windows NT\CurrentVersion", "UBR", null)?.ToString();

      if (!string.IsNullOrEmpty(build))
      {
        osVer += " build " + build;
        if (!string.IsNullOrEmpty(ubr))
          osVer += "." + ubr;
      }
    }
    catch (Exception)
    {
      /* ignored */
    }

    Log.Information($"Toolbox Installer ver {Assembly.GetExecutingAssembly().GetName().Version} PID {Process.GetCurrentProcess().Id} on {osVer} ");
  }

  /// <summary>
  /// Resolves a requested assembly from a manifest resource named after it: a culture-neutral "Foo"
  /// looks for "Foo.dll", and a "de" satellite looks for "de\Foo.dll". A missing resource returns
  /// null so the runtime carries on with its own resolution.
  /// </summary>
  private static Assembly? OnResolveAssembly(object? sender, ResolveEventArgs args)
  {
    var executingAssembly = Assembly.GetExecutingAssembly();

    var assemblyName = new AssemblyName(args.Name);
    string dllName = assemblyName.Name + ".dll";

    if (!assemblyName.CultureInfo.Equals(System.Globalization.CultureInfo.InvariantCulture))
    {
      dllName = $@"{assemblyName.CultureInfo}\{dllName}";
    }

    using var embeddedDllStream = executingAssembly.GetManifestResourceStream(dllName);
    if (embeddedDllStream == null)
      return null;

    int length = (int) embeddedDllStream.Length;
    byte[] assemblyData = new byte[length];

    int offset = 0;
    int read;
    // Read may return fewer bytes than asked, so reading continues until the buffer is full or the
    // stream ends.
    while (offset < length && (read = embeddedDllStream.Read(assemblyData, offset, length - offset)) > 0)
    {
      offset += read;
      if (offset > length)
      {
        throw new InvalidOperationException("Assembly stream got longer unexpectedly");
      }
    }

    // A stream that ends before its reported length is rejected rather than loading a truncated
    // image.
    if (offset < assemblyData.Length)
    {
      throw new InvalidOperationException("Failed to read full bytes of the executing assembly");
    }

    return Assembly.Load(assemblyData);
  }
}
