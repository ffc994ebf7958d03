/*
 * Stores the whole settings model as JSON in one row of the Settings table, the row with Id 1.
 * GetModel reads it anew on each call, so a changed model takes effect only after SaveModel.
 */
using System.Text.Json;

namespace Mesai.Services;

/// <summary>
/// Every setting of the program; a new user's model holds these defaults.
/// </summary>
public class SettingsModel
{
    /// <summary>
    /// Each new model, including one being deserialized, calls these, and the calls create the
    /// program's folder and its Raporlar folder.
    /// </summary>
    public string? DbPath { get; set; } = FilePaths.DefaultDbPath();
    public string? ExportFolder { get; set; } = FilePaths.DefaultExportsFolder();
    public bool AutoBackup { get; set; }
    public int BackupKeepDays { get; set; } = 30;
    public bool AutoStart { get; set; }
    public bool ReadOnlyMode { get; set; }
    public bool KioskMode { get; set; }
    public string? SettingsPassword { get; set; }
    public int DoubleClickProtectionMs { get; set; } = 2000;
    public bool ShowSessionHistory { get; set; }
    public string? UserName { get; set; }
    public string? TelegramChatId1 { get; set; }
    public string? TelegramChatId2 { get; set; }
    public string? TelegramChatId3 { get; set; }
    public string? WorkStart { get; set; }
    public string? WorkEnd { get; set; }
    public int WeeklyResetDay { get; set; } = 1;
    /// <summary>
    /// MonthStart builds a date with this day in the current month, so that day must exist in every
    /// month it is used for.
    /// </summary>
    public int MonthlyResetDay { get; set; } = 1;
    public string? InternetIp { get; set; }
}

/// <summary>
/// Keeps the model as one JSON row of the Settings table.
/// </summary>
public class SettingsService
{
    private readonly DbService _db;

    public SettingsService(DbService db) => _db = db;

    public SettingsModel GetModel()
    {
        using var cmd = _db.Connection.CreateCommand();
        cmd.CommandText = "SELECT Json FROM Settings WHERE Id = 1";
        // With no row the defaults apply; a stored JSON that lacks some property keeps that
        // property's default.
        return cmd.ExecuteScalar() is string json ? JsonSerializer.Deserialize<SettingsModel>(json)! : new SettingsModel();
    }

    public void SaveModel(SettingsModel model)
    {
        using var cmd = _db.Connection.CreateCommand();
        cmd.CommandText = "INSERT OR REPLACE INTO Settings(Id, Json) VALUES(1, $j)";
        cmd.Parameters.AddWithValue("$j", JsonSerializer.Serialize(model));
        cmd.ExecuteNonQuery();
    }
}
