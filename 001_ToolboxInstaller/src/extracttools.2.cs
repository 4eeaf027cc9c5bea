using System;
using System.ComponentModel;
using System.IO;
using System.IO.Compression;
using System.Reflection;
using System.Threading;
using System.Threading.Tasks;
using Toolbox.Installer.Common;

namespace Toolbox.Installer;

public static class ExtractTools
{
  /// <summary>
  /// Extracts every entry of an embedded zip resource under destination, reporting one step per
  /// entry. It then checks the result on disk.
  /// </summary>
  public static async Task ExtractAsync([Localizable(false)] string url, string destination, Func<IProgressTracker> extractTracker, CancellationToken ct)
  {
    var progressTracker = extractTracker.Invoke();
    using var resourceStream = Assembly.GetExecutingAssembly().GetManifestResourceStream(url) ?? throw new InvalidOperationException($"Failed to find embedded resource with path {url}");
    using var zipArchive = new ZipArchive(resourceStream);
    var totalNumberOfFiles = zipArchive.Entries.Count;
    progressTracker.SetMaxValue(totalNumberOfFiles);

    var numberOfFiles = 0;
    for (var i = 0; i < totalNumberOfFiles; ++i)
    {
      ct.ThrowIfCancellationRequested();

      var entryPath = Path.Combine(destination, zipArchive.Entries[i].FullName);

      //check if the last char is a slash: https://support.microsoft.com/en-ca/help/313075/how-to-use-the-ziparchive-class-to-compress-and-decompress-folders-th
      if (Path.GetFileName(entryPath).Length == 0)
      {
        Directory.CreateDirectory(entryPath);
      }
      else
      {
        // Parents are created explicitly because an archive need not list its folders as entries.
        Directory.CreateDirectory(Path.GetDirectoryName(entryPath) ?? throw new InvalidOperationException($"Failed to get directory name for entry {entryPath}"));
        progressTracker.OnProgress(zipArchive.Entries[i].Name);
        // The lambda captures i. That holds only because the task is awaited before i advances.
        await Task.Run(() => { zipArchive.Entries[i].ExtractToFile(entryPath, true); }, ct);
        numberOfFiles++;
      }

      progressTracker.OnProgress(i + 1);
    }

    // Only file entries are counted, so destination must start empty. For example, 120 entries
    // with 20 folders means 100 files are expected. Leftover files or duplicate entry paths make
    // the counts differ.
    var numberOfFilesInDestDir = FileUtils.GetNumberOfFilesInDirectoryRecursive(destination);
    if (numberOfFilesInDestDir != numberOfFiles)
    {
      throw new IOException($"Invalid number of files in directory '{destination}'\nafter extracting {url}.\n" + $"Counted files in archive: {numberOfFiles}\n" + $"Files in directory after extraction: {numberOfFilesInDestDir}");
    }
  }
}
