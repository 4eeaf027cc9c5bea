/*
 * Lists the three modes the installer applications can run in.
 */
namespace Toolbox.Installer.Common;

public enum AppMode
{
    Interactive,
    Silent,
    Headless
}
