/*
 * Implements IProgressTracker with empty methods, so extraction runs without reporting any
 * progress.
 */
using Toolbox.Installer.Common;

namespace Toolbox.Installer;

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
