using System.IO;

namespace Toolbox.Installer.Common;

/// <summary>
/// A junction is a folder that is a reparse point: a link to another folder.
/// </summary>
public static class JunctionPoint
{
  public static bool Exists(string path) =>
    Directory.Exists(path) && new DirectoryInfo(path).Attributes.HasFlag(FileAttributes.ReparsePoint);

  /// <summary>
  /// Removes the link itself; a non-recursive delete never touches what it points to.
  /// </summary>
  public static void Delete(string path) => Directory.Delete(path, false);
}
