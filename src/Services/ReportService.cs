/*
 * Builds work-time reports from the SQLite WorkSessions and BreakSessions tables for an inclusive
 * day range, and writes them as CSV or PDF files in the exports folder. GetRows reads one row per
 * work session and attaches its break intervals. GetGroupedRows merges those rows into one row per
 * day. Both exports use the grouped rows, add a grand-total line, save the file and then insert an
 * AuditLog entry. All database access goes through the connection held by the passed DbService.
 */
using System.IO;
using System.Text;
using Microsoft.Data.Sqlite;
using PdfSharpCore;
using PdfSharpCore.Drawing;
using PdfSharpCore.Pdf;

namespace Mesai.Services;

public static class ReportService
{
    /// <summary>
    /// Merges the sessions of one day into a single row: earliest start, latest end, summed Total
    /// and Break, and all break intervals. For example, sessions 08:00–12:00 and 13:00–17:00 give
    /// 08:00–17:00 with Total 8h. The hour between them is counted as neither work nor break.
    /// </summary>
    public static List<ReportRow> GetGroupedRows(DateTime from, DateTime to, DbService db)
    {
        var all = GetRows(from, to, db);
        var grouped = new Dictionary<string, ReportRow>();
        foreach (var row in all)
        {
            if (!grouped.ContainsKey(row.Day))
            {
                // BreakTimes is copied into a new list, so the AddRange calls for later sessions
                // of the day do not change the first session's ReportRow.
                grouped[row.Day] = new ReportRow
                {
                    Day = row.Day,
                    RealStart = row.RealStart,
                    RealEnd = row.RealEnd,
                    Total = row.Total,
                    Break = row.Break,
                    Notes = row.Notes,
                    BreakTimes = new List<(string Start, string End)>(row.BreakTimes)
                };
            }
            else
            {
                // The comparisons below use nullable DateTime. If either side is null, the result
                // is false, so a missing time never replaces an existing one.
                var existing = grouped[row.Day];
                // En erken giriş
                if (row.RealStart < existing.RealStart)
                    existing.RealStart = row.RealStart;
                // En geç çıkış
                if (row.RealEnd > existing.RealEnd)
                    existing.RealEnd = row.RealEnd;
                // Toplamları topla
                existing.Total += row.Total;
                existing.Break += row.Break;
                // Mola aralıklarını birleştir
                existing.BreakTimes.AddRange(row.BreakTimes);
            }
        }
        // Sorting the day strings gives chronological order, as long as DayKey holds yyyy-MM-dd
        // values. The query in GetRows compares DayKey against values in that format.
        return grouped.Values.OrderBy(x => x.Day).ToList();
    }

