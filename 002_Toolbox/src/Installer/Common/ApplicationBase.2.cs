using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Resources;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Threading;
using Toolbox.Installer.Common;
using Microsoft.Win32;
using Serilog;
using Serilog.Events;

namespace Toolbox.Installer.Common
{
    /// <summary>
    /// WPF application base that parses installer switches, sets up logging and crash capture, and
    /// resolves assemblies embedded as manifest resources.
    /// </summary>
    public class ApplicationBase : Application
    {
        private List<string> _arguments = new List<string>();
        private bool _showUi = true;
        private bool _isSilent;
        private string? _installCommand;

        /// <summary>
        /// Full path of the current log file, set only once the logger is configured; it stays null
        /// if logging setup failed.
        /// </summary>
        public static volatile string? LogFile;
        /// <summary>
        /// Crashes caught by the global handlers are collected here rather than ending the process,
        /// so callers can inspect them later.
        /// </summary>
        public static readonly ConcurrentBag<Exception> UnhandledExceptions = new ConcurrentBag<Exception>();
        public ApplicationBase() : base()
        {
            
        }
        
        public IReadOnlyList<string> Arguments => _arguments;
        public bool IsSilent => _isSilent;
        public bool ShowUi => _showUi;
        public string? InstallCommand => _installCommand;

        protected override void OnStartup(StartupEventArgs e)
        {
            base.OnStartup(e);
            // Hooked before logging starts so that Serilog and other embedded assemblies can load
            // from resources on their first use.
            AppDomain.CurrentDomain.AssemblyResolve += OnResolveAssembly;
            InitializeLogging();
            // Runs after logging is set up because argument parsing writes to the log.
            InitializeStartupArguments(e);
        }

        /// <summary>
        /// Replaces the private cached "resourceMan" field of a generated resource class T, so its
        /// lookups go through the embedded-localization manager. If T has no such field, SetValue
        /// throws on null.
        /// </summary>
        protected static void InjectCustomResourceManager<T>(string resourcePrefix)
        {
            var field = typeof(T).GetField("resourceMan", BindingFlags.Static | BindingFlags.NonPublic);            
            var rm = new EmbeddedLocalizationResourceManager(resourcePrefix, Assembly.GetExecutingAssembly());
            field.SetValue(null, rm);
        }

        /// <summary>
        /// Sets the silent, headless and install-command options from the command line; the
        /// arguments that are not recognised stay in Arguments.
        /// </summary>
        private void InitializeStartupArguments(StartupEventArgs e)
        {
            var allArgs = e.Args.ToList();
            Log.Information("args=" + string.Join(", ", e.Args.Select(a => '\'' + a + '\'')));
            // _arguments and allArgs are the same list, so removing recognised switches below also
            // removes them from Arguments.
            _arguments = allArgs;

            var mode = AppMode.Interactive;
            if (allArgs.Count <= 0)
            {
                Log.Information($"Defaulting to the {mode} mode due to no CL arguments");
                return;
            }
            
            // The loop runs over e.Args rather than allArgs, because removing items from a list
            // while enumerating it would throw.
            foreach (var arg in e.Args)
            {
                if (arg.Equals("/S", StringComparison.OrdinalIgnoreCase) || arg.Equals("/silent", StringComparison.OrdinalIgnoreCase))
                {
                    _isSilent = true;
                    allArgs.Remove(arg);
                    continue;
                }
                
                // Headless also implies silent, so "/headless" alone gives IsSilent == true and
                // ShowUi == false.
                if (arg.Equals("/headless", StringComparison.OrdinalIgnoreCase))
                {
                    _showUi = false;
                    _isSilent = true;
                    allArgs.Remove(arg);
                    continue;
                }

                // Unlike the other switches, the prefix check is case-sensitive; "/IC=foo" gives
                // InstallCommand "foo". If it appears more than once, the last value wins.
                const string installCommand = "/IC=";
                if (arg.StartsWith(installCommand))
                {
                    _installCommand = arg.Substring(installCommand.Length);
                    allArgs.Remove(arg);
                    continue;
                }
            }

            // Headless takes precedence over silent when both switches are given.
            if (!_showUi) mode = AppMode.Headless;
            else if (_isSilent) mode = AppMode.Silent;
            Log.Information($"Running in the {mode} mode");
        }

