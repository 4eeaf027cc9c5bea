using Toolbox.Installer.Common;

namespace Toolbox.Installer;

/// <summary>
/// This tracker ignores all reports. It is used for console self-extraction, where no window
/// exists.
/// </summary>
public class NullProgressTracker : IProgressTracker
{
  public void SetMaxValue(long maxValue)
  {
  }

  public void OnProgress(long value)
  {
  }

  public void OnProgress(string name)
  {
  }
}
