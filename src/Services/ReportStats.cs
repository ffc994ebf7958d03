namespace Mesai.Services;

/// <summary>
/// The line of stats under ReportWindow's grid: the range's sums, the late starts and early ends,
/// and the net of this week and of this month.
/// </summary>
public record ReportStats(TimeSpan Total, TimeSpan Break, TimeSpan Net, int LateStarts, int EarlyEnds, TimeSpan WeekNet, TimeSpan MonthNet)
{
    public static ReportStats Compute(List<ReportRow> rows, SettingsModel settings, DbService db, DateTime today)
    {
        int late = 0, early = 0;
        // The rule that ReportPreviewWindow marks for print: HH:mm later than WorkStart or earlier
        // than WorkEnd; nothing is counted while a work hour does not parse.
        if (TimeSpan.TryParse(settings.WorkStart, out var workStart) && TimeSpan.TryParse(settings.WorkEnd, out var workEnd))
        {
            late = rows.Count(r => r.RealStart is { } s && new TimeSpan(s.Hour, s.Minute, 0) > workStart);
            early = rows.Count(r => r.RealEnd is { } e && new TimeSpan(e.Hour, e.Minute, 0) < workEnd);
        }
        TimeSpan NetSince(DateTime start) => Sum(ReportService.GetGroupedRows(start, today, db), r => r.Net);
        return new ReportStats(Sum(rows, r => r.Total), Sum(rows, r => r.Break), Sum(rows, r => r.Net), late, early,
            NetSince(WeekStart(today, settings.WeeklyResetDay)), NetSince(MonthStart(today, settings.MonthlyResetDay)));
    }

    /// <summary>The latest resetDay (1 Monday to 7 Sunday) on or before today.</summary>
    public static DateTime WeekStart(DateTime today, int resetDay)
    {
        int day = ((int)today.DayOfWeek + 6) % 7 + 1;
        return today.Date.AddDays(-((day - resetDay + 7) % 7));
    }

    /// <summary>The latest resetDay of a month on or before today.</summary>
    public static DateTime MonthStart(DateTime today, int resetDay)
    {
        var start = new DateTime(today.Year, today.Month, resetDay);
        return start <= today.Date ? start : start.AddMonths(-1);
    }

    private static TimeSpan Sum(IEnumerable<ReportRow> rows, Func<ReportRow, TimeSpan> value) =>
        rows.Aggregate(TimeSpan.Zero, (sum, r) => sum + value(r));

    public override string ToString() =>
        $"Toplam: {TimeFormatter.Format(Total)}   Mola: {TimeFormatter.Format(Break)}   Net: {TimeFormatter.Format(Net)}   " +
        $"Geç giriş: {LateStarts}   Erken çıkış: {EarlyEnds}   Bu hafta net: {TimeFormatter.Format(WeekNet)}   Bu ay net: {TimeFormatter.Format(MonthNet)}";
}
