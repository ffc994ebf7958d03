/*
 * Checks grouping, CSV and PDF export, the preview table, the stats and time formatting on fixed
 * rows written into the database at the default path. The first day, a Monday, has two sessions.
 * The next day has one session of 08:00 to 18:00 with no break.
 */
using System.Net;
using System.Text.RegularExpressions;
using Mesai.Services;
using Xunit;

namespace Mesai.Tests;

public class ReportTests : TempHomeTest
{
    private static readonly DateTime Day = new(2026, 3, 2);
    private readonly DbService _db;

    public ReportTests()
    {
        _db = new DbService(FilePaths.DefaultDbPath());
        // Two sessions of one day: 08:05-12:00 with a 15 minute break, 13:00-17:00 with a break
        // still open.
        Query(_db, @"INSERT INTO WorkSessions(Id, DayKey, StartLocal, EndLocal) VALUES
            (1, '2026-03-02', '2026-03-02T08:05:00', '2026-03-02T12:00:00'), (2, '2026-03-02', '2026-03-02T13:00:00', '2026-03-02T17:00:00'),
            (3, '2026-03-03', '2026-03-03T08:00:00', '2026-03-03T18:00:00');
            INSERT INTO BreakSessions(WorkSessionId, BreakStartLocal, BreakEndLocal) VALUES
            (1, '2026-03-02T10:00:00', '2026-03-02T10:15:00'), (2, '2026-03-02T15:00:00', NULL)");
    }

    [Fact]
    public void GroupedRows_MergeTheSessionsOfADay_AndCountAnOpenBreakAsZero()
    {
        // Both sessions of the day merge into one row that runs from the first start to the last
        // end.
        var row = ReportService.GetGroupedRows(Day, Day, _db).Single();
        Assert.Equal(("08:05:00", "17:00:00"), (row.StartTime, row.EndTime));
        // The total is 235 plus 240 minutes, which is 475. Only the closed 15 minute break counts,
        // so the net is 460.
        Assert.Equal((TimeSpan.FromMinutes(475), TimeSpan.FromMinutes(15), TimeSpan.FromMinutes(460)), (row.Total, row.Break, row.Net));
        Assert.Equal([("10:00:00", "10:15:00"), ("15:00:00", "Devam ediyor...")], row.BreakTimes);
    }

    [Fact]
    public void Csv_LandsInTheSettingsReportFolder_WithTotalsAndAnAuditRow()
    {
        var settings = new SettingsService(_db);
        var m = settings.GetModel();
        // Saving to _db writes the same default-path file that FilePaths.ExportsFolder reads its
        // folder from.
        m.ExportFolder = Path.Combine(Home, "chosen");
        settings.SaveModel(m);

        var file = ReportService.ExportCsv(Day, Day.AddDays(1), _db);

        Assert.Equal(m.ExportFolder, Path.GetDirectoryName(file));
        // 475 minutes shows as 07:55 and the second day's 600 as 10:00. The totals are 1075
        // minutes (17:55) and a net of 1060 (17:40). The open break's end is cut to five
        // characters.
        Assert.Equal(new[]
        {
            "Tarih;Giriş;Çıkış;Molalar;Toplam;Mola Süresi;Net Çalışma",
            "2026-03-02;08:05;17:00;10:00-10:15 | 15:00-Devam;07:55;00:15;07:40",
            "2026-03-03;08:00;18:00;-;10:00;00:00;10:00",
            "TOPLAM;;;;17:55;00:15;17:40",
        }, File.ReadAllLines(file));
        Assert.Equal("ExportReport|from=2026-03-02,to=2026-03-03|1.0.0", Query(_db, "SELECT Event || '|' || Detail || '|' || AppVersion FROM AuditLog"));
    }

    [Fact]
    public void Pdf_IsWritten_WithAnAuditRow()
    {
        var file = ReportService.ExportPdf(Day, Day, _db);
        Assert.StartsWith("%PDF", File.ReadAllText(file));
        // Title, period, eight column heads, the day's eight cells and four totals: one text each.
        var page = PdfSharpCore.Pdf.IO.PdfReader.Open(file).Pages[0];
        Assert.Equal(22, PdfSharpCore.Pdf.Content.ContentReader.ReadContent(page).OfType<PdfSharpCore.Pdf.Content.Objects.COperator>().Count(o => o.Name == "Tj"));
        Assert.Equal("ExportPdf", Query(_db, "SELECT Event FROM AuditLog"));
    }

    [Fact]
    public void PreviewTable_HasATHHeader_AndStartAndEndInCellsOneAndTwo()
    {
        var html = ReportHtml.Build(ReportService.GetGroupedRows(Day, Day.AddDays(1), _db), "Rapor <Mart>");
        // The title is HTML-encoded in both the title tag and the heading.
        Assert.Contains("Rapor &lt;Mart&gt;", html);
        var rows = Regex.Matches(html, "<tr>(.*?)</tr>").Select(r => Regex.Matches(r.Value, "<(t[hd])>(.*?)</t[hd]>").Select(c => WebUtility.HtmlDecode(c.Groups[2].Value)).ToArray()).ToList();
        Assert.Equal(["Tarih", "Giriş", "Çıkış"], rows[0][..3]);
        // The header row must be the first row and must use th cells.
        Assert.StartsWith("<tr><th>", html[html.IndexOf("<tr>")..]);
        Assert.Equal(["2026-03-02", "08:05", "17:00"], rows[1][..3]);
        Assert.Equal(["2026-03-03", "08:00", "18:00"], rows[2][..3]);
    }

    [Fact]
    public void Stats_CountLateStartsAndEarlyEnds_AndFindThePeriodStarts()
    {
        var m = new SettingsModel { WorkStart = "08:00", WorkEnd = "17:30", WeeklyResetDay = 2, MonthlyResetDay = 5 };
        var rows = ReportService.GetGroupedRows(Day, Day.AddDays(1), _db);

        var stats = ReportStats.Compute(rows, m, _db, new DateTime(2026, 3, 4));
        // Against 08:00 and 17:30, only the 08:05 start is late and only the 17:00 end is early; a
        // start of exactly 08:00 is not late.
        Assert.Equal((1, 1), (stats.LateStarts, stats.EarlyEnds));
        // This is 460 plus 600 minutes.
        Assert.Equal(TimeSpan.FromMinutes(1060), stats.Net);
        // Week from Tuesday 3 March, month from 5 February: only the 3rd, then both days.
        Assert.Equal((TimeSpan.FromHours(10), TimeSpan.FromMinutes(1060)), (stats.WeekNet, stats.MonthNet));
        // For a Monday with Tuesday as the reset day, day is 1 and (1 - 2 + 7) % 7 is 6, so the
        // week began six days earlier.
        Assert.Equal(new DateTime(2026, 2, 24), ReportStats.WeekStart(new DateTime(2026, 3, 2), 2));
        // When the reset day is today, the month starts today.
        Assert.Equal(new DateTime(2026, 3, 2), ReportStats.MonthStart(new DateTime(2026, 3, 2), 2));

        // One unparsable work hour turns both counts off.
        m.WorkStart = null;
        var unset = ReportStats.Compute(rows, m, _db, Day);
        Assert.Equal((0, 0), (unset.LateStarts, unset.EarlyEnds));
    }

    [Fact]
    public void TimeFormat_CountsHoursPast24_AndSignsNegativeSpans()
    {
        Assert.Equal("35:00", TimeFormatter.Format(TimeSpan.FromHours(35)));
        // -90 minutes has a Duration of 1:30 and gets a leading minus.
        Assert.Equal("-01:30", TimeFormatter.Format(TimeSpan.FromMinutes(-90)));
    }
}
