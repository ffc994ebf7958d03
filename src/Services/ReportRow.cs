namespace Mesai.Services;

/// <summary>
/// One work session, or one day once ReportService.GetGroupedRows has merged its sessions.
/// </summary>
public class ReportRow
{
    public string Day { get; set; } = "";
    public DateTime? RealStart { get; set; }
    public DateTime? RealEnd { get; set; }
    public TimeSpan Total { get; set; }
    public TimeSpan Break { get; set; }
    public TimeSpan Net => Total - Break;
    public string Notes { get; set; } = "";
    public List<(string Start, string End)> BreakTimes { get; set; } = new();

    // The exports cut these to five characters, so a missing time gives a text of at least five.
    public string StartTime => RealStart?.ToString("HH:mm:ss") ?? "--:--:--";
    public string EndTime => RealEnd?.ToString("HH:mm:ss") ?? "Devam ediyor...";
}
