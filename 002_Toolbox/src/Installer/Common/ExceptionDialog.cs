using System;
using System.Diagnostics;

namespace Toolbox.Installer.Common;

public static class ExceptionDialog
{
  public const string DoNotShowExceptionDialogEnvVar = "TOOLBOX_INSTALLER_TEST_DO_NOT_SHOW_EXCEPTION_DIALOG";

  public static void Show(Exception exception, string? logFile)
  {
    // Only the exact value "1" suppresses the dialog.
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
      "The application has performed an illegal action.\n" + $"Contact support at <a href=\"https://support.example\">https://support.example</a>\n\n" +
      $"{exception.Message}",

      extraButtonText: "Show Exception StackTrace",
      extraInformationText: exception.ToString(),

      footerText: footer,

      extraButtonCommand: logFile != null ? _ =>
      {
        try
        {
          Process.Start(new ProcessStartInfo
          {
            FileName = "explorer.exe",
            Arguments = "/select,\"" + logFile + "\"",
            UseShellExecute = true
          });
        }
        catch
        {
        }
      } : null);
  }
}
