using System.Net;
using System.Text;

namespace Mesai.Services;

public static class ReportHtml
{
    /// <summary>
    /// One table: a header row of TH cells, then a row a day with the date, the start and the end
    /// as HH:mm in cells 0 to 2, which ReportPreviewWindow reads when printing.
    /// </summary>
    public static string Build(List<ReportRow> rows, string title)
    {
        var html = new StringBuilder();
        html.Append("<!DOCTYPE html><html><head><meta charset=\"utf-8\"><title>").Append(WebUtility.HtmlEncode(title))
            .Append("</title></head><body><h3>").Append(WebUtility.HtmlEncode(title)).AppendLine("</h3>");
        html.AppendLine("<table border=\"1\" cellspacing=\"0\" cellpadding=\"4\">");
        AppendRow(html, "th", "Tarih", "Giriş", "Çıkış", "Molalar", "Toplam", "Mola", "Net");
        foreach (var r in rows)
        {
            var breaks = string.Join(" | ", r.BreakTimes.Select(b => $"{b.Start.Substring(0, 5)}-{b.End.Substring(0, 5)}"));
            AppendRow(html, "td", r.Day, r.StartTime.Substring(0, 5), r.EndTime.Substring(0, 5), breaks == "" ? "-" : breaks,
                TimeFormatter.Format(r.Total), TimeFormatter.Format(r.Break), TimeFormatter.Format(r.Net));
        }
        return html.AppendLine("</table></body></html>").ToString();
    }

    private static void AppendRow(StringBuilder html, string tag, params string[] cells)
    {
        html.Append("<tr>");
        foreach (var cell in cells) html.Append($"<{tag}>{WebUtility.HtmlEncode(cell)}</{tag}>");
        html.AppendLine("</tr>");
    }
}
