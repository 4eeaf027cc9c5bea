/*
 * Static helpers the installer uses to count, delete and copy directory trees and to compare
 * paths, logging each step through Serilog. DeleteDirectoryWithContents first lists the whole tree
 * breadth-first and sorts the entries into junctions, files and directories. It then removes them
 * in that order and reports progress through a ProgressViewModel.
 * DeleteDirectoryWithContentsWithMoveAside renames a tree to a '.del' sibling before passing it to
 * that routine, and the recursive copy uses it to clear its destination first. File and directory
 * removals go through TryIoWithBackoff, which retries operations that fail with IO or access
 * errors.
 */
#nullable enable
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Threading;
using System.Threading.Tasks;
using Serilog;

namespace Toolbox.Installer.Common
{
    public static class FileUtils
    {
        public const string HashSeed = "EE29335C-DAB2-4471-AC85-BE3EE96E651C";

        /// <summary>
        /// Groups entries during deletion. Unknown marks an entry that none of the existence checks
        /// recognise, and any such entry aborts the deletion before anything is removed.
        /// </summary>
        private enum DeletionItemType
        {
            Unknown,
            Junction,
            Directory,
            File,
        }

        /// <summary>
        /// Path to the directory where the Toolbox application should be installed.
        /// It is deliberately hardcoded as the legacy installers used this to install everything.
        /// </summary>
        public static string GetInstallPath() => Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "JetBrains", "Toolbox", "bin");

        /// <summary>
        /// Counts only files, not directories, by adding the files directly in path to the counts
        /// for each subdirectory in turn. An empty tree yields 0.
        /// </summary>
        public static int GetNumberOfFilesInDirectoryRecursive(string path)
        {
            int count = Directory.GetFiles(path).Length;
            foreach (var directory in Directory.GetDirectories(path))
                count += GetNumberOfFilesInDirectoryRecursive(directory);

            return count;
        }

        /// <summary>
        /// Appends one line per entry to files, with paths made relative to root. Each file line
        /// holds the path, the size in bytes and the UTC last-write time, separated by spaces. Each
        /// directory line holds only the path and is followed by that directory's own contents.
        /// </summary>
        private static void CollectFiles(string root, string path,
            List<string> files,
            Func<string, bool> skipFileFunc)
        {
            // The trailing separator stops a sibling such as 'C:\app2\x' from passing the prefix
            // check for root 'C:\app', and its length is what gets cut off to form the relative
            // path.
            string rootWithSlash = root + Path.DirectorySeparatorChar;

            foreach (var file in Directory.GetFiles(path))
            {
                if (!file.StartsWith(rootWithSlash))
                    throw new IOException("Listed a file '" + file + "' outside of root '" + root + "'");

                if (skipFileFunc(file)) continue;
                var fileInfo = new FileInfo(file);
                
                files.Add(file.Substring(rootWithSlash.Length) + " " + fileInfo.Length.ToString(CultureInfo.InvariantCulture)  + " " + fileInfo.LastWriteTimeUtc.ToString(CultureInfo.InvariantCulture));
            }

            foreach (var directory in Directory.GetDirectories(path))
            {
                if (!directory.StartsWith(rootWithSlash))
                    throw new IOException("Listed a directory '" + directory + "' outside of root '" + root + "'");
                // A skipped directory is neither listed nor descended into, so its whole subtree
                // is left out.
                if (skipFileFunc(directory)) continue;
                    
                files.Add(directory.Substring(rootWithSlash.Length));
                CollectFiles(root, directory, files, skipFileFunc);
            }
        }

        /// <summary>
        /// The junction test comes first so that a junction, which would also pass the directory
        /// test, is classified as a junction and is never descended into.
        /// </summary>
        private static DeletionItemType GetItemType(string path)
        {
            if (JunctionPoint.Exists(path))
                return DeletionItemType.Junction;
            if (Directory.Exists(path))
                return DeletionItemType.Directory;
            if (File.Exists(path))
                return DeletionItemType.File;
            return DeletionItemType.Unknown;
        }

        /// <summary>
        /// Renames the directory to a '.del' sibling and deletes that instead, so the original path
        /// is freed by a single move. For example, 'C:\x\bin' becomes 'C:\x\bin.del'. Does nothing
        /// if path is absent.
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

            var aside = path + ".del";
            // Anything already at the aside path would make Directory.Move fail, so a leftover
            // directory or file there is removed first.
            if (Directory.Exists(aside))
            {
                Log.Warning("Stale directory '" + aside + "' already exists, will try to delete it first");
                DeleteDirectoryWithContents(aside, progress, _ => false);
                Log.Information("Stale directory '" + aside + "' deleted");
            }
            else if (File.Exists(aside))
            {
                Log.Warning("Unexpected file '" + aside +  "' already exists (that should only ever be a directory), will try to delete it first");
                File.Delete(aside);
                Log.Information("Unexpected file '" + aside +  "' deleted");
            }

            Log.Information("Moving " + path + " -> " + aside);
            Directory.Move(path, aside);
            Log.Information("Moved " + path + " -> " + aside);

