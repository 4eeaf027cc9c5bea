using System;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using System.Text;
using Serilog;

namespace Toolbox.Installer;

/// <summary>
/// Searches the bytes of the executable, from the end, for tags that have been injected into the certificate
/// The tag is in the following format:
///     [my-tag]value goes here, terminated by a zero byte
/// </summary>
public static class CertificateTagExtractor
{
  public static string ExtractInstallCommand()
  {
    return ExtractTagValue("[install-command]", 8192);
  }

  private static string ExtractTagValue(string tag, int maxLength)
  {
    // The whole entry executable is read into memory on every call.
    string exeFilePath = Assembly.GetEntryAssembly()!.Location;
    byte[] exeFile = File.ReadAllBytes(exeFilePath);
    byte[] textToSearch = Encoding.UTF8.GetBytes(tag);

    // The scan runs backwards from the last offset where the whole tag still fits, so the
    // occurrence closest to the end of the file wins.
    for (int startIdxInExeFile = exeFile.Length - textToSearch.Length; startIdxInExeFile >= 0; --startIdxInExeFile)
    {
      bool tagFound = true;
      for (int textToSearchIdx = 0; textToSearchIdx < textToSearch.Length; ++textToSearchIdx)
      {
        if (exeFile[startIdxInExeFile + textToSearchIdx] != textToSearch[textToSearchIdx])
        {
          tagFound = false;
          break;
        }
      }

      if (!tagFound)
      {
        continue;
      }

      // left index is on 'start-tag' in the exe file
      // bytes from the exe file that will be converted to string
      List<byte> bytesForTagValue = new List<byte>();

      int tagValueStartIndex = startIdxInExeFile + textToSearch.Length;

      // The value ends at the first zero byte or after maxLength bytes, whichever comes first.
      // With 8192 this means at most 8192 bytes.
      for (int i = 0; i < maxLength; ++i)
      {
        byte c = exeFile[tagValueStartIndex + i];
        if (c == 0)
        {
          break;
        }

        bytesForTagValue.Add(c);
      }

      // Invalid UTF-8 sequences decode to replacement characters rather than throwing.
      var extractTagValue = Encoding.UTF8.GetString(bytesForTagValue.ToArray());
      Log.Information($"ExtractTagValue {tag} -> {extractTagValue}");
      return extractTagValue;
    }

    // StartToolbox catches this and keeps the install command it already had.
    throw new InvalidOperationException($"Tag {tag} was not found");
  }
}
