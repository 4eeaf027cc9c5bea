/*
 * Runs the uninstaller's three pages in order: confirmation, progress, then finish. Each page is
 * made current through ChangePage, and its completion task is awaited on a background thread.
 * HandleCurrentExceptions is called after each step. Any exception ends the sequence: an
 * AggregateException is unwrapped into its inner exceptions, and anything else is wrapped in a
 * one-item list. Either way the window is closed in the finally block.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using System.Windows.Controls;
using Toolbox.Installer.Common;

namespace Toolbox.Uninstaller;

/// <summary>
/// Interaction logic for MainWindow.xaml
/// </summary>
public partial class MainWindow
{
    public MainWindow(bool isSilent, bool showUi) : base(isSilent, showUi)
    {
        ViewModel.Title = Toolbox.Uninstaller.Resources.WindowHeader_Toolbox_App_Uninstaller;
        InitializeComponent();
    }

    protected override Grid InnerGrid => Grid;

    protected override async Task ShowPages()
    {
        try
        {
            // start page
            var page1 = ChangePage(() => new StartUninstallPage(IsSilent));
            // If Cancel was clicked, the start page's task is cancelled. Awaiting it throws, so
            // the progress and finish pages are skipped.
            await TaskHelper.RunOnBackgroundThread(() => page1.FinishedAsync());
            HandleCurrentExceptions();

            // progress page
            var progressViewModel = new UninstallProgressViewModel();
            var page2 = ChangePage(() => new ProgressPage(progressViewModel));
            await TaskHelper.RunOnBackgroundThread(() => page2.FinishedAsync());
            HandleCurrentExceptions();

            // finish page
            var page3 = ChangePage(() => new FinishUninstallPage(IsSilent));
            await TaskHelper.RunOnBackgroundThread(() => page3.FinishedAsync());
            HandleCurrentExceptions();
        }
        catch (Exception e)
        {
            // Turns the exception into a list, so both kinds reach the same handler.
            var exceptions = (e as AggregateException)?.InnerExceptions ?? (IReadOnlyCollection<Exception>)new List<Exception> { e };
            HandleCurrentExceptions(exceptions);
        }
        finally
        {
            Close();
        }
    }
}
