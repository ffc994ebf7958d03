/*
 * Shows a generated HTML report file in a WebBrowser control, loading it when the window opens and
 * deleting the file when the window closes. Printing temporarily rewrites the first table in the
 * page. ModifyDomForPrint compares each data row's start and end times with the configured work
 * hours and wraps matching cells as bold "X-" text. It records each cell's original markup in
 * _domBackup under a "row_cell" key. Printing is then requested through the browser's ActiveX
 * object, and RestoreDomFromBackup is queued on the dispatcher to put the saved markup back.
 */
using System;
using System.IO;
using System.Windows;
using System.Windows.Controls;
using System.Globalization;
using System.Windows.Threading;
using System.Net;
using System.Reflection;
using Mesai.Services;

namespace Mesai
{
    public partial class ReportPreviewWindow : Window
    {
        /// <summary>
        /// The window owns this file: Cleanup deletes it on Closing, so the path should point at a
        /// temporary copy.
        /// </summary>
        private readonly string _htmlPath;
        // Backup for original cell innerHTML values so we can restore after printing
        private readonly Dictionary<string, string> _domBackup = new Dictionary<string, string>();

        /// <summary>
        /// The title argument is accepted but not used here.
        /// </summary>
        public ReportPreviewWindow(string htmlPath, string title)
        {
            InitializeComponent();
            _htmlPath = htmlPath;

            Loaded += ReportPreviewWindow_Loaded;
            // Closing fires before the window is gone, so the preview file is deleted even when
            // the user just closes the window without printing.
            Closing += (s, e) => Cleanup();
        }
        private void ReportPreviewWindow_Loaded(object sender, RoutedEventArgs e)
        {
            try
            {
                // A missing file leaves the browser blank with no message; only navigation
                // exceptions are reported to the user.
                if (File.Exists(_htmlPath))
                {
                    WbPreview.Navigate(new Uri(_htmlPath));
                    Logger.Log("Report preview loaded: " + _htmlPath);
                }
            }
            catch (Exception ex)
            {
                Logger.LogException(ex, nameof(ReportPreviewWindow_Loaded));
                MessageBox.Show("Hata: " + ex.Message, "Preview Hatası");
            }
        }

        /// <summary>
        /// The steps run in a fixed order: mark the DOM, print, then queue the restore. The restore
        /// must run after the print call so that the marked cells are what gets printed.
        /// </summary>
        private void BtnPrint_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                // Eğer preview içinden bile yazdır basılırsa doğrudan IE komut ile yazdır
                if (string.IsNullOrWhiteSpace(_htmlPath) || !File.Exists(_htmlPath))
                {
                    MessageBox.Show("Yazdırılacak önizleme içeriği bulunamadı.", "Yazdır", MessageBoxButton.OK, MessageBoxImage.Warning);
                    return;
                }

                // Mark start/end times outside the configured working hours before printing
                ModifyDomForPrint();

