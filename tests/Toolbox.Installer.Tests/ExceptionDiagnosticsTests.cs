/*
 * Checks the message that ExceptionDiagnostics.Diagnose builds for the error page. Each test makes
 * an exception and a path inside a fresh temporary folder, then asserts the message's prefix and
 * text.
 */
using System;
using System.IO;
using Toolbox.Installer.Common;
using Xunit;

namespace Toolbox.Installer.Tests;

/// <summary>
/// The messages that the error page shows. RestartManager can't answer here (no rstrtmgr.dll).
/// </summary>
public class ExceptionDiagnosticsTests : IDisposable
{
  private const int SharingViolation = unchecked((int)0x80070020);
  private const int AccessDenied = unchecked((int)0x80070005);
  /// <summary>
  /// Each test instance gets its own GUID-named folder, so tests never share files. The constructor
  /// creates it and Dispose deletes it with everything inside.
  /// </summary>
  private readonly string _dir = Path.Combine(Path.GetTempPath(), "toolbox-tests-" + Guid.NewGuid().ToString("N"));

  public ExceptionDiagnosticsTests() => Directory.CreateDirectory(_dir);

  public void Dispose() => Directory.Delete(_dir, true);

  [Fact]
  public void SharingViolation_WithoutRestartManager_GivesTheTypeAndMessage()
  {
    // Only the HResult marks this exception as a sharing violation. Without a restart manager to
    // ask, the diagnosis falls back to the type name and the message.
    var exception = new IOException("The file is in use", SharingViolation);

    var diagnosed = ExceptionDiagnostics.Diagnose(exception, _dir);

    Assert.Equal("IOException:\nThe file is in use", diagnosed.Message);
    // The diagnosed exception keeps the original one as its inner exception.
    Assert.Same(exception, diagnosed.InnerException);
  }

  [Fact]
  public void AccessDenied_InAMissingFolder_SaysTheFolderDoesNotExist()
  {
    // This folder is never created, so the path passed below points inside a missing directory.
    var missing = Path.Combine(_dir, "missing");

    var diagnosed = ExceptionDiagnostics.Diagnose(new UnauthorizedAccessException("denied"), Path.Combine(missing, "file.txt"));

    Assert.StartsWith("Access Denied Error:\n", diagnosed.Message);
    Assert.Contains($"'{missing}' does not exist", diagnosed.Message);
  }

  [Fact]
  public void AccessDenied_InAWritableFolderWithNoLockedFile_KeepsTheOwnMessage()
  {
    // A file that no process holds open. The last assertion shows that Diagnose left it as the
    // folder's only file.
    File.WriteAllText(Path.Combine(_dir, "app.dll"), "");

    // Access denied is recognised from the IOException's HResult, not only from
    // UnauthorizedAccessException.
    var diagnosed = ExceptionDiagnostics.Diagnose(new IOException("Access is denied", AccessDenied), _dir);

    Assert.Equal("Access Denied Error:\nAccess is denied", diagnosed.Message);
    Assert.Single(Directory.GetFiles(_dir));
  }

  [Fact]
  public void OtherExceptions_GiveTheirTypeAndMessage()
  {
    var diagnosed = ExceptionDiagnostics.Diagnose(new InvalidOperationException("Unknown command"), _dir);

    Assert.Equal("InvalidOperationException:\nUnknown command", diagnosed.Message);
  }
}
