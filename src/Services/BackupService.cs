/*
 * Copies the database file to a copy in the backup folder named by the current second, then
 * deletes older copies by creation time. Any failure in the copy or the pruning is swallowed.
 */
using System;
using System.IO;
using System.Linq;

namespace Mesai.Services
{
    internal static class BackupService
    {
        public static void CreateBackup(string dbPath, int keep = 30)
        {
            try
            {
                var backupDir = FilePaths.BackupFolder();
                var stamp = $"mesai_{DateTime.Now:yyyyMMdd_HHmmss}.db";
                var dest = Path.Combine(backupDir, stamp);
                File.Copy(dbPath, dest, true);

                var files = new DirectoryInfo(backupDir).GetFiles("mesai_*.db").OrderByDescending(f => f.CreationTime).ToList();
                // keep newest 'keep' files, delete older
                if (files.Count > keep)
                {
                    // With keep 30 and 32 matching files sorted newest first, Skip(30) deletes the
                    // two oldest.
                    foreach (var f in files.Skip(keep)) f.Delete();
                }
            }
            catch { /* ignore backup failure */ }
        }
    }
}
