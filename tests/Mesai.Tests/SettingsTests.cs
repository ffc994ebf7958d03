/*
 * Checks, in a temporary home folder set up by the base class, that settings read from a fresh
 * database keep their defaults and survive a save and reopen, and that a backup copies the data
 * file's rows and leaves the 2020-dated backup behind.
 */
using Mesai.Services;
using Xunit;

namespace Mesai.Tests;

public class SettingsTests : TempHomeTest
{
    [Fact]
    public void NewUserDefaults_SurviveASaveAndReopen()
    {
        // The block disposes this connection before the reopen below, so the values read back
        // later have gone through the file.
        using (var db = new DbService(FilePaths.DefaultDbPath()))
        {
            var settings = new SettingsService(db);
            var m = settings.GetModel();
            Assert.Equal(Path.Combine(Home, "Mesai", "mesai.db"), m.DbPath);
            Assert.True(Directory.Exists(m.ExportFolder));
            Assert.Equal((30, 2000, 1, 1), (m.BackupKeepDays, m.DoubleClickProtectionMs, m.WeeklyResetDay, m.MonthlyResetDay));
            Assert.Null(m.WorkStart);
            m.UserName = "Ayşe";
            m.WorkStart = "08:30";
            m.MonthlyResetDay = 15;
            settings.SaveModel(m);
        }
        // A second DbService on the same default path reads the values that the first connection
        // saved.
        using var again = new DbService(FilePaths.DefaultDbPath());
        var back = new SettingsService(again).GetModel();
        Assert.Equal(("Ayşe", "08:30", 15, 30), (back.UserName, back.WorkStart, back.MonthlyResetDay, back.BackupKeepDays));
    }

    [Fact]
    public void Backup_CopiesTheDataFileAndKeepsTheNewest()
    {
        var dataPath = Path.Combine(Home, "data.db");
        // Disposing right after the insert closes the file before it is copied.
        using (var db = new DbService(dataPath))
            Query(db, "INSERT INTO WorkSessions(DayKey, StartLocal) VALUES('2026-03-02', '2026-03-02T08:00:00')");
        var old = Path.Combine(FilePaths.BackupFolder(), "mesai_20200101_000000.db");
        File.WriteAllText(old, "old");
        // Linux gives a file's last write time as its creation time, and File.Copy keeps that time.
        File.SetCreationTime(old, new DateTime(2020, 1, 1));
        // Both times are set so that the file is dated 2020 whichever time is read.
        File.SetLastWriteTime(old, new DateTime(2020, 1, 1));

        BackupService.CreateBackup(dataPath, 1);

        // Single fails if the 2020 file is still there, so this also checks that the old file was
        // removed.
        var copy = Assert.Single(Directory.GetFiles(FilePaths.BackupFolder()));
        using var backup = new DbService(copy);
        // Query returns an object, so the count is compared with the long 1L.
        Assert.Equal(1L, Query(backup, "SELECT COUNT(*) FROM WorkSessions"));
    }
}
