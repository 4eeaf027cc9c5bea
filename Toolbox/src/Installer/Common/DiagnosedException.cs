/*
 * Exception whose message is a title line followed by details, keeping the original exception as
 * its inner exception.
 */
using System;

namespace Toolbox.Installer.Common;

public class DiagnosedException : Exception
{
  public DiagnosedException(string name, string details, Exception? innerException) : base($"{name}:\n{details}", innerException)
  { }

  /// <summary>
  /// For an IOException with message "disk full" the message becomes "IOException:\ndisk full".
  /// </summary>
  public DiagnosedException(Exception ex) : base($"{ex.GetType().Name}:\n{ex.Message}", ex)
  { }
}
