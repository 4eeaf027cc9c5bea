/*
 * Starts the WPF application in a fixed order: it hooks an assembly resolver that loads DLLs from
 * this assembly's manifest resources, opens a Serilog file log and records system details, then
 * reads command-line switches into properties. Logging is set up before the arguments are parsed,
 * so the raw arguments end up in the log. If logging setup throws, an error dialog is shown and
 * the process exits with code 1. After that, handlers for dispatcher, app-domain and unobserved
 * task exceptions log each exception and add it to the shared UnhandledExceptions bag.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Threading;
using Microsoft.Win32;
using Serilog;

namespace Toolbox.Installer.Common
{
  public class ApplicationBase : Application
  {
    /// <summary>
    /// Replaced at startup by the parsed list. Recognized switches are then removed from that same
    /// list, so Arguments exposes only the arguments that were not recognized.
    /// </summary>
    private List<string> _arguments = new List<string>();
    /// <summary>
    /// Only /headless clears this, and /headless also sets silent mode.
    /// </summary>
    private bool _showUi = true;

    /// <summary>
    /// A concurrent collection, because the handlers registered in InitializeLogging can run on any
    /// thread.
    /// </summary>
    public static readonly ConcurrentBag<Exception> UnhandledExceptions = new ConcurrentBag<Exception>();
    /// <summary>
    /// Null until InitializeLogging has built the logger. It then holds the full path of this run's
    /// log file.
    /// </summary>
    public static volatile string? LogFile;
    private bool _isSilent;
    /// <summary>
    /// Holds the text after "/IC=", so "/IC=abc" gives "abc". If several such arguments are given,
    /// the last one wins. It stays null when none is given.
    /// </summary>
    private string? _installCommand;

    public IReadOnlyList<string> Arguments => _arguments;
    public bool IsSilent => _isSilent;
    public bool ShowUi => _showUi;
    public string? InstallCommand => _installCommand;

    protected override void OnStartup(StartupEventArgs e)
    {
      base.OnStartup(e);
      // The resolver is subscribed first, so a DLL that exists only as an embedded resource can
      // still be found while logging and argument parsing run.
      AppDomain.CurrentDomain.AssemblyResolve += OnResolveAssembly;

      InitializeLogging();
      InitializeStartupArguments(e);
    }

    /// <summary>
    /// Replaces the private static "resourceMan" field of resource class T, so that later lookups
    /// go through EmbeddedLocalizationResourceManager. It must run before T first reads that field.
    /// If T has no such field, the null-forgiving access throws.
    /// </summary>
    protected static void InjectCustomResourceManager<T>(string resourcePrefix)
    {
      var field = typeof(T).GetField("resourceMan", BindingFlags.NonPublic | BindingFlags.Static);
      EmbeddedLocalizationResourceManager value = new EmbeddedLocalizationResourceManager(resourcePrefix, Assembly.GetExecutingAssembly());
      field!.SetValue(null, value);
    }

    private void InitializeStartupArguments(StartupEventArgs e)
    {
      // This is a separate copy, so removing switches from it inside the loop below never changes
      // e.Args while e.Args is being enumerated.
      var parsedArgs = e.Args.ToList();

      Log.Information("args=" + string.Join(", ", parsedArgs.Select(a => $"'{a}'")));
      
      _arguments = parsedArgs;

      AppMode appMode = AppMode.Interactive;

      // With no arguments the flags keep their defaults: the UI is shown, the run is not silent
      // and there is no install command.
      if (parsedArgs.Count <= 0)
      {
        Log.Information($"Defaulting to the {appMode} mode due to no CL arguments");
        return;
      }

      // Remove drops the first equal entry, so each repeated switch removes one more copy.
      foreach (string arg in e.Args)
      {
        if (arg.Equals("/S", StringComparison.OrdinalIgnoreCase) ||
            arg.Equals("/silent", StringComparison.OrdinalIgnoreCase))
        {
          _isSilent = true;
          parsedArgs.Remove(arg);
          continue;
        }

        if (arg.Equals("/headless", StringComparison.OrdinalIgnoreCase))
        {
          _showUi = false;
          _isSilent = true;
          parsedArgs.Remove(arg);
          continue;
        }

        // Unlike the other switches, this prefix match is case-sensitive.
        if (arg.StartsWith("/IC="))
        {
          _installCommand = arg.Substring("/IC=".Length);
          parsedArgs.Remove(arg);
          continue;
        }
      }

      // Headless takes precedence over silent, so "/S /headless" in either order gives Headless.
      if (!_showUi)
      {
        appMode = AppMode.Headless;
      }
      else if (_isSilent)
      {
        appMode = AppMode.Silent;
      }

      Log.Information($"Running in the {appMode} mode");
    }

    private void InitializeLogging()
    {
      try
      {
        string? localAppData = Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData);
        string logsDir = Path.Combine(localAppData!, "JetBrains", "Toolbox", "logs");
        Directory.CreateDirectory(logsDir);
        
        // The file name carries the local start time down to the second.
        string logFile = Path.Combine(logsDir, $"installer-{DateTime.Now:yyyyMMdd-HHmmss}.txt");

        // Verbose level keeps the Debug entries that FileUtils writes. The size limit is 1024 ×
        // 1024 × 1024 bytes, which is 1 GiB.
        Log.Logger = new Serilog.LoggerConfiguration()
          .MinimumLevel.Verbose()
          .WriteTo.File(logFile, 
            fileSizeLimitBytes: 1024 * 1024 * 1024, 
            outputTemplate: "{Timestamp:yyyy-MM-dd HH:mm:ss.fff zzz} [{Level:u3}] {Message:lj}{NewLine}{Exception}", 
            flushToDiskInterval: default, 
            rollingInterval: RollingInterval.Infinite,
            retainedFileCountLimit: 31)
          .CreateLogger();
        LogFile = logFile;
        LogSystemInfo();

        // Prunes *.txt logs older than 14 days, waiting at most 500 ms for the deletions.
        // Deletions still running after that keep going in the background.
        Task.WaitAll(Common.FileUtils.DeleteOldFiles(logsDir, "*.txt", TimeSpan.FromDays(14)), TimeSpan.FromMilliseconds(500));
      }
      catch (Exception e)
      {
        // Passes no log file, because the logger may not exist yet. The exit also means none of
        // the exception handlers below get registered.
        ExceptionDialog.Show(e, null);
        Environment.Exit(1);
      }
      
      DispatcherUnhandledException += (_, args) =>
      {
        // Marking the exception handled keeps the WPF application running instead of letting it
        // terminate.
        args.Handled = true;
        Log.Error(args.Exception, "DispatcherUnhandledException");
        UnhandledExceptions.Add(args.Exception);
      };
      AppDomain.CurrentDomain.UnhandledException += (_, args) =>
      {
        var e = args.ExceptionObject as Exception;
        Log.Error(e, "AppDomain.CurrentDomain.UnhandledException");
        // ExceptionObject need not be an Exception. In that case it is wrapped, with its ToString
        // text in the message.
        UnhandledExceptions.Add(e ?? new Exception($"Non-exception error: {args.ExceptionObject}"));
      };
      TaskScheduler.UnobservedTaskException += (_, args) =>
      {
        // Marks the exception observed so it is not escalated, then records each inner exception
        // on its own.
        args.SetObserved();
        foreach (Exception el in args.Exception.InnerExceptions)
        {
          Log.Error(el, "TaskScheduler.UnobservedTaskException");
          UnhandledExceptions.Add(el);
        }
      };
    }

    private static void LogSystemInfo()
    {
      string osDescription = Environment.OSVersion.ToString();
      // If the registry reads fail, the log falls back to the plain OS version string.
      try
      {
        string? releaseId = Registry
          .GetValue(@"HKEY_LOCAL_MACHINE\SOFTWARE\Microsoft\Windows NT\CurrentVersion", "CurrentBuild", null)
          ?.ToString();
        string? revision = Registry
          .GetValue(@"HKEY_LOCAL_MACHINE\SOFTWARE\Microsoft\Windows NT\CurrentVersion", "UBR", null)
          ?.ToString();
        // Appends the build, plus the UBR only when a build exists. For example, build "19045" and
        // UBR "3803" add " build 19045.3803".
        if (!string.IsNullOrEmpty(releaseId))
        {
          osDescription += " build " + releaseId;
          if (!string.IsNullOrEmpty(revision))
            osDescription += "." + revision;
        }
      }
      catch (Exception)
      {
        // ignored
      }

      Log.Information(
        $"Toolbox Installer ver {Assembly.GetExecutingAssembly().GetName().Version} PID {Process.GetCurrentProcess().Id} on {osDescription} ");
    }

    /// <summary>
    /// Maps a requested assembly name to a resource name: "Foo" becomes "Foo.dll", and a
    /// culture-specific "Foo.resources" for culture de becomes "de\Foo.resources.dll". The matching
    /// resource is loaded from raw bytes.
    /// </summary>
    private static Assembly OnResolveAssembly(object sender, ResolveEventArgs args)
    {
      Assembly thisAssembly = Assembly.GetExecutingAssembly();

      var assemblyName = new AssemblyName(args.Name);
      string path = assemblyName.Name + ".dll";
      if (!assemblyName.CultureInfo.Equals(CultureInfo.InvariantCulture))
      {
        path = $"{assemblyName.CultureInfo}\\{path}";
      }

      using(Stream? stream = thisAssembly.GetManifestResourceStream(path))
      {
        // Returning null tells the runtime this resolver has no match, so normal resolution
        // continues.
        if (stream == null) return null!;
        var assemblyRawBytes = new byte[stream.Length];
        int totalRead = 0, currentlyRead;
        while (totalRead < stream.Length && (currentlyRead = stream.Read(assemblyRawBytes, totalRead, (int)stream.Length)) > 0)
        {
          totalRead += currentlyRead;

          if (totalRead > stream.Length)
          {
            throw new InvalidOperationException("Assembly stream got longer unexpectedly");
          }
        }

        // Stops with an error rather than loading an assembly from a partly filled buffer.
        if (totalRead < assemblyRawBytes.Length)
        {
          throw new InvalidOperationException("Failed to read full bytes of the executing assembly");
        }

        return Assembly.Load(assemblyRawBytes);
      }
    }
  }
}
