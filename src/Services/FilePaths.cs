using System.IO;

namespace Mesai.Services;

/// <summary>
/// The program's files under the user's local application data folder; each folder is created
/// when asked for.
/// </summary>
public static class FilePaths
{
    internal static string Folder(string name = "")
    {
        var dir = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData, Environment.SpecialFolderOption.Create), "Mesai", name);
        Directory.CreateDirectory(dir);
        return dir;
    }

    /// <summary>The settings database, and the data database until "Veri dosyası" names another.</summary>
    public static string DefaultDbPath() => Path.Combine(Folder(), "mesai.db");

    public static string BackupFolder() => Folder("Yedekler");

    public static string DefaultExportsFolder() => Folder("Raporlar");

    /// <summary>The report folder that the settings hold ("Rapor klasörü").</summary>
    public static string ExportsFolder()
    {
        using var db = new DbService(DefaultDbPath());
        var folder = new SettingsService(db).GetModel().ExportFolder;
        Directory.CreateDirectory(folder!);
        return folder!;
    }
}
