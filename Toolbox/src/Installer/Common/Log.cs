/*
 * Every other class logs through these static methods to Serilog's global logger. Anything logged
 * before Initialize goes to Serilog's default logger, which discards it.
 */
using System;
using Serilog;
using Serilog.Events;

namespace Toolbox.Installer.Common;

/// <summary>
/// The program's logger: Initialize points Serilog's global logger at one file, and the other
/// methods hand their messages on to it.
/// </summary>
public static class Log
{
  public static void Initialize(string logFile)
  {
    // Minimum level Verbose means every level is written. Once the file reaches 1024*1024*1024
    // bytes (1 GiB), rollOnFileSizeLimit false makes later events be dropped rather than starting
    // a new file.
    Serilog.Log.Logger = new LoggerConfiguration()
        .MinimumLevel.Verbose()
        .WriteTo.File(logFile,
            LogEventLevel.Verbose,
            "{Timestamp:yyyy-MM-dd HH:mm:ss.fff zzz} [{Level:u3}] {Message:lj}{NewLine}{Exception}",
            fileSizeLimitBytes: 1024 * 1024 * 1024,
            rollOnFileSizeLimit: false,
            retainedFileCountLimit: 31)
        .CreateLogger();
  }

  public static void Debug(string message) => Serilog.Log.Debug(message);

  public static void Information(string message) => Serilog.Log.Information(message);

  public static void Information(Exception? exception, string message) => Serilog.Log.Information(exception, message);

  public static void Warning(string message) => Serilog.Log.Warning(message);

  public static void Warning(Exception? exception, string message) => Serilog.Log.Warning(exception, message);

  public static void Error(string message) => Serilog.Log.Error(message);

  public static void Error(Exception? exception, string message) => Serilog.Log.Error(exception, message);
}
