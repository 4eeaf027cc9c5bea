/*
 * Provides file-system helpers used during installation: the install path, file counts, tree
 * listings, retried deletion of directory trees, path comparison, pruning of old files and
 * recursive copying. Deletion with move-aside first renames the directory to a ".del" sibling,
 * then calls DeleteDirectoryWithContents. That method enumerates the tree breadth-first and
 * classifies each entry. It removes junctions, then files, then directories deepest first,
 * retrying each removal through TryIoWithBackoff. Copying clears the destination with move-aside
 * deletion before copying the tree breadth-first.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Serilog;

namespace Toolbox.Installer.Common
{
  public static class FileUtils
  {
    /// <summary>
    /// The wait between attempts stays at 100 ms for every attempt. With 10 attempts, a locked item
    /// blocks for about 1 second before the attempts run out.
    /// </summary>
    private const int MaxIoTimeMs = 100; // ms
    private const int MaxNumberOfFileDeletionAttempts = 10;
    public const string HashSeed = "EE29335C-DAB2-4471-AC85-BE3EE96E651C";

    /// <summary>
    /// Unknown marks an entry that is neither a junction, a directory nor a file. Any such entry
    /// aborts a deletion before anything is removed.
    /// </summary>
    private enum DeletionItemType
    {
      Unknown,
      Junction,
      Directory,
      File,
    }

    public static string GetInstallPath()
    {
      return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "JetBrains", "Toolbox", "bin");
    }

    /// <summary>
    /// Counts files only, not directories. A missing path throws from Directory.GetFiles.
    /// </summary>
    public static int GetNumberOfFilesInDirectoryRecursive(string path)
    {
      int totalFiles = Directory.GetFiles(path).Length;
      foreach (var subDir in Directory.GetDirectories(path))
      {
        totalFiles += GetNumberOfFilesInDirectoryRecursive(subDir);
      }

      return totalFiles;
    }

    /// <summary>
    /// Appends paths relative to root. With root "C:\app", file "C:\app\lib\a.dll" of 10 bytes
    /// becomes "lib\a.dll 10 " followed by its UTC write time in invariant format, and a directory
    /// entry is just "lib". A directory rejected by skipFileFunc is not descended into. Any entry
    /// outside the root prefix throws IOException.
    /// </summary>
    private static void CollectFiles(string root, string path, List<string> files, Func<string, bool> skipFileFunc)
    {
      string rootPrefix = root + Path.DirectorySeparatorChar;
      foreach (var filePath in Directory.GetFiles(path))
      {
        if (!filePath.StartsWith(rootPrefix))
        {
          throw new IOException("Listed a file '" + filePath + "' outside of root '" + root + "'");
        }

        if (skipFileFunc(filePath))
          continue;

        var fileInfo = new FileInfo(filePath);
        files.Add(
          filePath.Substring(
            rootPrefix.Length) +
          " " +
          fileInfo.Length.ToString(CultureInfo.InvariantCulture) +
          " " +
          fileInfo.LastWriteTimeUtc.ToString(CultureInfo.InvariantCulture));
      }

      foreach (var subDirPath in Directory.GetDirectories(path))
      {
        if (!subDirPath.StartsWith(rootPrefix))
        {
          throw new IOException("Listed a directory '" + subDirPath + "' outside of root '" + root + "'");
        }

        if (skipFileFunc(subDirPath))
          continue;

        files.Add(subDirPath.Substring(rootPrefix.Length));
        CollectFiles(root, subDirPath, files, skipFileFunc);
      }
    }

    /// <summary>
    /// Junctions are checked first because a junction also passes Directory.Exists. Classified as a
    /// directory, its target's contents would be enumerated and deleted.
    /// </summary>
    private static DeletionItemType GetItemType(string path)
    {
      if (JunctionPoint.Exists(path))
      {
        return DeletionItemType.Junction;
      }

      if (Directory.Exists(path))
      {
        return DeletionItemType.Directory;
      }

      if (File.Exists(path))
      {
        return DeletionItemType.File;
      }

      return DeletionItemType.Unknown;
    }

    /// <summary>
    /// Renaming first frees the original path at once, even if the later deletion fails partway.
    /// For example, "C:\x\bin" becomes "C:\x\bin.del".
    /// </summary>
    public static void DeleteDirectoryWithContentsWithMoveAside(string path, ProgressViewModel progress)
    {
      Log.Information("Deleting directory '" + path + "' with move aside");

      if (!Directory.Exists(path))
      {
        Log.Information("Directory '" + path + "' does not exist, no need to delete");
        return;
      }

      progress.IsIndeterminate = true;
      progress.Status = string.Format(CommonResources.FileUtils_DeleteDirectoryWithContents_Enumerating_files_for_deletion_in__0_, path);

      var pathToDelete = path + ".del";

      // A leftover ".del" directory or file is removed first, because Directory.Move throws when
      // the destination already exists.
      if (Directory.Exists(pathToDelete))
      {
        Log.Warning("Stale directory '" + pathToDelete + "' already exists, will try to delete it first");
        DeleteDirectoryWithContents(pathToDelete, progress, _ => false);
        Log.Information("Stale directory '" + pathToDelete + "' deleted");
      }
      else if (File.Exists(pathToDelete))
      {
        Log.Warning("Unexpected file '" + pathToDelete + "' already exists (that should only ever be a directory), will try to delete it first");
        File.Delete(pathToDelete);
        Log.Information("Unexpected file '" + pathToDelete + "' deleted");
      }

      Log.Information("Moving " + path + " -> " + pathToDelete);
      Directory.Move(path, pathToDelete);
      Log.Information("Moved " + path + " -> " + pathToDelete);

      DeleteDirectoryWithContents(pathToDelete, progress, _ => false);
    }

    public static void DeleteDirectoryWithContents(string path, ProgressViewModel progress, Func<string, bool> isPreserved)
    {
      Log.Information("Deleting directory '" + path + "'");

      if (!Directory.Exists(path))
      {
        Log.Information("Directory '" + path + "' does not exist, no need to delete");
        return;
      }

      progress.IsIndeterminate = true;
      progress.Status = string.Format(CommonResources.FileUtils_DeleteDirectoryWithContents_Enumerating_files_for_deletion_in__0_, path);

      // Every enum value gets a list up front, so indexing by any classified type always succeeds.
      var deletionList = new Dictionary<DeletionItemType, List<string>>();

      // prepare deletion list
      foreach (var itemType in Enum.GetValues(typeof(DeletionItemType)))
      {
        progress.Cts.Token.ThrowIfCancellationRequested();

        deletionList[(DeletionItemType) itemType] = new List<string>();
      }

      var dirsToDelete = deletionList[DeletionItemType.Directory];

      dirsToDelete.Add(path);

      // The loop runs over a list that keeps growing: each subdirectory found is appended and
      // visited later. This gives breadth-first order with parents before children. Junctions go
      // into their own list and are never enumerated.
      for (int i = 0; i < dirsToDelete.Count; i++)
      {
        // Cancellation is checked only while the tree is enumerated, not during the removal phase.
        progress.Cts.Token.ThrowIfCancellationRequested();

        // list all child items under the dir to be deleted
        foreach (var item in Directory.GetFileSystemEntries(dirsToDelete[i], "*.*", SearchOption.TopDirectoryOnly))
        {
          // A preserved entry is skipped, and a preserved directory's contents are never listed.
          if (isPreserved(item))
            continue;

          // detect the type and put it into the corresponding deletion list
          var itemType = GetItemType(item);

          Log.Debug($"'{item}' ({itemType}) is scheduled for deletion");

          deletionList[itemType].Add(item);
        }
      }

      var unknownItems = deletionList[DeletionItemType.Unknown];
      // Throws before anything has been deleted.
      if (unknownItems.Count > 0)
      {
        throw new IOException("Unknown file type for entries with path: " + string.Join(", ", unknownItems));
      }

      // do not delete the root directory itself if it is preserved
      if (isPreserved(path))
      {
        Log.Information("'" + path + "' is explicitly requested to not be deleted right now");
        dirsToDelete.Remove(path);
      }

      // Progress is deleted items over this total. With 4 items it reports 0.25, 0.5, 0.75 and 1.
      int totalToDeleteCount = deletionList.Values.Sum(v => v.Count);
      int deletedCount = 0;

      void UpdateProgress(string currentPath)
      {
        deletedCount++;
        progress.Status = string.Format(CommonResources.FileUtils_DeleteDirectoryWithContents_Deleting__0_, currentPath);
        progress.Progress = deletedCount / (totalToDeleteCount * 1.0);
      }

      progress.Progress = 0;
      progress.IsIndeterminate = false;

      // junctions
      Log.Information($"Deleting top-level junctions, count: {deletionList[DeletionItemType.Junction].Count}");
      foreach (var item in deletionList[DeletionItemType.Junction])
      {
        UpdateProgress(item);
        JunctionPoint.Delete(item);
      }

      // files
      Log.Information($"Deleting files, count: {deletionList[DeletionItemType.File].Count}");
      foreach (var file in deletionList[DeletionItemType.File])
      {
        UpdateProgress(file);
        Log.Debug("'" + file + ": deleting'");
        if (TryIoWithBackoff(file, () => File.Delete(file)))
          Log.Debug("'" + file + ": deleted'");
        else
        {
          Log.Error("'" + file + ": failed to delete'");
          throw new IOException("Failed to delete '" + file + "'");
        }
      }

      // directories - now containing only empty directories
      Log.Information($"Deleting directories, count: {dirsToDelete.Count}");
      // Reversing the breadth-first list puts children before parents. For example, [root, root\a,
      // root\a\b] becomes b, a, root, so each non-recursive Directory.Delete sees an empty
      // directory.
      dirsToDelete.Reverse();
      foreach (var dir in dirsToDelete)
      {
        UpdateProgress(dir);
        Log.Debug("'" + dir + "': deleting");
        if (TryIoWithBackoff(dir, () => Directory.Delete(dir, false)))
          Log.Debug("'" + dir + "': deleted");
        else
        {
          Log.Error("'" + dir + ": failed to delete'");
          throw new IOException("Failed to delete '" + dir + "'");
        }
      }
    }

    /// <summary>
    /// Runs the action up to 10 times, sleeping after each IOException or
    /// UnauthorizedAccessException, including after the last attempt. Any other exception
    /// propagates. Returns false once every attempt has failed.
    /// </summary>
    private static bool TryIoWithBackoff(string nameForLogs, Action deleteAction)
    {
      var timeout = MaxIoTimeMs;
      int tryNo;
      for (tryNo = 0; tryNo < MaxNumberOfFileDeletionAttempts; tryNo++)
      {
        try
        {
          deleteAction();
          return true;
        }
        catch (IOException)
        {
          Log.Warning($"Attempt {tryNo + 1} of {MaxNumberOfFileDeletionAttempts}: '{nameForLogs}' is in use. Waiting for {timeout}ms to try interacting with it again.");
          Thread.Sleep(timeout);
        }
        catch (UnauthorizedAccessException)
        {
          Log.Warning($"Attempt {tryNo + 1} of {MaxNumberOfFileDeletionAttempts}: '{nameForLogs}' is not accessible. Waiting for {timeout}ms to try interacting with it again.");
          Thread.Sleep(timeout);
        }
      }

      return false;
    }

    /// <summary>
    /// Two nulls are equal, and exactly one null is not. Otherwise both paths are made full,
    /// trailing slashes are trimmed and the text is compared ignoring case, so "C:\A\" equals
    /// "c:\a". Invalid paths throw from Path.GetFullPath.
    /// </summary>
    public static bool AreTheSameFullPaths(string? p1, string? p2)
    {
      if (p1 == p2)
        return true;
      if (p1 == null)
        return false;
      if (p2 == null)
        return false;
      return Path.GetFullPath(p1).TrimEnd('\\', '/').Equals(Path.GetFullPath(p2).TrimEnd('\\', '/'), StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Removes all files that match the provided mask and are older than the minimum age asynchronously.
    /// </summary>
    /// <param name="path">The path to the directory where the files are stored.</param>
    /// <param name="mask">The mask for cleanup candidates (e.g. "pattern*")</param>
    /// <param name="minimumAge">The minimum age the candidates need to have to be deleted</param>
    /// <returns>A list of tasks that do the deleting. It is not allowed to not await those tasks.</returns>
    public static Task[] DeleteOldFiles(string path, string mask, TimeSpan minimumAge)
    {
      var removeTasks = new List<Task>();

      // start deletion for each old file
      foreach (var file in Directory.GetFiles(path, mask))
      {
        // Age is measured from the local last-write time. A file exactly minimumAge old is kept.
        var lastModified = DateTime.Now - new FileInfo(file).LastWriteTime;
        if (lastModified <= minimumAge)
          continue;

        Log.Information($"File {file} is too old ({lastModified}) and scheduled for deletion");
        removeTasks.Add(Task.Run(() =>
          {
            try
            {
              File.Delete(file);
            }
            catch (Exception e)
            {
              // Each task catches its own exception, so the returned tasks complete without
              // faulting even when a deletion fails.
              Log.Information(e, $"Error deleting {file}: ");
            }
          }
        ));
      }

      return removeTasks.ToArray();
    }

    /// <param name="src">The source directory path, containing files will be copied.
    /// Wildcards are invalid.</param>
    /// <param name="dest">The destination directory path. Will be deleted if exists.</param>
    /// <returns>Whether the copying succeeded</returns>
    public static bool TryCopyDirectoryRecursivelyDeletingDestination(string src, string dest)
    {
      try
      {
        return DoTryCopyDirectoryRecursivelyDeletingDestination(src, dest);
      }
      catch (Exception e)
      {
        Log.Warning(e, $"Failed to copy {src} to {dest}");
        return false;
      }
    }

    private static bool DoTryCopyDirectoryRecursivelyDeletingDestination(string src, string dest)
    {
      Log.Debug($"Copying '{src}' to '{dest}' recursively deleting destination");

      // ProgressViewModel.Nothing is passed because no progress is shown for this deletion. The
      // destination is emptied first, so CopyTo below never meets an existing file.
      DeleteDirectoryWithContentsWithMoveAside(dest, ProgressViewModel.Nothing);

      bool hasErrors = false;

      // Each queue entry pairs a source directory with the destination path it is copied to.
      // Subdirectories are queued, so the tree is copied breadth-first.
      var queue = new Queue<KeyValuePair<DirectoryInfo, string?>>();
      queue.Enqueue(new KeyValuePair<DirectoryInfo, string?>(new DirectoryInfo(src), dest));
      while (queue.Count > 0)
      {
        var pair = queue.Dequeue();

        var directory = pair.Key;
        if (directory == null)
        {
          Log.Error($"Dequeued a <null> directory info");
          hasErrors = true;
          continue;
        }

        var destDirPath = pair.Value;
        if (destDirPath == null)
        {
          Log.Error($"Dequeued a <null> directory destination for '{directory}'");
          hasErrors = true;
          continue;
        }

        Log.Debug($"Copying dir '{directory}' to '{destDirPath}'");

        Directory.CreateDirectory(destDirPath);

        foreach (var fileInfo in directory.GetFiles())
        {
          if (fileInfo == null)
          {
            Log.Error($"Got a <null> file info from '{directory}' entries");
            hasErrors = true;
            continue;
          }

          var destFilePath = Path.Combine(destDirPath, fileInfo.Name);
          Log.Debug($"Copying file '{fileInfo}' to '{destFilePath}'");

          fileInfo.CopyTo(destFilePath);
        }

        foreach (var subDir in directory.GetDirectories())
        {
          if (subDir == null)
          {
            Log.Error($"Got a <null> directory info from '{directory}' entries");
            hasErrors = true;
            continue;
          }

          var subDirPath = Path.Combine(destDirPath, subDir.Name);
          queue.Enqueue(new KeyValuePair<DirectoryInfo, string?>(subDir, subDirPath));
        }
      }

      // The result is false only when a null entry was met. Copy errors throw and reach the
      // wrapper instead.
      return !hasErrors;
    }
  }
}
