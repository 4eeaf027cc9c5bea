/*
 * Creates and deletes the app's shortcut in the current user's Start menu Programs folder.
 * Creation makes a shell link COM object, sets its target, working directory and description
 * through IShellLinkW, and saves it to disk through IPersistFile. Removal deletes the same path.
 * Both methods use ShortcutPath, so the file name comes from a resource string plus ".lnk".
 */
using System;
using System.IO;
using System.Runtime.InteropServices;
using System.Runtime.InteropServices.ComTypes;

namespace Toolbox.Installer.Common;

/// <summary>
/// The app's shortcut in the current user's Start-menu Programs folder, made through the
/// Windows shell's link object.
/// </summary>
public static class StartMenuIntegration
{
  private static string ShortcutPath => Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.Programs),
    CommonResources.RegistryIntegration_RegisterUninstaller_JetBrains_Toolbox + ".lnk");

  public static void AddJetBrainsToolbox(string exePath, string workingDirectory)
  {
    var shortcut = ShortcutPath;
    Log.Information($"Creating Start menu shortcut '{shortcut}' -> '{exePath}'");
    // new ShellLink() creates the COM object from its class GUID, and the cast queries it for
    // IShellLinkW.
    var link = (IShellLinkW)new ShellLink();
    try
    {
      link.SetPath(exePath);
      link.SetWorkingDirectory(workingDirectory);
      link.SetDescription(CommonResources.StartMenuIntegration_AddJetBrainsToolbox_Launch_JetBrains_Toolbox);
      // The Programs folder may not exist yet, and Save would fail without it.
      Directory.CreateDirectory(Path.GetDirectoryName(shortcut)!);
      ((IPersistFile)link).Save(shortcut, true);
    }
    finally
    {
      // Releases the COM object even when a setter or Save throws.
      Marshal.ReleaseComObject(link);
    }
  }

  public static void RemoveJetBrainsToolbox(ProgressViewModel progress)
  {
    var shortcut = ShortcutPath;
    Log.Information($"Deleting Start menu shortcut '{shortcut}'");
    // File.Delete does not throw when the file does not exist.
    File.Delete(shortcut);
  }

  [ComImport]
  [Guid("00021401-0000-0000-C000-000000000046")]
  private class ShellLink
  {
  }

  /// <summary>
  /// The slots before the three setters that are called only keep the interface's order.
  /// </summary>
  [ComImport]
  [InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
  [Guid("000214F9-0000-0000-C000-000000000046")]
  private interface IShellLinkW
  {
    void GetPath();
    void GetIDList();
    void SetIDList();
    void GetDescription();
    void SetDescription([MarshalAs(UnmanagedType.LPWStr)] string description);
    void GetWorkingDirectory();
    void SetWorkingDirectory([MarshalAs(UnmanagedType.LPWStr)] string directory);
    void GetArguments();
    void SetArguments();
    void GetHotkey();
    void SetHotkey();
    void GetShowCmd();
    void SetShowCmd();
    void GetIconLocation();
    void SetIconLocation();
    void SetRelativePath();
    void Resolve();
    void SetPath([MarshalAs(UnmanagedType.LPWStr)] string file);
  }
}
