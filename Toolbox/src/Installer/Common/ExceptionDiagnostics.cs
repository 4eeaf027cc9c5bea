/*
 * Turns installer exceptions into DiagnosedException objects with readable causes. Diagnose sends
 * access-denied and IO exceptions to probes that look at the install path: a write test on the
 * folder, read-only attributes on its top-level files, and a RestartManager query for processes
 * that lock files. Any other exception, or a probe that throws, falls back to the exception's own
 * type and message.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Security;
using System.Security.Principal;

namespace Toolbox.Installer.Common;

public static class ExceptionDiagnostics
{
  /// <summary>
  /// HResult values compared against IOException.HResult; the decimal comments give the same values
  /// as signed integers.
  /// </summary>
  private const int ERROR_SHARING_VIOLATION = unchecked((int)0x80070020);   // -2147024864
  private const int ERROR_LOCK_VIOLATION    = unchecked((int)0x80070021);   // -2147024863
  private const int ERROR_ACCESS_DENIED     = unchecked((int)0x80070005);  // -2147024891

  public static DiagnosedException Diagnose(Exception ex, string installPath)
  {
    try
    {
      // UnauthorizedAccessException is tested first; an IOException arriving with an access-denied
      // HResult reaches the same access check later.
      return ex switch
      {
        UnauthorizedAccessException u => TryDiagnoseAccessDenied(u, installPath),
        IOException                io => TryDiagnoseIoException(io, installPath),
        _                             => new DiagnosedException(ex)
      };
    }
    catch (Exception diagEx)
    {
      Log.Warning(diagEx, "Failed to diagnose exception");
      return new DiagnosedException(ex);
    }
  }

  private static DiagnosedException TryDiagnoseAccessDenied(Exception ex, string path)
  {
    // When path is a file or does not exist, its parent folder is probed instead.
    var dirToProbe = Directory.Exists(path) ? path : Path.GetDirectoryName(path);
    var report = ProbeWriteAccess(dirToProbe);

    // Locked files are searched only when the write test passed, since a failed test already gives
    // a reason.
    if (report is null && dirToProbe is not null && Directory.Exists(dirToProbe))
    {
      report = TryFindLockedChild(dirToProbe);
    }

    return new DiagnosedException("Access Denied Error", report ?? ex.Message, ex);
  }

  private static string? TryFindLockedChild(string dir)
  {
    string[] children;
    try
    {
      // Only top-level files are checked, and a listing failure means no report.
      children = Directory.GetFiles(dir, "*", SearchOption.TopDirectoryOnly);
    }
    catch
    {
      return null;
    }

    if (children.Length == 0)
      return null;

    var lockers = RestartManager.GetLockingProcesses(children);
    if (lockers != null && lockers.Count > 0)
    {
      return $"One or more files in '{dir}' are locked by {string.Join(", ", lockers)}.";
    }

    return null;
  }

  /// <summary>
  /// Returns null when the folder looks writable, otherwise a readable reason. Windows ignores a
  /// folder's read-only attribute when writing (it marks customized folders), so only a failed
  /// write test reports it.
  /// </summary>
  private static string? ProbeWriteAccess(string? dir)
  {
    if (string.IsNullOrWhiteSpace(dir))
      return null;

    try
    {
      if (!Directory.Exists(dir))
        return $"The target folder '{dir}' does not exist and cannot be created by the current user.";

      // The Guid in "N" format, 32 hex digits, gives each probe file a unique name, so it cannot
      // clash with an existing file.
      var probe = Path.Combine(dir, $".tbx-write-probe-{Guid.NewGuid():N}");
      using (File.Create(probe)) {}
      File.Delete(probe);

      return null;
    }
    catch (UnauthorizedAccessException) when (new DirectoryInfo(dir).Attributes.HasFlag(FileAttributes.ReadOnly))
    {
      return $"The target folder '{dir}' is marked as read-only.";
    }
    catch (UnauthorizedAccessException)
    {
      return $"The current user ({WindowsIdentity.GetCurrent().Name}) does not have write permission to '{dir}'.";
    }
    catch (SecurityException)
    {
      return $"Current security policy prevents writing to '{dir}'.";
    }
    catch (IOException ioEx)
    {
      return $"Cannot write to '{dir}': {ioEx.Message}";
    }
  }

  private static DiagnosedException TryDiagnoseIoException(IOException ex, string path)
  {
    int hr = ex.HResult;

    // A read-only file in the install folder is reported before the HResult is inspected.
    string? roCheck = TryDiagnoseReadOnly(path);
    if (roCheck != null)
      return new DiagnosedException("Failed to perform IO operation", roCheck, ex);

    if (hr is ERROR_SHARING_VIOLATION or ERROR_LOCK_VIOLATION)
    {
      IReadOnlyList<RestartManager.LockingProcess>? lockingProcesses = RestartManager.GetLockingProcesses(new[] { path });

      // When RestartManager returns null, the generic message is used.
      if (lockingProcesses == null)
        return new DiagnosedException(ex);

      return new DiagnosedException("IO Exception", $"File '{path}' is currently open in {string.Join(", ", lockingProcesses)}", ex);
    }

    if (hr == ERROR_ACCESS_DENIED)
    {
      return TryDiagnoseAccessDenied(ex, path);
    }

    return new DiagnosedException(ex);
  }

  /// <summary>
  /// Returns the first of path, path.del and path.tmp that exists; for example, with only
  /// "C:\App.del" present it returns that.
  /// </summary>
  private static string ResolveInstallDirectory(string path)
  {
    foreach (var candidate in new[] { path, path + ".del", path + ".tmp" })
    {
      if (File.Exists(candidate) || Directory.Exists(candidate))
        return candidate;
    }

    return path;
  }

  private static string? TryDiagnoseReadOnly(string path)
  {
    if (string.IsNullOrWhiteSpace(path))
      return null;

    try
    {
      var installPath = ResolveInstallDirectory(path);
      // GetFiles throws when the resolved path is a file or missing; the empty catch then reports
      // nothing.
      foreach (var file in Directory.GetFiles(installPath, "*", SearchOption.TopDirectoryOnly))
      {
        var attrs = File.GetAttributes(file);
        if (attrs.HasFlag(FileAttributes.ReadOnly))
          return $"'{file}' is marked as read-only.";
      }
    }
    catch
    {
    }

    return null;
  }
}
