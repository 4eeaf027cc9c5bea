/*
 * Shared constants: the file names of the main and uninstaller executables, and a support address.
 */
namespace Toolbox.Installer.Common;

public static class Constants
{
    public const string BinaryName = "jetbrains-toolbox.exe";
    public const string UninstallerBinaryName = "Uninstall.exe";
    public const string SupportURL = "https://toolbox-support.jetbrains.com";
}