    /// <summary>
    /// Returns one ReportRow per WorkSessions row whose DayKey lies between from and to, both ends
    /// inclusive. The time of day of from and to is dropped because only their yyyy-MM-dd text is
    /// compared.
    /// </summary>
    public static List<ReportRow> GetRows(DateTime from, DateTime to, DbService db)
    {
        var list = new List<ReportRow>();
        using var cmd = db.Connection.CreateCommand();
        // BETWEEN compares the DayKey text, so the range is correct only while DayKey uses the
        // same zero-padded yyyy-MM-dd format as the parameters.
        cmd.CommandText = "SELECT DayKey, StartLocal, EndLocal, Notes, Id FROM WorkSessions WHERE DayKey BETWEEN $f AND $t ORDER BY DayKey";
        cmd.Parameters.AddWithValue("$f", from.ToString("yyyy-MM-dd"));
        cmd.Parameters.AddWithValue("$t", to.ToString("yyyy-MM-dd"));
        using var rdr = cmd.ExecuteReader();
        while (rdr.Read())
        {
            var day = rdr.GetString(0);
            var startStr = rdr.IsDBNull(1) ? null : rdr.GetString(1);
            var endStr = rdr.IsDBNull(2) ? null : rdr.GetString(2);
            // A NULL note becomes an empty string, so callers never receive null for Notes.
            var notes = rdr.IsDBNull(3) ? string.Empty : rdr.GetString(3);
            int workId = rdr.GetInt32(4);

            TimeSpan breakTotal = TimeSpan.Zero;
            var breakTimes = new List<(string Start, string End)>();

            // Runs a second query for each session while the outer reader is still open on the
            // same connection, so the number of queries grows with the number of sessions in the
            // range.
            using var bCmd = db.Connection.CreateCommand();
            bCmd.CommandText = "SELECT BreakStartLocal, BreakEndLocal FROM BreakSessions WHERE WorkSessionId=$w ORDER BY BreakStartLocal";
            bCmd.Parameters.AddWithValue("$w", workId);
            using var bRdr = bCmd.ExecuteReader();
            while (bRdr.Read())
            {
                if (!bRdr.IsDBNull(0))
                {
                    var bStart = DateTime.Parse(bRdr.GetString(0), null, System.Globalization.DateTimeStyles.RoundtripKind);
                    string bStartStr = bStart.ToString("HH:mm:ss");
                    
                    // Only closed breaks add to breakTotal. An open break is listed with the
                    // "Devam ediyor..." marker but adds no time.
                    if (!bRdr.IsDBNull(1))
                    {
                        var bEnd = DateTime.Parse(bRdr.GetString(1), null, System.Globalization.DateTimeStyles.RoundtripKind);
                        string bEndStr = bEnd.ToString("HH:mm:ss");
                        // A break from 12:00:00 to 12:45:00 adds 45 minutes here.
                        breakTotal += bEnd - bStart;
                        breakTimes.Add((bStartStr, bEndStr));
                    }
                    else
                    {
                        breakTimes.Add((bStartStr, "Devam ediyor..."));
                    }
                }
            }

            DateTime? realStart = startStr is null ? null : DateTime.Parse(startStr, null, System.Globalization.DateTimeStyles.RoundtripKind);
            DateTime? realEnd = endStr is null ? null : DateTime.Parse(endStr, null, System.Globalization.DateTimeStyles.RoundtripKind);

            // Total stays zero unless both the start and the end are present. A session without an
            // end therefore reports no worked time.
            TimeSpan netTotal = TimeSpan.Zero;
            if (realStart.HasValue && realEnd.HasValue)
            {
                // This span includes breaks. For example, a session from 08:00 to 17:00 with a
                // 45-minute break gives Total 9h and Break 45m.
                netTotal = realEnd.Value - realStart.Value;
            }

            list.Add(new ReportRow
            {
                Day = day,
                RealStart = realStart,
                RealEnd = realEnd,
                Total = netTotal, // Toplam artık giriş-çıkış arası net süre (mola dahil)
                Break = breakTotal, // Break provides total break time
                BreakTimes = breakTimes,
                Notes = notes
            });
        }
        return list;
    }

