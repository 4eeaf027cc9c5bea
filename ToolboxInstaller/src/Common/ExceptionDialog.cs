/*
 * Shows a fatal-error task dialog with the exception message, the full exception text in collapsed
 * details, and, when a log path is given, a footer link to that log file. The dialog is built but
 * not shown when the environment variable below equals "1".
 */
using System;
using System.Diagnostics;
using Microsoft.WindowsAPICodePack.Dialogs;

namespace Toolbox.Installer.Common
{
  public static class ExceptionDialog
  {
    /// <summary>
    /// Only the exact value "1" suppresses the dialog; any other value or an unset variable shows
    /// it.
    /// </summary>
    public const string DO_NOT_SHOW_EXCEPTION_DIALOG_ENV_VAR = "TOOLBOX_INSTALLER_TEST_DO_NOT_SHOW_EXCEPTION_DIALOG";

    public static void Show(Exception exception, string? logFile)
    {
      var dlg = new TaskDialog
      {
        Caption = "JetBrains Toolbox Error",
        Text = "The application has performed an illegal action.\n" +
               "Contact support at <a href=\"https://toolbox-support.example\">https://toolbox-support.example</a>\n\n" +
               exception.Message,
        Icon = TaskDialogStandardIcon.Error,
        Cancelable = false,
        HyperlinksEnabled = true,
        DetailsExpanded = false,
        StandardButtons = TaskDialogStandardButtons.Close,
        DetailsCollapsedLabel = "Show Exception StackTrace",
        DetailsExpandedText = exception.ToString(),
        FooterText = "Press Ctrl+C to copy dialog text to the clipboard.",
        FooterIcon = TaskDialogStandardIcon.Information
      };
      if (logFile != null)
      {
        // The log path becomes a file URI. The click handler compares the link text against this
        // same URI to tell the log link apart from the support link.
        dlg.FooterText += $"\nAttach a log file from <a href=\"{new Uri(logFile).AbsoluteUri}\">{logFile}</a>";
      }
      // Every hyperlink in the dialog runs this handler: the log link opens Explorer with the log
      // file selected, any other link (the support link) opens in the browser. Failures are ignored.
      dlg.HyperlinkClick += (_, args) =>
      {
        try
        {
          // The URI is rebuilt from logFile, so it matches the href written into the footer.
          var isLogLink = logFile != null && args.LinkText == new Uri(logFile).AbsoluteUri;
          Process.Start(new ProcessStartInfo
          {
            FileName = isLogLink ? "explorer.exe" : args.LinkText,
            Arguments = isLogLink ? "/select,\"" + logFile + "\"" : "",
            UseShellExecute = true
          });
        }
        catch
        {
          // ignored
        }
      };
      if (Environment.GetEnvironmentVariable(DO_NOT_SHOW_EXCEPTION_DIALOG_ENV_VAR) != "1")
      {
        dlg.Show();
      }
    }
  }
}