        /// <summary>
        /// Any failure while setting up logging shows the error dialog and exits with code 1, so
        /// the handlers below are only registered once logging works.
        /// </summary>
        private void InitializeLogging()
        {
            try
            {
                string logPath = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "JetBrains", "Toolbox", "logs");
                Directory.CreateDirectory(logPath);

                // A timestamped name gives each run its own file, for example
                // installer-20240101-120000.txt.
                string logFile = Path.Combine(logPath, $"installer-{DateTime.Now:yyyyMMdd-HHmmss}.txt");
                Log.Logger = new LoggerConfiguration()
                    .MinimumLevel.Verbose()
                    .WriteTo.File(logFile,
                        LogEventLevel.Verbose,
                        "{Timestamp:yyyy-MM-dd HH:mm:ss.fff zzz} [{Level:u3}] {Message:lj}{NewLine}{Exception}",
                        fileSizeLimitBytes: 1024 * 1024 * 1024,
                        rollOnFileSizeLimit: false,
                        retainedFileCountLimit: 31)
                    .CreateLogger();
                LogFile = logFile;
                LogSystemInfo();
                
                // Delete log files older than 2 weeks    
                Task.WaitAll(FileUtils.DeleteOldFiles(logPath, "*.txt", TimeSpan.FromDays(14)), TimeSpan.FromMilliseconds(500));
            }
            catch (Exception e)
            {
                // A null log file is passed because the logger may not exist yet.
                ExceptionDialog.Show(e, null);
                Environment.Exit(1);
            }

            DispatcherUnhandledException += (_, args) =>
            {
                // Marking the exception as handled keeps the UI thread alive after a dispatcher
                // exception; it is recorded for later inspection.
                args.Handled = true;
                Log.Error(args.Exception, "DispatcherUnhandledException");
                UnhandledExceptions.Add(args.Exception);
            };
            AppDomain.CurrentDomain.UnhandledException += (_, args) =>
            {
                var exception = args.ExceptionObject as Exception;
                Log.Error(exception, "AppDomain.CurrentDomain.UnhandledException");
                // ExceptionObject can be a non-Exception value, so it is wrapped to keep the bag
                // free of null entries.
                UnhandledExceptions.Add(exception ?? new Exception($"Non-exception error: {args.ExceptionObject}"));
            };
            TaskScheduler.UnobservedTaskException += (_, args) =>
            {
                // Marking the exception as observed stops an unobserved task exception from
                // escalating; each inner exception is recorded on its own.
                args.SetObserved();
                foreach (var exception in args.Exception.InnerExceptions)
                {
                    Log.Error(exception, "TaskScheduler.UnobservedTaskException");
                    UnhandledExceptions.Add(exception);
                }
            
            };
        }
        
        /// <summary>
        /// Adds the Windows build and UBR from the registry to the OS string, for example "… build
        /// 19045.3803"; registry failures are ignored.
        /// </summary>
        private static void LogSystemInfo()
        {
            var platform = Environment.OSVersion.ToString();
            try
            {
                var buildNumber = Registry.GetValue(@"HKEY_LOCAL_MACHINE\SOFTWARE\Microsoft\Windows NT\CurrentVersion", "CurrentBuild", null)?.ToString();
                var ubr = Registry.GetValue(@"HKEY_LOCAL_MACHINE\SOFTWARE\Microsoft\Windows NT\CurrentVersion", "UBR", null)?.ToString();
                if (!string.IsNullOrEmpty(buildNumber))
                {
                    platform += " build " + buildNumber;
                    if (!string.IsNullOrEmpty(ubr))
                    {
                        platform += "." + ubr;
                    }
                }
            }
            catch (Exception)
            {
                /* ignored */
            }

            Log.Information($"Toolbox Installer ver {Assembly.GetExecutingAssembly().GetName().Version} PID {Process.GetCurrentProcess().Id} on {platform} ");
        }

        /// <summary>
        /// Loads a requested assembly from a manifest resource named "&lt;Name&gt;.dll", or
        /// "&lt;culture&gt;\&lt;Name&gt;.dll" for satellite assemblies. Returning null lets normal
        /// probing continue.
        /// </summary>
        private static Assembly? OnResolveAssembly(object sender, ResolveEventArgs args)
        {
            var current = Assembly.GetExecutingAssembly();
            var name = new AssemblyName(args.Name);
            var path = $"{name.Name}.dll";
            if (!name.CultureInfo.Equals(System.Globalization.CultureInfo.InvariantCulture))
            {
                path = $"{name.CultureInfo}\\{path}";
            }

            using var stream = current.GetManifestResourceStream(path);
            if (stream == null)
                return null;

            var assemblyData = new byte[stream.Length];
            int totalBytesRead = 0, bytesRead;
            var length = (int) stream.Length;
            // Stream.Read may return fewer bytes than requested, so it loops until the whole
            // resource has been read.
            while (totalBytesRead < length && (bytesRead = stream.Read(assemblyData, totalBytesRead, length)) > 0)
            {
                totalBytesRead += bytesRead;
                if (totalBytesRead > length)
                    throw new InvalidOperationException("Assembly stream got longer unexpectedly");
            }

            if (totalBytesRead < assemblyData.Length)
                throw new InvalidOperationException("Failed to read full bytes of the executing assembly");

            return Assembly.Load(assemblyData);
        }
    }
}
