using System;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using System.Text;
using Toolbox.Installer.Common;

namespace Toolbox.Installer;

/// <summary>
/// Reads a value stored after a text marker inside the bytes of the running executable itself.
/// Searches the bytes of the executable, from the end, for tags that have been injected into the certificate
/// The tag is in the following format:
///     [my-tag]value goes here, terminated by a zero byte
/// </summary>
public static class CertificateTagExtractor
{
  public static string ExtractInstallCommand() => ExtractTagValue("[install-command]", 8192);

  private static string ExtractTagValue(string tag, int maxLength)
  {
    // The whole entry executable is read into memory on every call.
    var entry = Assembly.GetEntryAssembly()!;
    var exeContents = File.ReadAllBytes(entry.Location);
    var tagBytes = Encoding.UTF8.GetBytes(tag);

    // Scans from the end of the file, so the last occurrence of the marker is the one used.
    // The scan runs backwards from the last offset where the whole tag still fits, so the
    // occurrence closest to the end of the file wins.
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

      // left index is on 'start-tag' in the exe file
      // bytes from the exe file that will be converted to string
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

      // Invalid UTF-8 sequences decode to replacement characters rather than throwing.
      var value = Encoding.UTF8.GetString(tagValue.ToArray());
      Log.Information($"ExtractTagValue {tag} -> {value}");
      return value;
    }

    // StartToolbox catches this and keeps the install command it already had.
    throw new InvalidOperationException($"Tag {tag} was not found");
  }
}
