using System.IO;
using Microsoft.Data.Sqlite;

namespace Mesai.Services;

/// <summary>
/// One open SQLite database; its folder and tables are created when missing.
/// </summary>
public sealed class DbService : IDisposable
{
    private const string Schema = @"
CREATE TABLE IF NOT EXISTS WorkSessions(Id INTEGER PRIMARY KEY, DayKey TEXT NOT NULL, StartLocal TEXT, EndLocal TEXT, Notes TEXT);
CREATE TABLE IF NOT EXISTS BreakSessions(Id INTEGER PRIMARY KEY, WorkSessionId INTEGER NOT NULL REFERENCES WorkSessions(Id), BreakStartLocal TEXT, BreakEndLocal TEXT);
CREATE TABLE IF NOT EXISTS AuditLog(Id INTEGER PRIMARY KEY, Utc TEXT NOT NULL, Level TEXT, Event TEXT, Detail TEXT, AppVersion TEXT);
CREATE TABLE IF NOT EXISTS Settings(Id INTEGER PRIMARY KEY, Json TEXT NOT NULL);";

    public SqliteConnection Connection { get; }

    public DbService(string path)
    {
        Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(path))!);
        // Without pooling the file is released on Dispose, so it can be copied or deleted.
        Connection = new SqliteConnection(new SqliteConnectionStringBuilder { DataSource = path, Pooling = false }.ToString());
        Connection.Open();
        using var cmd = Connection.CreateCommand();
        cmd.CommandText = Schema;
        cmd.ExecuteNonQuery();
    }

    public void Dispose() => Connection.Dispose();
}