    public static string ExportCsv(DateTime from, DateTime to, DbService db)
    {
        // The CSV has one line per day because it is built from grouped rows, not from individual
        // sessions.
        var rows = GetGroupedRows(from, to, db);
        var file = Path.Combine(FilePaths.ExportsFolder(), $"MesaiRapor_{from:yyyyMMdd}-{to:yyyyMMdd}.csv");
        // A file for the same date range is overwritten, since append is false. The true argument
        // makes UTF8Encoding write a byte-order mark.
        using var sw = new StreamWriter(file, false, new UTF8Encoding(true));
        sw.WriteLine("Tarih;Giriş;Çıkış;Molalar;Toplam;Mola Süresi;Net Çalışma");
        TimeSpan gt = TimeSpan.Zero, bt = TimeSpan.Zero;
        foreach (var r in rows)
        {
            // Substring(0,5) cuts "HH:mm:ss" down to "HH:mm". An open break's marker is cut to its
            // first five characters.
            var breaksStr = string.Join(" | ", r.BreakTimes.Select(b => $"{b.Start.Substring(0,5)}-{b.End.Substring(0,5)}"));
            // Fields are separated by semicolons, so a Day or break text that contains a semicolon
            // would shift the columns.
            sw.WriteLine($"{r.Day};{r.StartTime.Substring(0,5)};{r.EndTime.Substring(0,5)};{(string.IsNullOrEmpty(breaksStr) ? "-" : breaksStr)};{TimeFormatter.Format(r.Total)};{TimeFormatter.Format(r.Break)};{TimeFormatter.Format(r.Net)}"); gt += r.Total; bt += r.Break;
        }
        // The grand net time is the summed Total minus the summed Break, not a sum of the per-row
        // Net values.
        var net = gt - bt;
        sw.WriteLine($"TOPLAM;;;;{TimeFormatter.Format(gt)};{TimeFormatter.Format(bt)};{TimeFormatter.Format(net)}");
        using var ac = db.Connection.CreateCommand();
        ac.CommandText = "INSERT INTO AuditLog(Utc, Level, Event, Detail, AppVersion) VALUES($u,$l,$e,$d,$v)";
        // The audit entry is written only after every CSV line has been written. If writing the
        // file throws, no log entry is made.
        ac.Parameters.AddWithValue("$u", DateTime.UtcNow.ToString("o")); ac.Parameters.AddWithValue("$l", "Info"); ac.Parameters.AddWithValue("$e", "ExportReport"); ac.Parameters.AddWithValue("$d", $"from={from:yyyy-MM-dd},to={to:yyyy-MM-dd}"); ac.Parameters.AddWithValue("$v", App.AppVersion); ac.ExecuteNonQuery();
        return file;
    }