                // IE print invocation via the browser's ActiveX instance
                object? ax = WbPreview.GetType().InvokeMember("ActiveXInstance", BindingFlags.Instance | BindingFlags.NonPublic | BindingFlags.GetProperty, null, WbPreview, new object[0]);
                // ActiveXInstance is a non-public property read by reflection; it is null until
                // the browser has created its underlying control, for example before the page has
                // loaded.
                if (ax == null) { MessageBox.Show("Yazdırma başlatılamadı (ActiveX instance alınamadı).", "Yazdır", MessageBoxButton.OK, MessageBoxImage.Error); return; }
                // In the standard OLECMDID values, command 6 is print and option 2 asks not to
                // prompt the user. The call returns once the request is made, so the page content
                // can still be changed afterwards.
                ax.GetType().InvokeMember("ExecWB", BindingFlags.InvokeMethod, null, ax, new object[] { 6, 2 });
                Logger.Log("Report preview print requested.");
                // Schedule restore after giving the print system time to capture DOM (dispatcher priority)
                Dispatcher.BeginInvoke(new Action(() =>
                {
                    // Background priority lets the dispatcher finish higher-priority work before
                    // the original cell markup returns; exceptions are only logged so a failed
                    // restore cannot surface as a print error.
                    try
                    {
                        RestoreDomFromBackup();
                    }
                    catch (Exception exRestore)
                    {
                        Logger.LogException(exRestore, "RestoreDomFromBackup");
                    }
                }), DispatcherPriority.Background);
            }
            catch (Exception ex)
            {
                Logger.LogException(ex, nameof(BtnPrint_Click));
                MessageBox.Show("Hata: " + ex.Message, "Yazdırma Hatası", MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }

        /// <summary>
        /// Formats are tried from strictest to loosest, and the first that succeeds wins. The exact
        /// patterns need two-digit hours, so "8:05" falls through to TimeSpan.TryParse, which reads
        /// it as 8 hours 5 minutes.
        /// </summary>
        private static bool TryParseTime(string text, out TimeSpan ts)
        {
            // Tries "hh:mm", "hh:mm:ss", general TimeSpan parsing, then the time part of a DateTime
            ts = default(TimeSpan);
            if (string.IsNullOrWhiteSpace(text)) return false;
            var t = text.Trim();
            if (TimeSpan.TryParseExact(t, "hh\\:mm", CultureInfo.InvariantCulture, out ts)) return true;
            if (TimeSpan.TryParseExact(t, "hh\\:mm\\:ss", CultureInfo.InvariantCulture, out ts)) return true;
            if (TimeSpan.TryParse(t, out ts)) return true;
            // Last resort: try DateTime.Parse and extract time part
            if (DateTime.TryParse(t, out var dt)) { ts = dt.TimeOfDay; return true; }
            return false;
        }

        private void ModifyDomForPrint()
        {
            try
            {
                // Settings are read fresh from the database on every print, so changed work hours
                // apply without reopening the window.
                using var db = new DbService(FilePaths.DefaultDbPath());
                var ss = new SettingsService(db).GetModel();
                // If either setting fails to parse, nothing is marked and the print goes ahead
                // with the page unchanged.
                if (!TimeSpan.TryParse(ss.WorkStart, out var workStart) || !TimeSpan.TryParse(ss.WorkEnd, out var workEnd))
                    return;

                dynamic? doc = WbPreview.Document;
                if (doc == null) return;

                dynamic? tables = doc.getElementsByTagName("table");
                if (tables == null) return;
                // Use dynamic length/item access instead of invoking JS via InvokeScript
                if (tables.length == 0) return;

                // Only the first table in the document is examined; column 1 is taken as the start
                // time and column 2 as the end time.
                dynamic? table = tables.item(0);
                dynamic? rows = table.rows;
                if (rows == null) return;

                for (int r = 0; r < (int)rows.length; r++)
                {
                    dynamic? row = rows.item(r);
                    if (row == null) continue;
                    dynamic? cells = row.cells;
                    if (cells == null) continue;
                    dynamic? startCell = null, endCell = null;
                    // A row with fewer than three cells throws or yields null here and is skipped
                    // by the check below.
                    try { startCell = cells.item(1); } catch { }
                    try { endCell = cells.item(2); } catch { }

                    if (startCell == null || endCell == null) continue;

                    string leftTag = string.Empty;
                    try { leftTag = cells.item(0)?.tagName?.ToString() ?? ""; } catch { }
                    // Rows whose first cell is a TH are treated as header rows and left alone.
                    if (!string.IsNullOrEmpty(leftTag) && leftTag.Equals("TH", StringComparison.OrdinalIgnoreCase)) continue;

                    string startText = startCell?.innerText?.ToString().Trim() ?? "";
                    string endText = endCell?.innerText?.ToString().Trim() ?? "";

                    bool startOk = TryParseTime(startText, out TimeSpan tStart);
                    bool endOk = TryParseTime(endText, out TimeSpan tEnd);
                    // A row is still processed when only one of its two times parses; only the
                    // side that parsed can be marked.
                    if (!startOk && !endOk) continue;

                    // Example with WorkStart 08:30 and WorkEnd 17:30: a row with 08:45 and 17:00
                    // marks both cells, while a row with 08:00 and 18:00 marks neither.
                    bool needStart = (startOk && tStart > workStart);
                    bool needEnd = (endOk && tEnd < workEnd);

                    // update start cell
                    if (needStart)
                    {
                        try
                        {
                            var m = startCell.getAttribute("data-km-xprefix");
                            // The attribute prevents double marking when Print is pressed again
                            // before the restore has run. Without it, the backup would be
                            // overwritten with "X-" markup that has already been changed.
                            if (m == null || m.ToString() != "1")
                            {
                                // The key format "row_column" is parsed back by
                                // RestoreDomFromBackup, so the two must stay in the same format.
                                string key = $"{r}_1";
                                string original = startCell.innerHTML ?? string.Empty;
                                _domBackup[key] = original;

                                // The cell's visible text is re-encoded, so any markup it had,
                                // such as links or spans, is replaced until the restore.
                                string encoded = WebUtility.HtmlEncode(startText);
                                startCell.innerHTML = "<b>X-" + encoded + "</b>";
                                startCell.setAttribute("data-km-xprefix", "1");
                            }
                        }
                        catch (Exception ex) { Logger.LogException(ex, "ModifyDomForPrint_StartChange"); }
                    }

                    if (needEnd)
                    {
                        try
                        {
                            var m2 = endCell.getAttribute("data-km-xprefix");
                            if (m2 == null || m2.ToString() != "1")
                            {
                                // The cell index 2 in the key must match the cell read as endCell.
                                string key = $"{r}_2";
                                string original = endCell.innerHTML ?? string.Empty;
                                _domBackup[key] = original;

                                string encoded = WebUtility.HtmlEncode(endText);
                                endCell.innerHTML = "<b>X-" + encoded + "</b>";
                                endCell.setAttribute("data-km-xprefix", "1");
                            }
                        }
                        catch (Exception ex) { Logger.LogException(ex, "ModifyDomForPrint_EndChange"); }
                    }
                }
            }
            catch (Exception ex)
            {
                Logger.LogException(ex, "ModifyDomForPrint");
            }
        }

        /// <summary>
        /// Each entry is looked up by row and column in the first table and gets its saved
        /// innerHTML back; the marker attribute is also removed so the next print can mark the cell
        /// again.
        /// </summary>
        private void RestoreDomFromBackup()
        {
            try
            {
                if (_domBackup.Count == 0) return;

                dynamic? doc = WbPreview.Document;
                if (doc == null) return;

                dynamic? tables = doc.getElementsByTagName("table");
                if (tables == null) return;
                if (tables.length == 0) return;

                dynamic? table = tables.item(0);
                dynamic? rows = table.rows;
                if (rows == null) return;

                // snapshot and iterate
                var items = new Dictionary<string, string>(_domBackup);
                // The loop walks a copy because entries are removed from _domBackup inside it.
                // Entries that fail, or whose row is now out of range, stay in the backup for a
                // later restore.
                foreach (var kv in items)
                {
                    try
                    {
                        var parts = kv.Key.Split('_');
                        if (parts.Length != 2) continue;
                        if (!int.TryParse(parts[0], out int r)) continue;
                        if (!int.TryParse(parts[1], out int c)) continue;
                        // Keys that do not parse as two non-negative integers are skipped but
                        // never removed.
                        if (r < 0 || c < 0) continue;

                        // bounds check
                        if (r >= (int)rows.length) continue;
                        dynamic? row = rows.item(r);
                        dynamic? cell = row.cells.item(c);
                        // restore
                        cell.innerHTML = kv.Value;
                        try { cell.removeAttribute("data-km-xprefix"); } catch { }
                        // The entry is removed only after the markup is written, so a cell that
                        // throws keeps its backup.
                        _domBackup.Remove(kv.Key);
                    }
                    catch (Exception ex)
                    {
                        Logger.LogException(ex, "RestoreDomFromBackup_Row");
                    }
                }
            }
            catch (Exception ex)
            {
                Logger.LogException(ex, "RestoreDomFromBackup");
            }
        }

        /// <summary>
        /// Deletion errors are swallowed so a locked or already-removed file cannot block the
        /// window from closing.
        /// </summary>
        private void Cleanup()
        {
            try
            {
                if (File.Exists(_htmlPath))
                {
                    File.Delete(_htmlPath);
                    Logger.Log("Temporary HTML preview deleted: " + _htmlPath);
                }
            }
            catch
            {
                // ignore file cleanup issues
            }
        }
    }
}
