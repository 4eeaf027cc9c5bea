using System.Threading;
using System.Threading.Tasks;

namespace Toolbox.Installer.Common;

/// <summary>
/// A page that runs a job: Progress goes from 0 to 100, and Cts cancels the job.
/// </summary>
public class ProgressViewModel : MainLayoutViewModel
{
  /// <summary>
  /// Shared placeholder instance, for work that has no page to report to.
  /// </summary>
  public static readonly ProgressViewModel Nothing = new("Nothing");

  private double _progress;
  private string _status = "";
  private bool _isIndeterminate;
  private CancellationTokenSource _cts = new();

  public ProgressViewModel(string windowHeader)
  {
    WindowHeaderText = windowHeader;
  }

  public double Progress
  {
    get => _progress;
    set => SetField(ref _progress, value);
  }

  public string Status
  {
    get => _status;
    set => SetField(ref _status, value);
  }

  public bool IsIndeterminate
  {
    get => _isIndeterminate;
    set => SetField(ref _isIndeterminate, value);
  }

  public CancellationTokenSource Cts
  {
    get => _cts;
    set => SetField(ref _cts, value);
  }

  /// <summary>
  /// The job itself; the page is done when the task completes.
  /// </summary>
  public virtual Task FinishedAsync() => Task.CompletedTask;
}
