using System.IO;

namespace Mesai.Services;

/// <summary>
/// Appends time-stamped lines to mesai.log in the program's folder; a failure to write is dropped.
/// </summary>
public static class Logger
{
    private static readonly object Gate = new();

    public static void Log(string message)
    {
        try
        {
            lock (Gate)
            {
                File.AppendAllText(Path.Combine(FilePaths.Folder(), "mesai.log"), $"{DateTime.Now:yyyy-MM-dd HH:mm:ss} {message}{Environment.NewLine}");
            }
        }
        catch { /* logging never throws */ }
    }

    public static void LogException(Exception ex, string context) => Log($"{context}: {ex}");
}
