using System;
using System.Diagnostics;

namespace Toolbox.Installer.Common;

/// <summary>
/// Error dialog used for fatal installer failures.
/// </summary>
public static class ExceptionDialog
{
  public const string DoNotShowExceptionDialogEnvVar = "TOOLBOX_INSTALLER_TEST_DO_NOT_SHOW_EXCEPTION_DIALOG";

  /// <summary>
  /// logFile may be null; the footer link to the log is then left out.
  /// </summary>
  public static void Show(Exception exception, string? logFile)
  {
    // Only the exact value "1" suppresses the dialog.
    // Setting this environment variable to "1" suppresses the modal dialog so that
    // automated tests do not block.
    if (Environment.GetEnvironmentVariable(DoNotShowExceptionDialogEnvVar) == "1")
    {
      // This environment variable is added to avoid exception dialog opening to not block unit tests which are executed as part of a build pipeline.
      return;
    }

    string footer = $@"Press Ctrl+C to copy dialog text to the clipboard.";
    if (logFile != null)
    {
      footer += $"\nAttach a log file from <a href=\"{new Uri(logFile).AbsoluteUri}\">{logFile}</a>";
    }

    NativeTaskDialog.Show("JetBrains Toolbox Error",
      "The application has performed an illegal action.\n" + $"Contact support at <a href=\"{Constants.SupportURL}\">{Constants.SupportURL}</a>\n\n" +
      $"{exception.Message}",

      extraButtonText: "Show Exception StackTrace",
      extraInformationText: exception.ToString(),

      footerText: footer,

      // A click on the log link opens Explorer with the log file selected, any other link (the
      // support link) opens in the browser. Failures to start them are ignored.
      hyperlinkClickCommand: link =>
      {
        try
        {
          var isLogLink = logFile != null && link == new Uri(logFile).AbsoluteUri;
          Process.Start(new ProcessStartInfo
          {
            FileName = isLogLink ? "explorer.exe" : link,
            Arguments = isLogLink ? "/select,\"" + logFile + "\"" : "",
            UseShellExecute = true
          });
        }
        catch
        {
        }
      });
  }
}
