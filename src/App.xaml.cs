using System.Windows;
using Mesai.Services;

namespace Mesai
{
    /// <summary>
    /// Opens the settings and data databases, starts the tray and shows the main window. The
    /// program lives on in the tray until its Çıkış shuts it down.
    /// </summary>
    public partial class App : Application
    {
        public const string AppVersion = "1.0.0";

        private DbService? _settingsDb;
        private DbService? _db;
        private TrayService? _tray;

        protected override void OnStartup(StartupEventArgs e)
        {
            base.OnStartup(e);
            _settingsDb = new DbService(FilePaths.DefaultDbPath());
            var settings = new SettingsService(_settingsDb);
            var model = settings.GetModel();
            if (model.AutoBackup) BackupService.CreateBackup(model.DbPath!, model.BackupKeepDays);
            // A changed "Veri dosyası" applies at the next start.
            _db = new DbService(model.DbPath!);
            _tray = new TrayService(new SessionService(_db, settings), Shutdown);
            MainWindow = new MainWindow(_db, settings);
            MainWindow.Show();
        }

        protected override void OnExit(ExitEventArgs e)
        {
            _tray?.Dispose();
            _db?.Dispose();
            _settingsDb?.Dispose();
            base.OnExit(e);
        }
    }
}
