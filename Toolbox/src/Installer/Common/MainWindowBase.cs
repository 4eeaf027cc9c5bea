using System;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using System.Windows.Threading;

namespace Toolbox.Installer.Common;

/// <summary>
/// The window of both programs. ShowPages runs the program's pages in InnerGrid; it starts once
/// the application runs, also when the window is never shown (/headless).
/// </summary>
public abstract class MainWindowBase : Window
{
  private bool _closed;

  /// <summary>
  /// App shows the window only when showUi is true; the pages run either way.
  /// </summary>
  protected MainWindowBase(bool isSilent, bool showUi)
  {
    IsSilent = isSilent;
    Width = 600;
    Height = 400;
    WindowStyle = WindowStyle.None;
    ResizeMode = ResizeMode.NoResize;
    WindowStartupLocation = WindowStartupLocation.CenterScreen;
    SetBinding(TitleProperty, new Binding(nameof(WindowViewModel.Title)) { Source = ViewModel });
    Closed += (_, _) => _closed = true;
    Dispatcher.InvokeAsync(ShowPages);
  }

  public bool IsSilent { get; }

  public WindowViewModel ViewModel { get; } = new();

  protected abstract Grid InnerGrid { get; }

  protected abstract Task ShowPages();

  /// <summary>
  /// Closes the window unless it is closed already, as it is after its error page.
  /// </summary>
  public new void Close()
  {
    if (!_closed)
      base.Close();
  }

  public TPage ChangePage<TPage>(Func<TPage> factory) where TPage : UIElement
  {
    var page = factory();
    InnerGrid.Children.Clear();
    InnerGrid.Children.Add(page);
    return page;
  }

  protected async Task ShowPage(Func<Task> finished, Func<UIElement> page) =>
    await ShowPage(async () =>
    {
      await finished();
      return true;
    }, page);

  /// <summary>
  /// Shows the page and awaits finished on a background thread. When it fails, ErrorPage shows
  /// the diagnosed errors: Retry shows the page and runs finished again, Cancel ends the flow as a
  /// cancellation. In silent mode nobody can answer, so the failure goes on to the caller.
  /// </summary>
  protected async Task<T> ShowPage<T>(Func<Task<T>> finished, Func<UIElement> page)
  {
    while (true)
    {
      ChangePage(page);
      try
      {
        return await TaskHelper.RunOnBackgroundThread(finished);
      }
      catch (Exception e) when (!IsSilent && e is not OperationCanceledException)
      {
        Log.Error(e, "Page failed");
        var errorPage = ChangePage(() => new ErrorPage(CreateErrorViewModel(new[] { e })));
        if (!await errorPage.FinishedAsync())
          throw new OperationCanceledException("Cancelled after an error", e);

        Log.Information("Retrying");
      }
    }
  }

  /// <summary>
  /// Gathers the given exceptions and those that ApplicationBase collected, leaving out
  /// cancellations. Called with no exceptions, it throws them for the caller's catch; called with
  /// exceptions, it logs them and, where someone can answer, shows them on ErrorPage until the
  /// window is closed.
  /// </summary>
  protected void HandleCurrentExceptions(IReadOnlyCollection<Exception>? exceptions = null)
  {
    var all = new List<Exception>(exceptions ?? Array.Empty<Exception>());
    while (ApplicationBase.UnhandledExceptions.TryTake(out var unhandled))
      all.Add(unhandled);

    all.RemoveAll(e => e is OperationCanceledException);
    if (all.Count == 0)
      return;

    if (exceptions == null)
      throw new AggregateException(all);

    foreach (var exception in all)
      Log.Error(exception, "Failed");

    if (IsSilent)
      return;

    var viewModel = CreateErrorViewModel(all);
    viewModel.ShowFailure();
    ChangePage(() => new ErrorPage(viewModel));
    var frame = new DispatcherFrame();
    Closed += (_, _) => frame.Continue = false;
    Dispatcher.PushFrame(frame);
  }

  private ErrorViewModel CreateErrorViewModel(IReadOnlyCollection<Exception> exceptions)
  {
    var uninstalling = string.Equals(Path.GetFileName(Assembly.GetEntryAssembly()?.Location), Constants.UninstallerBinaryName, StringComparison.OrdinalIgnoreCase);
    var viewModel = new ErrorViewModel(ViewModel.Title, uninstalling);
    viewModel.SetExceptions(exceptions, FileUtils.GetInstallPath());
    return viewModel;
  }

  public class WindowViewModel : MainLayoutViewModel
  {
    private string _title = "";

    public string Title
    {
      get => _title;
      set => SetField(ref _title, value);
    }
  }
}
