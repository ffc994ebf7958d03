namespace Mesai.Services;

public static class TimeFormatter
{
    /// <summary>
    /// Hours and minutes as HH:mm, hours counted past 24 (35:00); a negative span gets a leading minus.
    /// </summary>
    public static string Format(TimeSpan span)
    {
        var sign = span < TimeSpan.Zero ? "-" : "";
        span = span.Duration();
        return $"{sign}{(int)span.TotalHours:00}:{span.Minutes:00}";
    }
}
