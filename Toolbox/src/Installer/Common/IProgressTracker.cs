/*
 * A receiver of progress reports: a maximum value, a numeric position, or the name of the current
 * item.
 */
namespace Toolbox.Installer.Common;

public interface IProgressTracker
{
    void SetMaxValue(long maxValue);
    void OnProgress(long value);
    void OnProgress(string name);
}