            DeleteDirectoryWithContents(aside, progress, _ => false);
        }
        
        /// <summary>
        /// Deletes everything under path except entries for which isPreserved returns true, and
        /// deletes path itself unless it is preserved. Throws IOException if any entry is of
        /// unknown type or cannot be removed after retries, and OperationCanceledException if
        /// cancellation is requested during enumeration.
        /// </summary>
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
            var items = new Dictionary<DeletionItemType, List<string>>();
            // Creates a list for every enum value, so later lookups by any item type always find
            // one.
            foreach (var itemType in Enum.GetValues(typeof(DeletionItemType)))
            {
                progress.Cts.Token.ThrowIfCancellationRequested();
                items[(DeletionItemType) itemType] = new List<string>();
            }

            var directoriesToProcess = items[DeletionItemType.Directory];
            directoriesToProcess.Add(path);

            // directoriesToProcess works both as a breadth-first queue, with dirStart as its head,
            // and as the final list of directories to delete. Subdirectories found while scanning
            // are appended to it and scanned later in the same loop.
            int dirStart = 0;
            while (dirStart < directoriesToProcess.Count)
            {
                progress.Cts.Token.ThrowIfCancellationRequested();
                var currentDir = directoriesToProcess[dirStart];
                dirStart++;
                foreach (var item in Directory.GetFileSystemEntries(currentDir, "*.*", SearchOption.TopDirectoryOnly))
                {
                    // A preserved entry is not scheduled, and if it is a directory its contents
                    // are never enumerated.
                    if (isPreserved(item))
                    {
                        continue;
                    }

                    DeletionItemType itemType = GetItemType(item);
                    Log.Debug($"'{item}' ({itemType}) is scheduled for deletion");
                    items[itemType].Add(item);
                }
            }

            var unknownTypedItems = items[DeletionItemType.Unknown];
            // Checked before any deletion starts, so an unrecognised entry leaves the tree
            // untouched.
            if (unknownTypedItems.Count > 0)
            {
                throw new IOException("Unknown file type for entries with path: " + string.Join(", ", unknownTypedItems));
            }

            // The root was added to the list unconditionally to seed the scan, so it is removed
            // here when preserved. Its children were still enumerated and scheduled.
            if (isPreserved(path))
            {
                Log.Information("'" + path + "' is explicitly requested to not be deleted right now");
                directoriesToProcess.Remove(path);
            }
            
            // The total is taken after the preserved root has been removed, so it matches the
            // number of UpdateProgress calls and progress reaches 100, like the extraction's.
            int totalToDeleteCount = items.Values.Sum(v => v.Count);
            int deletedCount = 0;

            void UpdateProgress(string currentPath)
            {
                deletedCount++;
                progress.Status = string.Format(CommonResources.FileUtils_DeleteDirectoryWithContents_Deleting__0_, currentPath);
                progress.Progress = 100.0 * deletedCount / totalToDeleteCount;
            }

            // Cancellation is no longer checked from here on. If nothing is scheduled,
            // UpdateProgress is never called, so the zero total is never used as a divisor.
            progress.Progress = 0;
            progress.IsIndeterminate = false;
            Log.Information($"Deleting top-level junctions, count: {items[DeletionItemType.Junction].Count}");
            // Junctions are removed first, as links, so their targets are never entered or
            // deleted.
            foreach (var junction in items[DeletionItemType.Junction])
            {
                UpdateProgress(junction);
                JunctionPoint.Delete(junction);
            }

            Log.Information($"Deleting files, count: {items[DeletionItemType.File].Count}");
            foreach (var file in items[DeletionItemType.File])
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

            // For example, the scan order [R, R\a, R\a\b] becomes [R\a\b, R\a, R], so each
            // directory is empty by the time it is deleted.
            Log.Information($"Deleting directories, count: {directoriesToProcess.Count}");
            // Reversing to ensure depth-first delete order as we are enumerating dirs top-down
            directoriesToProcess.Reverse();
            foreach (var dir in directoriesToProcess)
            {
                UpdateProgress(dir);
                Log.Debug("'" + dir + "': deleting");
                // A non-recursive delete is enough because junctions and files are already gone
                // and child directories come earlier in the reversed list.
                if (TryIoWithBackoff(dir, () => Directory.Delete(dir, recursive: false)))
                    Log.Debug("'" + dir + "': deleted");
                else
                {
                    Log.Error("'" + dir + ": failed to delete'");
                    throw new IOException("Failed to delete '" + dir + "'");
                }
            }
        }
        
        /// <summary>
        /// Runs deleteAction up to 10 times and returns true on the first success. IOException and
        /// UnauthorizedAccessException are logged and retried. Any other exception propagates at
        /// once. Returns false after all attempts fail.
        /// </summary>
        private static bool TryIoWithBackoff(string nameForLogs, Action deleteAction)
        {
            const int maxAttempts = 10;
            int msDelay = 100;
            for (int nAttempt = 0; nAttempt < maxAttempts; ++nAttempt)
            {
                try
                {
                    deleteAction();
                    return true;
                }
                catch (IOException)
                {
                    Log.Warning(
                        $"Attempt {nAttempt + 1} of {maxAttempts}: '{nameForLogs}' is in use. Waiting for {msDelay}ms to try interacting with it again.");
                }
                catch (UnauthorizedAccessException)
                {
                    Log.Warning(
                        $"Attempt {nAttempt + 1} of {maxAttempts}: '{nameForLogs}' is not accessible. Waiting for {msDelay}ms to try interacting with it again.");
                }

                // Sleeps msDelay (100 ms) after every failed attempt, so a fully failing operation
                // waits about 1 second in total.
                Thread.Sleep(msDelay);
            }

            return false;
        }        

        /// <summary>
        /// Returns true when both are null or the strings are identical. It returns false when only
        /// one is null.
        /// </summary>
        public static bool AreTheSameFullPaths(string? p1, string? p2)
        {
            if (p1 == p2)
                return true;
            if (p1 == null || p2 == null)
                return false;
            
            // Both paths are made absolute, stripped of trailing separators and compared
            // case-insensitively, so 'C:\A\' and 'c:\a' are equal.
            return Path.GetFullPath(p1).TrimEnd('\\', '/').Equals(Path.GetFullPath(p2).TrimEnd('\\', '/'), StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Starts one background delete per file matching mask whose age exceeds minimumAge, and
        /// returns the tasks without waiting for them. Delete errors are logged inside each task,
        /// so the tasks complete without faulting.
        /// </summary>
        public static Task[] DeleteOldFiles(string path, string mask, TimeSpan minimumAge)
        {
            var tasks = new List<Task>();
            var files = Directory.GetFiles(path, mask);
            foreach (var file in files)
            {
                var age = DateTime.Now - new FileInfo(file).LastWriteTime;
                // Age is measured in local time against the last write. A file exactly minimumAge
                // old is kept.
                if (age <= minimumAge) continue;

                Log.Information($"File {file} is too old ({age}) and scheduled for deletion");
                tasks.Add(Task.Run(() =>
                {
                    try
                    {
                        File.Delete(file);
                    }
                    catch (Exception e)
                    {
                        Log.Information(e, "Error deleting " + file + ": ");
                    }
                }));
            }

            return tasks.ToArray();
        }
        
        /// <summary>
        /// Turns any exception from the copy or from clearing the destination into a logged warning
        /// and a false result.
        /// </summary>
        public static bool TryCopyDirectoryRecursivelyDeletingDestination(string src, string dest)
        {
            try
            {
                return DoTryCopyDirectoryRecursivelyDeletingDestination(src, dest);
            }
            catch (Exception e)
            {
                Log.Warning(e,"Failed to copy " + src + " to " + dest);
                return false;
            }
        }
        
        /// <summary>
        /// Clears dest, then copies src into it level by level using a queue that pairs each source
        /// directory with its destination path. Returns false if a null directory or file entry was
        /// met, but still copies everything else. Exceptions propagate to the caller.
        /// </summary>
        private static bool DoTryCopyDirectoryRecursivelyDeletingDestination(string src, string dest)
        {
            Log.Debug("Copying '"+src+"' to '"+dest+"' recursively deleting destination");
            // Clears dest first so the tree is rebuilt from scratch. This does nothing when dest
            // does not exist.
            DeleteDirectoryWithContentsWithMoveAside(dest, ProgressViewModel.Nothing);
            var result = true;
            var dirs = new Queue<KeyValuePair<DirectoryInfo, string>>();
            dirs.Enqueue(new KeyValuePair<DirectoryInfo, string>(new DirectoryInfo(src), dest));
            while (dirs.Count > 0)
            {
                KeyValuePair<DirectoryInfo, string> currentDir = dirs.Dequeue();
                DirectoryInfo srcDir = currentDir.Key;
                if (srcDir == null)
                {
                    Log.Error("Dequeued a <null> directory info");
                    result = false;
                    continue;
                }
                string destSubDir = currentDir.Value;
                if (destSubDir == null)
                {
                    Log.Error($"Dequeued a <null> directory destination for '{srcDir}'");
                    result = false;
                    continue;
                }
                Log.Debug($"Copying dir '{srcDir}' to '{destSubDir}'");
                Directory.CreateDirectory(destSubDir);
                var files = srcDir.GetFiles();
                foreach (var file in files)
                {
                    if (file == null)
                    {
                        Log.Error($"Got a <null> file info from '{srcDir}' entries");
                        result = false;
                        continue;
                    }
                    string destFile = Path.Combine(destSubDir, file.Name);
                    Log.Debug($"Copying file '{file}' to '{destFile}'");
                    // CopyTo is called without overwrite, which works here because the destination
                    // was just cleared.
                    file.CopyTo(destFile);
                }

                var subDirs = srcDir.GetDirectories();
                foreach (var subDir in subDirs)
                {
                    if (subDir == null)
                    {
                        Log.Error($"Got a <null> directory info from '{srcDir}' entries");
                        result = false;
                        continue;
                    }
                    string destination = Path.Combine(destSubDir, subDir.Name);
                    dirs.Enqueue(new KeyValuePair<DirectoryInfo, string>(subDir, destination));
                }
            }

            return result;
        }
    }
}
