/*
 * Edits the stored settings model in a WPF dialog. On load, the model from SettingsService is
 * copied into the controls; Save validates the paths and backup count, copies the controls back
 * into the model, saves it and closes the window. Work hours and the weekly and monthly reset days
 * have their own handlers that save at once: each reads a fresh model, changes only its own fields
 * and saves it. Most controls are looked up by name and skipped when absent. The Telegram test
 * handlers send a test to the chat ID typed in box one, two or three and report the outcome.
 */
using System;
using System.IO;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using WinForms = System.Windows.Forms;
using Mesai.Services;
using Mesai.Utilities;

namespace Mesai
{
    public partial class SettingsWindow : Window
    {
        /// <summary>
        /// Every handler reads the model from this service and writes it back through SaveModel, so
        /// the service is the only shared state between them.
        /// </summary>
        private readonly SettingsService _settings;
        public SettingsWindow(SettingsService settings)
        {
            InitializeComponent();
            _settings = settings;
            // Content and Tag both hold the boxed int day; LoadToUi and the save paths compare
            // through Tag.ToString, so each Tag must stay parseable as an int.
            foreach (var day in Enumerable.Range(1, 28)) CbMonthlyResetDay.Items.Add(new ComboBoxItem { Content = day, Tag = day });
            // Controls are filled from the model as it stands when the window loads, not at
            // construction.
            Loaded += (s, e) => LoadToUi();
        }

        private void BtnOpenLogs_Click(object sender, RoutedEventArgs e)
        {
            // Always throws NotSupportedException, saying log viewing moved to the main panel;
            // nothing in this handler catches it.
            throw new NotSupportedException("Günlük görüntüleme ana panele taşındı; ayarlarda bu özellik artık yok.");
        }

        /// <summary>
        /// Box one is tested by the shared handler BtnTestTelegram_Click, which reads
        /// TbTelegramChatId1.
        /// </summary>
        private void BtnTestTelegram1_Click(object sender, RoutedEventArgs e)
        {
            // Panel1 chat ID'yi test et
            BtnTestTelegram_Click(sender, e);
        }

        /// <summary>
        /// Tests the chat ID in box two. MessageBox.Show is modal, so the send starts only after
        /// the user dismisses the notice. Because the method is async void, the try block is what
        /// keeps a failing send from escaping the handler.
        /// </summary>
        private async void BtnTestTelegram2_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                var chatId = TbTelegramChatId2.Text.Trim();
                if (string.IsNullOrEmpty(chatId)) { MessageBox.Show("Chat ID'yi girin!", "Uyarı"); return; }
                
