/*
 * Drives one day through start, break, end of break and end, as the tray does. It then checks the
 * report row, the audit log, and that a fresh SessionService on the same database reads back the
 * state.
 */
using Mesai.Services;
using Xunit;

namespace Mesai.Tests;

public class SessionTests : TempHomeTest
{
    [Fact]
    public async Task DayDrivenAsTheTrayDrivesIt_IsReportedAndRestored()
    {
        // The test uses a data file of its own under Home, separate from the default path.
        using var db = new DbService(Path.Combine(Home, "data.db"));
        var settings = new SettingsService(db);
        var session = new SessionService(db, settings);

        await session.StartWorkAsync("tray");
        await session.StartBreakAsync("tray");
        // A new service built during the break finds the open rows and starts OnBreak.
        Assert.Equal(SessionState.OnBreak, new SessionService(db, settings).CurrentState);
        await session.EndBreakAsync("tray");
        await session.EndWorkAsync("tray", false);

        Assert.Equal(SessionState.Idle, session.CurrentState);
        var row = Assert.Single(ReportService.GetGroupedRows(DateTime.Today, DateTime.Today, db));
        Assert.NotNull(row.RealStart);
        Assert.NotNull(row.RealEnd);
        Assert.NotEqual("Devam ediyor...", Assert.Single(row.BreakTimes).End);
        Assert.Equal("EndWork|source=tray,auto=False", Query(db, "SELECT Event || '|' || Detail FROM AuditLog ORDER BY Id DESC LIMIT 1"));

        // Ending the day in the middle of a break closes the break first.
        await session.StartWorkAsync("tray");
        await session.StartBreakAsync("tray");
        // Ending with auto set while on a break must still close the break row.
        await session.EndWorkAsync("tray", true);
        Assert.Equal(SessionState.Idle, new SessionService(db, settings).CurrentState);
        Assert.Equal(0L, Query(db, "SELECT COUNT(*) FROM BreakSessions WHERE BreakEndLocal IS NULL"));
    }
}
