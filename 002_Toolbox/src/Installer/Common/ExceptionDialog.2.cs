 using System;
using System.Diagnostics;
using Microsoft.WindowsAPICodePack.Dialogs;

namespace Toolbox.Installer.Common
{
    /// <summary>
    /// Error dialog used for fatal installer failures.
    /// </summary>
    public static class ExceptionDialog
    {
        public const string DO_NOT_SHOW_EXCEPTION_DIALOG_ENV_VAR = "TOOLBOX_INSTALLER_TEST_DO_NOT_SHOW_EXCEPTION_DIALOG";
        
        /// <summary>
        /// logFile may be null; the footer link to the log is then left out.
        /// </summary>
        public static void Show(Exception exception, string? logFile)
        {
            var buttonTaskDialog = new TaskDialog()
            {
                Caption = "JetBrains Toolbox Error",
                Text = "The application has performed an illegal action.\nContact support at <a href=\"https://toolbox-support.example\">https://toolbox-support.example</a>\n\n" + exception.Message,
                Icon = TaskDialogStandardIcon.Error,
                Cancelable = false, HyperlinksEnabled = true, DetailsExpanded = false,
                StandardButtons = TaskDialogStandardButtons.Close,
                DetailsCollapsedLabel = "Show Exception StackTrace",
                DetailsExpandedText = exception.ToString(),
                FooterText = "Press Ctrl+C to copy dialog text to the clipboard.",
                FooterIcon = TaskDialogStandardIcon.Information,
            };
            if (logFile != null)
                buttonTaskDialog.FooterText += $"\nAttach a log file from <a href=\"{new Uri(logFile).AbsoluteUri}\">{logFile}</a>";

            // Any hyperlink click, including the support link, opens Explorer with the log file
            // selected. Failures to start it are ignored.
            buttonTaskDialog.HyperlinkClick += (_, _) =>
            {
                try
                {
                    var startInfo = new ProcessStartInfo
                    {
                        FileName = "explorer.exe", Arguments = $"/select,\"{logFile}\"",
                        UseShellExecute = true
                    };
                    Process.Start(startInfo);
                }
                catch
                {
                    // Ignored
                }
            };
            // Setting this environment variable to "1" suppresses the modal dialog so that
            // automated tests do not block. The dialog is still built, just not shown.
            if (Environment.GetEnvironmentVariable(DO_NOT_SHOW_EXCEPTION_DIALOG_ENV_VAR) == "1")
            {
                return;
            }
            buttonTaskDialog.Show();
        }
    }
}