                MessageBox.Show("Test mesajı gönderiliyor...", "Test");
                // A true result gives the success message; false means the chat ID was rejected or
                // the connection failed.
                var result = await TelegramService.TestChatIdAsync(chatId);
                MessageBox.Show(result ? "✅ Telegram entegrasyonu çalışıyor!" : "❌ Chat ID yanlış veya bağlantı başarısız!", 
                    result ? "Başarılı" : "Hata");
            }
            catch (Exception ex)
            {
                MessageBox.Show($"Test hatası: {ex.Message}", "Hata");
            }
        }

        /// <summary>
        /// Same steps as the box-two handler, for the chat ID in box three.
        /// </summary>
        private async void BtnTestTelegram3_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                var chatId = TbTelegramChatId3.Text.Trim();
                if (string.IsNullOrEmpty(chatId)) { MessageBox.Show("Chat ID'yi girin!", "Uyarı"); return; }
                
                MessageBox.Show("Test mesajı gönderiliyor...", "Test");
                var result = await TelegramService.TestChatIdAsync(chatId);
                MessageBox.Show(result ? "✅ Telegram entegrasyonu çalışıyor!" : "❌ Chat ID yanlış veya bağlantı başarısız!", 
                    result ? "Başarılı" : "Hata");
            }
            catch (Exception ex)
            {
                MessageBox.Show($"Test hatası: {ex.Message}", "Hata");
            }
        }

        /// <summary>
        /// Overwrites the controls from the model. Null strings become empty text, and blank work
        /// hours show 09:00 and 19:00. These defaults are only displayed; they are saved only if
        /// BtnSaveWorkHours_Click runs.
        /// </summary>
        private void LoadToUi()
        {
            try
            {
                var m = _settings.GetModel();
                // TbDbPath and TbExport are used directly, unlike the controls found by name
                // below, so those two must exist in the XAML.
                TbDbPath.Text = m.DbPath ?? "";
                TbExport.Text = m.ExportFolder ?? "";
                // FindName returns null for an unregistered name, and each assignment below is
                // then skipped instead of throwing.
                var cbAuto = FindName("CbAutoBackup") as CheckBox;
                var tbKeep = FindName("TbBackupKeep") as TextBox;
                var cbAutoStart = FindName("CbAutoStart") as CheckBox;
                var cbReadOnly = FindName("CbReadOnlyMode") as CheckBox;
                var pbPassword = FindName("PbSettingsPassword") as PasswordBox;
                var tbDoubleClick = FindName("TbDoubleClickMs") as TextBox;
                var cbShowHistory = FindName("CbShowHistory") as CheckBox;
                if (cbAuto != null) cbAuto.IsChecked = m.AutoBackup;
                if (tbKeep != null) tbKeep.Text = m.BackupKeepDays.ToString();
                if (cbAutoStart != null) cbAutoStart.IsChecked = m.AutoStart;
                if (cbReadOnly != null) cbReadOnly.IsChecked = m.ReadOnlyMode;
                if (pbPassword != null) pbPassword.Password = m.SettingsPassword ?? "";
                if (tbDoubleClick != null) tbDoubleClick.Text = m.DoubleClickProtectionMs.ToString();
                if (cbShowHistory != null) cbShowHistory.IsChecked = m.ShowSessionHistory;

                var tbUserName = FindName("TbUserName") as TextBox;
                var tb1 = FindName("TbTelegramChatId1") as TextBox;
                var tb2 = FindName("TbTelegramChatId2") as TextBox;
                var tb3 = FindName("TbTelegramChatId3") as TextBox;
                
                if (tbUserName != null) tbUserName.Text = m.UserName ?? "";
                if (tb1 != null) tb1.Text = m.TelegramChatId1 ?? "";
                if (tb2 != null) tb2.Text = m.TelegramChatId2 ?? "";
                if (tb3 != null) tb3.Text = m.TelegramChatId3 ?? "";
                var tbWorkStart = FindName("TbWorkStart") as TextBox;
                var tbWorkEnd = FindName("TbWorkEnd") as TextBox;
                if (tbWorkStart != null) tbWorkStart.Text = string.IsNullOrWhiteSpace(m.WorkStart) ? "09:00" : m.WorkStart;
                if (tbWorkEnd != null) tbWorkEnd.Text = string.IsNullOrWhiteSpace(m.WorkEnd) ? "19:00" : m.WorkEnd;
                
                // Reset days - ComboBoxes
                var cbWeekly = FindName("CbWeeklyResetDay") as ComboBox;
                var cbMonthly = FindName("CbMonthlyResetDay") as ComboBox;
                // The weekly items (Tag 1 Pazartesi to 7 Pazar) are declared in the XAML, the monthly
                // ones (days 1 to 28) are added in the constructor; a stored day with no matching Tag
                // leaves the box unselected.
                if (cbWeekly != null)
                {
                    foreach (var item in cbWeekly.Items.OfType<ComboBoxItem>())
                    {
                        // A Tag of the string "3" from XAML and the int 3 from the constructor
                        // both parse to 3, so a stored WeeklyResetDay of 3 selects either one.
                        if (int.TryParse(item.Tag?.ToString(), out var val) && val == m.WeeklyResetDay)
                        {
                            cbWeekly.SelectedItem = item;
                            break;
                        }
                    }
                }
                if (cbMonthly != null)
                {
                    foreach (var item in cbMonthly.Items.OfType<ComboBoxItem>())
                    {
                        if (int.TryParse(item.Tag?.ToString(), out var val) && val == m.MonthlyResetDay)
                        {
                            cbMonthly.SelectedItem = item;
                            break;
                        }
                    }
                }
            }
            catch(Exception ex) 
            { 
                // Controls filled before the failure keep their new values; the rest keep what the
                // XAML gave them.
                Logger.LogException(ex, "SettingsWindow.LoadToUi"); 
                MessageBox.Show("Ayarlar yüklenirken hata: " + ex.Message, "Hata"); 
            }
        }

        private void BtnBrowseDb_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                // A save dialog lets the user name a file that does not exist yet. Only the file
                // name is prefilled, so an empty path gives an empty name.
                var dlg = new WinForms.SaveFileDialog
                {
                    Filter = "SQLite DB (*.db)|*.db|All files (*.*)|*.*",
                    FileName = Path.GetFileName(TbDbPath.Text),
                    DefaultExt = ".db"
                };
                
                if (dlg.ShowDialog() == WinForms.DialogResult.OK)
                {
                    Dispatcher.Invoke(() => TbDbPath.Text = dlg.FileName, System.Windows.Threading.DispatcherPriority.Input);
                }
            }
            catch(Exception ex) 
            { 
                Logger.LogException(ex, "BtnBrowseDb_Click"); 
                MessageBox.Show("Hata: " + ex.Message, "Dialog Hatası"); 
            }
        }

        private void BtnBrowseExport_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                // The using disposes the folder dialog when the method returns. The current text
                // is offered as the starting folder.
                using var dlg = new WinForms.FolderBrowserDialog 
                { 
                    SelectedPath = TbExport.Text
                };
                
                if (dlg.ShowDialog() == WinForms.DialogResult.OK)
                {
                    Dispatcher.Invoke(() => TbExport.Text = dlg.SelectedPath, System.Windows.Threading.DispatcherPriority.Input);
                }
            }
            catch(Exception ex) 
            { 
                Logger.LogException(ex, "BtnBrowseExport_Click"); 
                MessageBox.Show("Hata: " + ex.Message, "Dialog Hatası"); 
            }
        }

        /// <summary>
        /// Validation runs in order: database path, export folder, backup count. The first failure
        /// shows a message and returns before the model is read, so nothing is saved.
        /// </summary>
        private void BtnSave_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                // Validate paths
                if (string.IsNullOrWhiteSpace(TbDbPath.Text))
                {
                    MessageBox.Show("Veri dosyası yolu boş olamaz!", "Doğrulama Hatası");
                    return;
                }
                if (string.IsNullOrWhiteSpace(TbExport.Text))
                {
                    MessageBox.Show("Rapor klasörü boş olamaz!", "Doğrulama Hatası");
                    return;
                }
                
                // Validate numeric fields
                var tbKeep = FindName("TbBackupKeep") as TextBox;
                // For example "0" and "400" fail the range and "abc" fails the parse. A missing
                // TbBackupKeep box also blocks the save.
                if (tbKeep == null || !int.TryParse(tbKeep.Text, out var keepDays) || keepDays < 1 || keepDays > 365)
                {
                    MessageBox.Show("Yedek sakla günü 1-365 arasında olmalıdır!", "Doğrulama Hatası");
                    return;
                }
                
                var m = _settings.GetModel();
                m.DbPath = TbDbPath.Text;
                m.ExportFolder = TbExport.Text;
                
                var cbAuto = FindName("CbAutoBackup") as CheckBox;
                var cbAutoStart = FindName("CbAutoStart") as CheckBox;
                var cbReadOnly = FindName("CbReadOnlyMode") as CheckBox;
                var pbPassword = FindName("PbSettingsPassword") as PasswordBox;
                var cbShowHistory = FindName("CbShowHistory") as CheckBox;
                
                // An unchecked or indeterminate (null) box stores false.
                if (cbAuto != null) m.AutoBackup = cbAuto.IsChecked ?? false;
                if (cbAutoStart != null) m.AutoStart = cbAutoStart.IsChecked ?? false;
                if (cbReadOnly != null) m.ReadOnlyMode = cbReadOnly.IsChecked ?? false;
                if (pbPassword != null) m.SettingsPassword = pbPassword.Password ?? "";
                if (cbShowHistory != null) m.ShowSessionHistory = cbShowHistory.IsChecked ?? false;
                
                m.BackupKeepDays = keepDays;
                // This is set to a fixed 2000 ms; the TbDoubleClickMs text filled in LoadToUi is
                // not read.
                m.DoubleClickProtectionMs = 2000;
                // TbUserName and the three chat ID boxes are used directly, so they must exist.
                // Their text is trimmed before storing.
                m.UserName = TbUserName.Text.Trim();
                m.TelegramChatId1 = TbTelegramChatId1.Text.Trim();
                m.TelegramChatId2 = TbTelegramChatId2.Text.Trim();
                m.TelegramChatId3 = TbTelegramChatId3.Text.Trim();

                // Reset days
                var cbWeekly = FindName("CbWeeklyResetDay") as ComboBox;
                var cbMonthly = FindName("CbMonthlyResetDay") as ComboBox;
                // A reset day is changed only when an item is selected and its Tag parses;
                // otherwise the stored value stays.
                if (cbWeekly?.SelectedItem is ComboBoxItem wItem && int.TryParse(wItem.Tag?.ToString(), out var weekly))
                {
                    m.WeeklyResetDay = weekly;
                }
                if (cbMonthly?.SelectedItem is ComboBoxItem mItem && int.TryParse(mItem.Tag?.ToString(), out var monthly))
                {
                    m.MonthlyResetDay = monthly;
                }
                
                // IP'yi sadece yoksa çek
                if (string.IsNullOrEmpty(m.InternetIp))
                {
                    // Background thread'de IP çek, UI'ı bloklama
                    _ = System.Threading.Tasks.Task.Run(async () =>
                    {
                        // The lookup runs off the UI thread; the model is then read afresh and saved
                        // on the UI thread, as every other save, and only InternetIp is set, so
                        // changes saved meanwhile are kept.
                        var ip = await IpService.GetPublicIpAsync();
                        Dispatcher.Invoke(() =>
                        {
                            var fresh = _settings.GetModel();
                            fresh.InternetIp = ip;
                            _settings.SaveModel(fresh);
                        });
                    });
                }
                
                // This save runs on the UI thread. The IP task's Dispatcher.Invoke cannot run
                // until this handler yields that thread, so its fresh read already includes these
                // values.
                _settings.SaveModel(m);
                // The log records only whether a password is set, not the password itself.
                // KioskMode is logged as stored; this window does not change it.
                Logger.Log($"Settings saved: KioskMode={m.KioskMode}, ReadOnly={m.ReadOnlyMode}, PasswordSet={!string.IsNullOrEmpty(m.SettingsPassword)}, User={m.UserName}");

                Dispatcher.Invoke(() => Close(), System.Windows.Threading.DispatcherPriority.Input);
            }
            catch(Exception ex) 
            { 
                // On failure the window stays open, so the user can correct the input and save
                // again.
                Logger.LogException(ex, "BtnSave_Click"); 
                MessageBox.Show("Kaydetme hatası: " + ex.Message, "Hata"); 
            }
        }

        /// <summary>
        /// Tests chat ID one, both when clicked directly and through BtnTestTelegram1_Click. An
        /// empty box is rejected before the try block.
        /// </summary>
        private async void BtnTestTelegram_Click(object sender, RoutedEventArgs e)
        {
            var chatId = TbTelegramChatId1.Text.Trim();
            if (string.IsNullOrEmpty(chatId)) { MessageBox.Show("Chat ID'yi girin!", "Uyarı"); return; }
            
            try
            {
                MessageBox.Show("Test mesajı gönderiliyor...", "Test");
                var result = await TelegramService.TestChatIdAsync(chatId);
                if (result)
                {
                    MessageBox.Show("✅ Telegram entegrasyonu çalışıyor!", "Başarılı");
                }
                else
                {
                    MessageBox.Show("❌ Chat ID yanlış veya bağlantı başarısız!", "Hata");
                }
            }
            catch (Exception ex)
            {
                MessageBox.Show($"Test hatası: {ex.Message}", "Hata");
            }
        }

        private void BtnClose_Click(object sender, RoutedEventArgs e)
        {
            Close();
        }

        /// <summary>
        /// Saves work hours on their own, independent of the Save button, after checking the format
        /// and the order of the two times.
        /// </summary>
        private void BtnSaveWorkHours_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                var tbStart = FindName("TbWorkStart") as TextBox;
                var tbEnd = FindName("TbWorkEnd") as TextBox;
                
                if(tbStart == null || tbEnd == null)
                {
                    MessageBox.Show("Alanlar bulunamadı.", "Hata");
                    return;
                }
                
                var start = tbStart.Text.Trim();
                var end = tbEnd.Text.Trim();
                
                // Validate time format HH:mm
                if (!TimeSpan.TryParseExact(start, "hh\\:mm", null, out var startTime))
                {
                    MessageBox.Show("Başlangıç saati geçerli formatta olmalıdır (HH:mm)", "Doğrulama Hatası");
                    return;
                }
                if (!TimeSpan.TryParseExact(end, "hh\\:mm", null, out var endTime))
                {
                    MessageBox.Show("Bitiş saati geçerli formatta olmalıdır (HH:mm)", "Doğrulama Hatası");
                    return;
                }
                
                // Start must be strictly before end, so equal times are rejected, and so is a span
                // crossing midnight such as 22:00 to 06:00.
                if (startTime >= endTime)
                {
                    MessageBox.Show("Başlangıç saati bitiş saatinden önce olmalıdır.", "Doğrulama Hatası");
                    return;
                }
                
                // A fresh model is read so that only WorkStart and WorkEnd change in what is
                // saved.
                var settings = _settings.GetModel();
                settings.WorkStart = start;
                settings.WorkEnd = end;
                _settings.SaveModel(settings);
                Logger.Log($"Work hours saved: {start} - {end}");
                
                // Refresh ReportWindow if open
                foreach (Window w in Application.Current.Windows)
                {
                    if (w is ReportWindow rw)
                    {
                        rw.Dispatcher.Invoke(() => rw.UpdateStats());
                    }
                }
                
                MessageBox.Show("Mesai saatleri kaydedildi.", "Bilgi");
            }
            catch (Exception ex)
            {
                Logger.LogException(ex, "BtnSaveWorkHours_Click");
                MessageBox.Show($"Hata: {ex.Message}", "Hata");
            }
        }

        /// <summary>
        /// Saves the weekly reset day as soon as the selection changes, without the Save button. A
        /// cleared selection or an unparseable Tag saves nothing.
        /// </summary>
        private void CbWeeklyResetDay_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            try
            {
                var m = _settings.GetModel();
                if (sender is ComboBox cb && cb.SelectedItem is ComboBoxItem item && int.TryParse(item.Tag?.ToString(), out var day))
                {
                    m.WeeklyResetDay = day;
                    _settings.SaveModel(m);
                }
            }
            catch(Exception ex) { Logger.LogException(ex, "CbWeeklyResetDay_SelectionChanged"); }
        }

        /// <summary>
        /// Same as the weekly handler, for MonthlyResetDay.
        /// </summary>
        private void CbMonthlyResetDay_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            try
            {
                var m = _settings.GetModel();
                if (sender is ComboBox cb && cb.SelectedItem is ComboBoxItem item && int.TryParse(item.Tag?.ToString(), out var day))
                {
                    m.MonthlyResetDay = day;
                    _settings.SaveModel(m);
                }
            }
            catch(Exception ex) { Logger.LogException(ex, "CbMonthlyResetDay_SelectionChanged"); }
        }
    }
}
