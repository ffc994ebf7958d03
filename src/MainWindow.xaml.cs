/*
 * Hosts the main window's two buttons. Reports open a modeless ReportWindow on the app's data
 * database and settings. Settings open a modal SettingsWindow behind an optional password prompt.
 */
using System.Windows;
using Mesai.Services;
using Mesai.Utilities;

namespace Mesai
{
    public partial class MainWindow : Window
    {
        private readonly DbService _db;
        private readonly SettingsService _settings;

        public MainWindow(DbService db, SettingsService settings)
        {
            InitializeComponent();
            _db = db;
            _settings = settings;
            // Closing only hides the window; the tray's "Aç" shows it again.
            Closing += (s, e) => { e.Cancel = true; Hide(); };
        }

        private void BtnReports_Click(object sender, RoutedEventArgs e)
        {
            new ReportWindow(_db, _settings).Show();
        }

        private void BtnSettings_Click(object sender, RoutedEventArgs e)
        {
            var password = _settings.GetModel().SettingsPassword;
            // With no password set the dialog opens at once; otherwise the typed text must equal
            // the password exactly.
            if (!string.IsNullOrEmpty(password) && InputBox.Show("Ayarlar şifresi:", "Ayarlar") != password)
            {
                MessageBox.Show("Şifre yanlış.", "Hata");
                return;
            }
            new SettingsWindow(_settings) { Owner = this }.ShowDialog();
        }
    }
}
