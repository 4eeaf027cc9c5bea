using System.IO;
using Microsoft.Win32;

namespace Toolbox.Installer.Common;

/// <summary>
/// Registers the uninstaller with Windows ("Apps and features") for the current user.
/// </summary>
public static class RegistryIntegration
{
  private static readonly string UninstallKey = @"Software\Microsoft\Windows\CurrentVersion\Uninstall\" + Path.GetFileNameWithoutExtension(Constants.BinaryName);

  public static void RegisterUninstaller(string installDir)
  {
    Log.Information($"Registering uninstaller in HKCU\\{UninstallKey}");
    using var key = Registry.CurrentUser.CreateSubKey(UninstallKey);
    key.SetValue("DisplayName", CommonResources.RegistryIntegration_RegisterUninstaller_JetBrains_Toolbox);
    key.SetValue("UninstallString", $"\"{Path.Combine(installDir, Constants.UninstallerBinaryName)}\"");
    key.SetValue("InstallLocation", installDir);
    key.SetValue("DisplayIcon", Path.Combine(installDir, Constants.BinaryName));
  }

  /// <summary>
  /// An absent key is no error.
  /// </summary>
  public static void UnregisterUninstaller()
  {
    Log.Information($"Unregistering uninstaller from HKCU\\{UninstallKey}");
    Registry.CurrentUser.DeleteSubKeyTree(UninstallKey, false);
  }
}
