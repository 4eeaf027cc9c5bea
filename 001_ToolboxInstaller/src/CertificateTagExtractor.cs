using System;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using System.Text;
using Toolbox.Installer.Common;

namespace Toolbox.Installer;

/// <summary>
/// Reads a value stored after a text marker inside the bytes of the running executable itself.
/// </summary>
public static class CertificateTagExtractor
{
  public static string ExtractInstallCommand() => ExtractTagValue("[install-command]", 8192);

  private static string ExtractTagValue(string tag, int maxLength)
  {
    var entry = Assembly.GetEntryAssembly()!;
    var exeContents = File.ReadAllBytes(entry.Location);
    var tagBytes = Encoding.UTF8.GetBytes(tag);

    // Scans from the end of the file, so the last occurrence of the marker is the one used.
    for (int j = exeContents.Length - tagBytes.Length; j >= 0; j--)
    {
      var isMatch = true;
      for (int k = 0; k < tagBytes.Length; k++)
      {
        if (exeContents[j + k] != tagBytes[k])
        {
          isMatch = false;
          break;
        }
      }

      if (!isMatch)
        continue;

      var tagValue = new List<byte>();
      var valueStart = j + tagBytes.Length;
      // The value ends at the first zero byte or after maxLength bytes (8192 for the install
      // command), whichever comes first.
      for (int k = 0; k < maxLength; k++)
      {
        var c = exeContents[valueStart + k];
        if (c == 0)
          break;

        tagValue.Add(c);
      }

      var value = Encoding.UTF8.GetString(tagValue.ToArray());
      Log.Information($"ExtractTagValue {tag} -> {value}");
      return value;
    }

    throw new InvalidOperationException($"Tag {tag} was not found");
  }
}
