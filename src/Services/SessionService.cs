/*
 * Keeps the tray's work-and-break state in step with the open rows of WorkSessions and
 * BreakSessions. The constructor rebuilds that state from the newest unclosed rows. Each public
 * action hands a small change to ChangeAsync, which applies it, audits it and sends messages.
 * _workId and _breakId hold the Ids of the open rows between calls.
 */
namespace Mesai.Services;

/// <summary>
/// Records the working day that the tray drives. Each change is written at once, so a restart goes
/// on where the day was. The tray discards the returned tasks, so failures are logged, not thrown.
/// </summary>
public class SessionService
{
    private readonly DbService _db;
    private readonly SettingsService _settings;
    private long? _workId;
    private long? _breakId;

    public SessionState CurrentState { get; private set; }

    public SessionService(DbService db, SettingsService settings)
    {
        _db = db;
        _settings = settings;
        // An open session is one whose EndLocal is still NULL, and only the newest one is taken.
        _workId = Scalar("SELECT Id FROM WorkSessions WHERE EndLocal IS NULL ORDER BY Id DESC LIMIT 1");
        if (_workId != null)
            _breakId = Scalar("SELECT Id FROM BreakSessions WHERE WorkSessionId=$w AND BreakEndLocal IS NULL ORDER BY Id DESC LIMIT 1", ("$w", _workId));
        CurrentState = _workId == null ? SessionState.Idle : _breakId == null ? SessionState.Working : SessionState.OnBreak;
    }

    public Task StartWorkAsync(string source) => ChangeAsync("StartWork", $"source={source}", "mesaiye başladı", now =>
    {
        // DayKey holds the local date and StartLocal the round-trip "o" form, both taken from the
        // same instant.
        _workId = Scalar("INSERT INTO WorkSessions(DayKey, StartLocal) VALUES($d, $n) RETURNING Id", ("$d", now.ToString("yyyy-MM-dd")), ("$n", now.ToString("o")));
        CurrentState = SessionState.Working;
    });

    public Task StartBreakAsync(string source) => ChangeAsync("StartBreak", $"source={source}", "molaya çıktı", now =>
    {
        // If this is called while Idle, _workId is null and the NOT NULL WorkSessionId makes the
        // insert throw. The state then stays as it was.
        _breakId = Scalar("INSERT INTO BreakSessions(WorkSessionId, BreakStartLocal) VALUES($w, $n) RETURNING Id", ("$w", _workId), ("$n", now.ToString("o")));
        CurrentState = SessionState.OnBreak;
    });

    public Task EndBreakAsync(string source) => ChangeAsync("EndBreak", $"source={source}", "moladan döndü", now =>
    {
        CloseBreak(now);
        CurrentState = SessionState.Working;
    });

    public Task EndWorkAsync(string source, bool auto) => ChangeAsync("EndWork", $"source={source},auto={auto}", "mesaiyi bitirdi", now =>
    {
        // An open break gets the same end time as the day, so ending during a break leaves no open
        // break row.
        CloseBreak(now);
        Scalar("UPDATE WorkSessions SET EndLocal=$n WHERE Id=$w", ("$n", now.ToString("o")), ("$w", _workId));
        _workId = null;
        CurrentState = SessionState.Idle;
    });

    private void CloseBreak(DateTime now)
    {
        if (_breakId != null)
            Scalar("UPDATE BreakSessions SET BreakEndLocal=$n WHERE Id=$b", ("$n", now.ToString("o")), ("$b", _breakId));
        _breakId = null;
    }

    /// <summary>
    /// Applies the change, writes its AuditLog row, then tells every chat ID in the settings; a
    /// failed message never stops the change.
    /// </summary>
    private async Task ChangeAsync(string auditEvent, string detail, string verb, Action<DateTime> change)
    {
        try
        {
            // One local instant serves the rows and the message's HH:mm; the audit row takes its
            // own UTC time.
            var now = DateTime.Now;
            // If the change throws, the audit row and the messages are skipped. Everything up to
            // the first awaited send runs before the task is returned, so CurrentState is already
            // set when the caller gets the task.
            change(now);
            Scalar("INSERT INTO AuditLog(Utc, Level, Event, Detail, AppVersion) VALUES($u,$l,$e,$d,$v)",
                ("$u", DateTime.UtcNow.ToString("o")), ("$l", "Info"), ("$e", auditEvent), ("$d", detail), ("$v", App.AppVersion));
            var m = _settings.GetModel();
            foreach (var chatId in new[] { m.TelegramChatId1, m.TelegramChatId2, m.TelegramChatId3 })
            {
                if (!string.IsNullOrWhiteSpace(chatId))
                    await TelegramService.SendMessageAsync(chatId, $"{m.UserName}: {verb} {now:HH:mm}");
            }
        }
        catch (Exception ex)
        {
            Logger.LogException(ex, "SessionService." + auditEvent);
        }
    }

    private long? Scalar(string sql, params (string Name, object? Value)[] args)
    {
        using var cmd = _db.Connection.CreateCommand();
        cmd.CommandText = sql;
        foreach (var (name, value) in args) cmd.Parameters.AddWithValue(name, value ?? DBNull.Value);
        // RETURNING Id yields the new row's Id as a long; an UPDATE yields no value and so gives
        // null.
        return cmd.ExecuteScalar() as long?;
    }
}
