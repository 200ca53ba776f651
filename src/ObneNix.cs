/*
 * Mirrors a source folder tree into a destination and can roll the changes back. Scan walks the
 * source into relative-path entries, each with a size and a last write time. Run applies a list of
 * actions to the destination. Before a file is replaced or deleted, Run moves the old copy into a
 * timestamped backup folder, and it writes a log of the completed actions there. LastBackup picks
 * a backup folder that has such a log, and Undo replays that log in reverse to restore the
 * destination.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;

namespace ObneNix
{
    /// <summary>
    /// Run writes these as the log codes N, U and D, and Undo reads those codes back.
    /// </summary>
    public enum Kind { New, Update, Delete }
    /// <summary>
    /// Only Mirror removes folders that deletions leave empty. Only Snapshot writes into a new
    /// per-run folder, and it writes no undo log.
    /// </summary>
    public enum Mode { Mirror, Add, Snapshot }

    public static class Sync
    {
        /// <summary>
        /// Walks the tree depth-first with an explicit stack instead of recursion and returns files
        /// only. A missing root gives an empty list. A folder that cannot be read is added to
        /// errors, when that list is non-null, and skipped.
        /// </summary>
        public static List<Entry> Scan(string root, Func<string, bool> exclude,
                                       CancellationToken ct, List<string> errors)
        {
            var list = new List<Entry>();
            // The extra 1 covers the separator, so Substring yields the relative path. For
            // example, if Long leaves "C:\a" unchanged, baseLen is 5 and "C:\a\b\c.txt" becomes
            // "b\c.txt".
            int baseLen = Logic.Long(root.TrimEnd('\\')).Length + 1;
            var stack = new Stack<DirectoryInfo>();
            DirectoryInfo di = new DirectoryInfo(Logic.Long(root.TrimEnd('\\')));
            if (!di.Exists) return list;
            stack.Push(di);
            while (stack.Count > 0)
            {
                ct.ThrowIfCancellationRequested();
                DirectoryInfo d = stack.Pop();
                try
                {
                    foreach (FileSystemInfo info in d.EnumerateFileSystemInfos())
                    {
                        string rel = info.FullName.Substring(baseLen);
                        // An excluded folder is never pushed, so nothing under it is visited.
                        if (exclude(rel)) continue;
                        if ((info.Attributes & FileAttributes.Directory) != 0)
                        {
                            // Reparse-point folders such as junctions are not entered, so linked
                            // trees are not walked and link cycles cannot loop.
                            if ((info.Attributes & FileAttributes.ReparsePoint) == 0)
                                stack.Push((DirectoryInfo)info);
                        }
                        else
                        {
                            FileInfo f = (FileInfo)info;
                            list.Add(new Entry { Rel = rel, Size = f.Length, Time = f.LastWriteTimeUtc });
                        }
                    }
                }
                catch (Exception e)
                {
                    if (errors != null) errors.Add("読めないフォルダ: " + d.FullName.Replace(@"\\?\", "") + "（" + e.Message + "）");
                }
            }
            return list;
        }

        /// <summary>
        /// Creates the parent folder of a file path so that a following Move or Copy has a place to
        /// land.
        /// </summary>
        static void Dir(string file)
        {
            Directory.CreateDirectory(Path.GetDirectoryName(file));
        }

        // リードオンリーのファイルは置き換え（移動・削除）できないので解除してから
        static void Unlock(string p)
        {
            // Errors are swallowed here, so a failed unlock shows up later as the failure of the
            // move or delete itself.
            try
            {
                FileAttributes a = File.GetAttributes(p);
                if ((a & FileAttributes.ReadOnly) != 0)
                    File.SetAttributes(p, a & ~FileAttributes.ReadOnly);
            }
            catch (Exception) { }
        }

        /// <summary>
        /// Acts run in order, and a failure is recorded while the loop carries on. Cancellation is
        /// checked before each act, and every act of one run shares a single backup folder stamped
        /// from now.
        /// </summary>
        public static RunResult Run(Job job, List<Act> acts, DateTime now,
                                    Action<int, string> progress, CancellationToken ct)
        {
            RunResult res = new RunResult();
            string root = job.Mode == Mode.Snapshot
                ? Path.Combine(job.Dst, Logic.SnapshotName(now)) : job.Dst;
            string bk = Path.Combine(job.Dst, Logic.BackupDir, Logic.BackupStamp(now));
            var log = new List<string>();

            for (int n = 0; n < acts.Count; n++)
            {
                if (ct.IsCancellationRequested) { res.Canceled = true; break; }
                Act a = acts[n];
                if (progress != null) progress(n, a.Rel);
                string src  = Logic.Long(Path.Combine(job.Src, a.Rel));
                string dst  = Logic.Long(Path.Combine(root, a.Rel));
                string save = Logic.Long(Path.Combine(bk, a.Rel));
                try
                {
                    // For Update and Delete, the existing file moves into the backup under the
                    // same relative path, so Undo can put it back.
                    if (a.Kind != Kind.New && File.Exists(dst))
                    {
                        Dir(save); Unlock(dst);
                        File.Move(dst, save);
                        res.BackupDir = bk;
                    }
                    if (a.Kind != Kind.Delete)
                    {
                        Dir(dst);
                        // Because overwrite is false, a New act whose target already exists fails
                        // into the catch instead of replacing a file that has no backup.
                        File.Copy(src, dst, false);
                    }
                    // Log lines look like "U<tab>dir\file.txt". Undo skips any line that does not
                    // split into exactly two columns.
                    log.Add(((a.Kind == Kind.New) ? "N" : (a.Kind == Kind.Update) ? "U" : "D") + "\t" + a.Rel);
                    res.Done++;
                }
                catch (Exception e)
                {
                    res.Errors.Add(a.Rel + "（" + e.Message.Trim() + "）");
                    try
                    {
                        // Rollback for the case where the old file was moved aside but the copy
                        // failed. Errors here are ignored.
                        if (a.Kind == Kind.Update && !File.Exists(dst) && File.Exists(save))
                            File.Move(save, dst);
                    }
                    catch (Exception) { }
                }
            }

            if (job.Mode == Mode.Mirror)
                RemoveEmptyDirs(root, acts.Where(x => x.Kind == Kind.Delete).Select(x => x.Rel));
            // The log is written after the loop, so a canceled run still records its completed
            // acts. If writing the log fails, the backups stay but LastBackup cannot find them.
            if (log.Count > 0 && job.Mode != Mode.Snapshot)
            {
                try
                {
                    Directory.CreateDirectory(Logic.Long(bk));
                    File.WriteAllLines(Logic.Long(Path.Combine(bk, "_solsavik_log.txt")), log);
                    res.BackupDir = bk;
                }
                catch (Exception) { }
            }
            return res;
        }

        static void RemoveEmptyDirs(string root, IEnumerable<string> rels)
        {
            // Longest paths come first, so deeper folders are emptied before their parents are
            // checked. Each rel climbs upward, for example "a\b\c.txt" checks "a\b" and then "a",
            // and stops at the first missing or non-empty folder or at an error. The root itself
            // is never removed.
            foreach (string rel in rels.OrderByDescending(x => x.Length))
            {
                for (string d = Path.GetDirectoryName(rel); !string.IsNullOrEmpty(d); d = Path.GetDirectoryName(d))
                {
                    string full = Logic.Long(Path.Combine(root, d));
                    try
                    {
                        if (Directory.Exists(full) && !Directory.EnumerateFileSystemEntries(full).Any())
                            Directory.Delete(full);
                        else break;
                    }
                    catch (Exception) { break; }
                }
            }
        }

        /// <summary>
        /// Returns the greatest qualifying folder path in string order. It returns null when there
        /// is no backup root, no folder has a log, or any IO error occurs.
        /// </summary>
        public static string LastBackup(string dst)
        {
            try
            {
                string root = Path.Combine(dst, Logic.BackupDir);
                if (!Directory.Exists(root)) return null;
                return Directory.GetDirectories(root)
                    .Where(d => File.Exists(Path.Combine(d, "_solsavik_log.txt")))
                    .OrderByDescending(d => d)
                    .FirstOrDefault();
            }
            catch (Exception) { return null; }
        }

        /// <summary>
        /// Returns how many log lines were processed without an exception. N and U delete the
        /// current file, and U and D move the saved copy back.
        /// </summary>
        public static int Undo(string dst, string bk, List<string> errors)
        {
            int done = 0;
            // A missing log throws here, and the exception is not caught in this method.
            string[] log = File.ReadAllLines(Logic.Long(Path.Combine(bk, "_solsavik_log.txt")));
            foreach (string line in log.Reverse())
            {
                string[] cols = line.Split('\t');
                if (cols.Length != 2) continue;
                string rel = cols[1];
                string dstP  = Logic.Long(Path.Combine(dst, rel));
                string savP  = Logic.Long(Path.Combine(bk, rel));
                try
                {
                    if (cols[0] != "D" && File.Exists(dstP)) { Unlock(dstP); File.Delete(dstP); }
                    if (cols[0] != "N" && File.Exists(savP))
                    {
                        Dir(dstP);
                        File.Move(savP, dstP);
                    }
                    done++;
                }
                catch (Exception e) { errors.Add(rel + "（" + e.Message.Trim() + "）"); }
            }
            // Checks the whole errors list, including entries the caller added before the call.
            if (errors.Count == 0)
            {
                // Removes the backup and its log, so the same run cannot be undone twice.
                try { Directory.Delete(Logic.Long(bk), true); } catch (Exception) { }
            }
            return done;
        }
    }
}