    /// <summary>
    /// Lays out a landscape A4 table. Only the first break of each day gets its own start and end
    /// columns, while the Mola column shows the day's full break duration.
    /// </summary>
    public static string ExportPdf(DateTime from, DateTime to, DbService db)
    {
        var rows = GetGroupedRows(from, to, db);
        var file = Path.Combine(FilePaths.ExportsFolder(), $"MesaiRapor_{from:yyyyMMdd}-{to:yyyyMMdd}.pdf");
        using var d = new PdfDocument();
        var p = d.AddPage();
        p.Orientation = PageOrientation.Landscape;
        p.Size = PageSize.A4;
        var g = XGraphics.FromPdfPage(p);
        
        var fontTitle = new XFont("Segoe UI", 16, XFontStyle.Bold);
        var fontHeader = new XFont("Segoe UI", 10, XFontStyle.Bold);
        var fontCell = new XFont("Segoe UI", 9);
        var fontBold = new XFont("Segoe UI", 10, XFontStyle.Bold);
        
        double y = 20;
        double rh = 16;
        double mx = 10;
        
        // Başlık
        g.DrawString("📊 Mesai Takip Raporu", fontTitle, XBrushes.Black, 
            new XRect(mx, y, p.Width - mx * 2, 25), XStringFormats.TopCenter);
        y += 30;
        
        // Periyot
        g.DrawString($"Dönem: {from:dd.MM.yyyy} - {to:dd.MM.yyyy} ({rows.Count} mesai)", fontCell, 
            XBrushes.Black, mx, y);
        y += 20;
        
        // Tablo başlığı
        double headerY = y;
        g.DrawRectangle(XPens.Black, XBrushes.LightGray, mx, headerY, p.Width - mx * 2, rh);
        
        var cols = 8;
        // Eight equal columns fill the page width minus 10-point margins on each side and 10 more
        // points of inner padding.
        double cw = (p.Width - mx * 2 - 10) / cols;
        double x = mx + 5;
        
        g.DrawString("Tarih", fontHeader, XBrushes.Black, x, headerY + 1); x += cw;
        g.DrawString("Giriş", fontHeader, XBrushes.Black, x, headerY + 1); x += cw;
        g.DrawString("Bitiş", fontHeader, XBrushes.Black, x, headerY + 1); x += cw;
        g.DrawString("Mola Başlangıç", fontHeader, XBrushes.Black, x, headerY + 1); x += cw;
        g.DrawString("Mola Bitiş", fontHeader, XBrushes.Black, x, headerY + 1); x += cw;
        g.DrawString("Toplam", fontHeader, XBrushes.Black, x, headerY + 1); x += cw;
        g.DrawString("Mola", fontHeader, XBrushes.Black, x, headerY + 1); x += cw;
        g.DrawString("Net", fontHeader, XBrushes.Black, x, headerY + 1);
        
        y += rh;
        
        // Veriler
        TimeSpan gt = TimeSpan.Zero, bt = TimeSpan.Zero;
        foreach (var r in rows)
        {
            x = mx + 5;
            g.DrawString(r.Day, fontCell, XBrushes.Black, x, y); x += cw;
            g.DrawString(r.StartTime.Substring(0, 5), fontCell, XBrushes.Black, x, y); x += cw;
            g.DrawString(r.EndTime.Substring(0, 5), fontCell, XBrushes.Black, x, y); x += cw;
            
            string bStart = r.BreakTimes.Count > 0 ? r.BreakTimes[0].Start.Substring(0, 5) : "-";
            string bEnd = r.BreakTimes.Count > 0 ? r.BreakTimes[0].End.Substring(0, 5) : "-";
            
            g.DrawString(bStart, fontCell, XBrushes.Black, x, y); x += cw;
            g.DrawString(bEnd, fontCell, XBrushes.Black, x, y); x += cw;
            g.DrawString(TimeFormatter.Format(r.Total), fontCell, XBrushes.Black, x, y); x += cw;
            g.DrawString(TimeFormatter.Format(r.Break), fontCell, XBrushes.Black, x, y); x += cw;
            g.DrawString(TimeFormatter.Format(r.Net), fontCell, XBrushes.Black, x, y);
            
            y += rh;
            gt += r.Total; bt += r.Break;
            
            // When a row passes 40 points above the bottom edge, drawing continues at the top of a
            // new page. The header row is not drawn again there.
            if (y > p.Height - 40)
            {
                p = d.AddPage();
                p.Orientation = PageOrientation.Landscape;
                p.Size = PageSize.A4;
                g = XGraphics.FromPdfPage(p);
                y = 20;
            }
        }
        
        // Toplam
        y += 5;
        g.DrawRectangle(XPens.Black, XBrushes.LightGray, mx, y, p.Width - mx * 2, rh);
        var net = gt - bt;
        x = mx + 5;
        // Skipping five column widths lines the totals up under the Toplam, Mola and Net columns.
        g.DrawString("TOPLAM", fontBold, XBrushes.Black, x, y + 1); x += cw * 5;
        g.DrawString(TimeFormatter.Format(gt), fontBold, XBrushes.Black, x, y + 1); x += cw;
        g.DrawString(TimeFormatter.Format(bt), fontBold, XBrushes.Black, x, y + 1); x += cw;
        g.DrawString(TimeFormatter.Format(net), fontBold, XBrushes.Black, x, y + 1);
        
        // The file is saved before the audit insert, so a failed save leaves no ExportPdf log
        // entry.
        d.Save(file);
        
        using var ac = db.Connection.CreateCommand();
        ac.CommandText = "INSERT INTO AuditLog(Utc, Level, Event, Detail, AppVersion) VALUES($u,$l,$e,$d,$v)";
        ac.Parameters.AddWithValue("$u", DateTime.UtcNow.ToString("o"));
        ac.Parameters.AddWithValue("$l", "Info");
        ac.Parameters.AddWithValue("$e", "ExportPdf");
        ac.Parameters.AddWithValue("$d", $"from={from:yyyy-MM-dd},to={to:yyyy-MM-dd}");
        ac.Parameters.AddWithValue("$v", App.AppVersion);
        ac.ExecuteNonQuery();
        return file;
    }
}
