using System;
using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using System.Reflection;
using System.Threading;
using System.Threading.Tasks;
using System.IO.Compression;
using Toolbox.Installer.Common;

namespace Toolbox.Installer;

/// <summary>
/// Unpacks an embedded zip resource with retries for each file and a final file-count check.
/// </summary>
public static class ExtractTools
{
  private static readonly TimeSpan RetryTimeout = TimeSpan.FromSeconds(30.0);

  /// <summary>
  /// Extracts every entry of an embedded zip resource under destination, reporting one step per
  /// entry. It then checks the result on disk.
  /// </summary>
  public static async Task ExtractAsync([Localizable(false)] string resourceName, string destination, Func<IProgressTracker> extractTracker, CancellationToken ct)
  {
    var progressTracker = extractTracker.Invoke();

    using Stream resourceStream = Assembly.GetExecutingAssembly().GetManifestResourceStream(resourceName) ??
                            throw new InvalidOperationException("Failed to find embedded resource with path " + resourceName);

    using var zipArchive = new ZipArchive(resourceStream);

    var numEntries = zipArchive.Entries.Count;
    progressTracker.SetMaxValue(numEntries);

    var numberOfFiles = 0;

    for (int i = 0; i < numEntries; i++)
    {
      ct.ThrowIfCancellationRequested();
      var entry = zipArchive.Entries[i];
      var entryDestination = Path.Combine(destination, entry.FullName);

      // Folder entries end in a separator, so their file name is empty and they only create a
      // folder. They count toward progress but not toward numberOfFiles.
      //check if the last char is a slash: https://support.microsoft.com/en-ca/help/313075/how-to-use-the-ziparchive-class-to-compress-and-decompress-folders-th
      if (Path.GetFileName(entryDestination).Length == 0)
      {
        Directory.CreateDirectory(entryDestination);
      }
      else
      {
        // Parents are created explicitly because an archive need not list its folders as entries.
        Directory.CreateDirectory(Path.GetDirectoryName(entryDestination) ?? throw new InvalidOperationException("Failed to get directory name for entry " + entryDestination));
        progressTracker.OnProgress(entry.Name);
        await ExtractEntryWithRetriesAsync(entry, entryDestination, ct);
        numberOfFiles++;
      }

      progressTracker.OnProgress(i + 1);
    }

    // Each file entry must yield exactly one file under destination. Any extra or missing file,
    // including leftovers already in the folder, fails with an IOException.
    // Only file entries are counted, so destination must start empty. For example, 120 entries
    // with 20 folders means 100 files are expected. Leftover files or duplicate entry paths make
    // the counts differ.
    var filesInDirectoryAfterExtraction = FileUtils.GetNumberOfFilesInDirectoryRecursive(destination);
    if (filesInDirectoryAfterExtraction != numberOfFiles)
      throw new IOException("Invalid number of files in directory '" + destination + "'\nafter extracting " + resourceName + ".\n" + $"Counted files in archive: {numberOfFiles}\n" + $"Files in directory after extraction: {filesInDirectoryAfterExtraction}");
  }

  /// <summary>
  /// Retries only IOException, waiting 1, 2, 4 and 8 s (attempts near 0, 1, 3, 7 and 15 s). A retry
  /// is taken only if its wait ends before the 30 s limit; otherwise the exception propagates.
  /// Other exceptions are not retried.
  /// </summary>
  private static async Task ExtractEntryWithRetriesAsync(ZipArchiveEntry entry, string destination, CancellationToken ct)
  {
    var currentExpDelay = TimeSpan.FromSeconds(1.0);
    var timer = Stopwatch.StartNew();

    while (timer.Elapsed < RetryTimeout)
    {
      try
      {
        // Overwrite is on, so a partial file left by a failed attempt is replaced.
        await Task.Run(() => entry.ExtractToFile(destination, true), ct);
        return;
      }
      catch (IOException e) when (timer.Elapsed + currentExpDelay < RetryTimeout)
      {
        Log.Warning($"Failed to extract '{entry.FullName}' after {timer.Elapsed.TotalSeconds:F1}s: {e.Message}. " + $"Retrying in {currentExpDelay.TotalSeconds}s...");
        await Task.Delay(currentExpDelay, ct);
        currentExpDelay = TimeSpan.FromSeconds(currentExpDelay.TotalSeconds * 2.0);
      }
    }

    await Task.Run(() => entry.ExtractToFile(destination, true), ct);
  }
}
