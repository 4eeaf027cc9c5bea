/*
 * The last uninstaller page; FinishedAsync's task completes when Finish is clicked. In silent mode
 * the task completes during construction, so an awaiting caller continues at once. In interactive
 * mode, Finish first opens a web page in the default browser. A launch failure is logged and does
 * not stop completion.
 */
using System;
using System.Diagnostics;
using System.Threading.Tasks;
using System.Windows;
using Serilog;

namespace Toolbox.Uninstaller;

/// <summary>
/// Interaction logic for FinishUninstallPage.xaml
/// </summary>
public partial class FinishUninstallPage
{
    private readonly bool _isSilent;
    private readonly TaskCompletionSource<bool> _next = new();

    public FinishUninstallPage(bool isSilent)
    {
        _isSilent = isSilent;
        InitializeComponent();

        if (isSilent)
        {
            // The task is completed here, before the page is ever shown, so no user input is
            // needed.
            FinishButton_OnClick(this, new RoutedEventArgs());
        }
    }

    public FinishUninstallPageViewModel ViewModel { get; } = new();

    public Task FinishedAsync() => _next.Task;

    private void FinishButton_OnClick(object sender, RoutedEventArgs e)
    {
        if (!_isSilent)
        {
            try
            {
                // UseShellExecute makes the shell open the URL with its default handler instead of
                // trying to run it as an executable.
                Process.Start(new ProcessStartInfo
                {
                    FileName = "https://www.jetbrains.com/toolbox-app/uninstall",
                    UseShellExecute = true
                });
            }
            catch (Exception exception)
            {
                Log.Error(exception, "Failed to show the uninstall page");
            }
        }

        _next.SetResult(true);
    }
}
