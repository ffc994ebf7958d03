/*
 * Shows the grouped day rows and the stats line for a range picked in two date pickers, and
 * exports or previews that range. Every action reads the pickers anew, so an export uses the
 * current range even before the list is refreshed. Errors in any action are logged and shown
 * rather than thrown.
 */
using System.IO;
using System.Text;
using System.Windows;
using Mesai.Services;

namespace Mesai
{
    public partial class ReportWindow : Window
    {
        private readonly DbService _db;
        private readonly SettingsService _settings;

        public ReportWindow(DbService db, SettingsService settings)
        {
            InitializeComponent();
            _db = db;
            _settings = settings;
            // The range opens as the first of this month through today, so on the 18th it covers
            // the 1st to the 18th.
            DpFrom.SelectedDate = new DateTime(DateTime.Today.Year, DateTime.Today.Month, 1);
            DpTo.SelectedDate = DateTime.Today;
            Loaded += (s, e) => UpdateStats();
        }

        /// <summary>
        /// A cleared picker counts as today.
        /// </summary>
        private DateTime From => DpFrom.SelectedDate ?? DateTime.Today;
        private DateTime To => DpTo.SelectedDate ?? DateTime.Today;

        /// <summary>
        /// Reloads the rows and the stats line; SettingsWindow calls it when the work hours change.
        /// </summary>
        public void UpdateStats()
        {
            try
            {
                var rows = ReportService.GetGroupedRows(From, To, _db);
                GridRows.ItemsSource = rows.Select(r => new
                {
                    Tarih = r.Day, Giriş = r.StartTime, Çıkış = r.EndTime,
                    Toplam = TimeFormatter.Format(r.Total), Mola = TimeFormatter.Format(r.Break), Net = TimeFormatter.Format(r.Net)
                }).ToList();
                // The week and month nets are read from the database separately, so they do not
                // depend on the picked range.
                TbStats.Text = ReportStats.Compute(rows, _settings.GetModel(), _db, DateTime.Today).ToString();
            }
            catch (Exception ex) { ShowError(ex, "ReportWindow.UpdateStats"); }
        }

        private void BtnList_Click(object sender, RoutedEventArgs e) => UpdateStats();

        private void BtnCsv_Click(object sender, RoutedEventArgs e) => Export(ReportService.ExportCsv);

        private void BtnPdf_Click(object sender, RoutedEventArgs e) => Export(ReportService.ExportPdf);

        /// <summary>
        /// Each export takes the range and the database and returns the path it wrote, which the
        /// message then shows.
        /// </summary>
        private void Export(Func<DateTime, DateTime, DbService, string> export)
        {
            try
            {
                MessageBox.Show("Rapor kaydedildi:\n" + export(From, To, _db), "Rapor");
            }
            catch (Exception ex) { ShowError(ex, "ReportWindow.Export"); }
        }

        /// <summary>
        /// The preview window deletes the temporary file on closing.
        /// </summary>
        private void BtnPreview_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                var title = $"Mesai Raporu {From:dd.MM.yyyy} - {To:dd.MM.yyyy}";
                // A fresh Guid in "N" form gives each preview its own temporary file name.
                var path = Path.Combine(Path.GetTempPath(), $"MesaiRapor_{Guid.NewGuid():N}.html");
                File.WriteAllText(path, ReportHtml.Build(ReportService.GetGroupedRows(From, To, _db), title), Encoding.UTF8);
                new ReportPreviewWindow(path, title) { Owner = this }.ShowDialog();
            }
            catch (Exception ex) { ShowError(ex, "ReportWindow.BtnPreview_Click"); }
        }

        /// <summary>
        /// The log gets the whole exception with its context; the user sees only its message.
        /// </summary>
        private static void ShowError(Exception ex, string context)
        {
            Logger.LogException(ex, context);
            MessageBox.Show("Hata: " + ex.Message, "Hata");
        }
    }
}
