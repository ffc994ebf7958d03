/*
 * Puts an icon in the Windows notification area whose right-click menu reopens the main WPF
 * window, drives session transitions and exits the application. Each session command first reads
 * SessionService.CurrentState and calls the matching async method only when that transition fits
 * the current state, discarding the returned task. Exit runs the supplied callback or, when none
 * was given, shuts down the WPF application on its dispatcher. Dispose hides the icon and then
 * disposes it.
 */
using System.Drawing;
using System.Windows;
using System.Windows.Forms;

namespace Mesai.Services;

internal class TrayService : IDisposable
{
    private readonly NotifyIcon _icon;
    private readonly SessionService _session;
    private readonly Action? _onExit;

    public TrayService(SessionService session, Action? onExit = null)
    {
        _session = session;
        _onExit = onExit;
        _icon = new NotifyIcon();
        _icon.Visible = true;
        _icon.Text = "Mesai Takip";
        try
        {
            // Icon lookup tries the process path, then the main module's file name, then the stock
            // application icon; any exception during lookup also falls back to the stock icon.
            var exePath = Environment.ProcessPath;
            if (string.IsNullOrWhiteSpace(exePath))
            {
                exePath = System.Diagnostics.Process.GetCurrentProcess().MainModule?.FileName;
            }
            if (!string.IsNullOrWhiteSpace(exePath))
            {
                _icon.Icon = Icon.ExtractAssociatedIcon(exePath) ?? SystemIcons.Application;
            }
            else
            {
                _icon.Icon = SystemIcons.Application;
            }
        }
        catch
        {
            _icon.Icon = SystemIcons.Application;
        }
        var menu = new ContextMenuStrip();
        menu.Items.Add("Aç", null, (s, e) =>
        {
            var w = System.Windows.Application.Current?.MainWindow;
            // The click arrives on the WinForms side, so Invoke moves the work onto the window's
            // dispatcher; without a current application or main window nothing happens.
            w?.Dispatcher.Invoke(() =>
            {
                w.Show();
                w.WindowState = WindowState.Normal;
                w.Activate();
            });
        });
        menu.Items.Add(new ToolStripSeparator());

        menu.Items.Add("Mesaiye Başla", null, (s, e) =>
        {
            if (_session.CurrentState == SessionState.Idle)
            {
                // The task is discarded, so exceptions from StartWorkAsync are not observed here.
                _ = _session.StartWorkAsync("tray");
            }
        });
        menu.Items.Add("Molaya Çık", null, (s, e) =>
        {
            if (_session.CurrentState == SessionState.Working)
            {
                _ = _session.StartBreakAsync("tray");
            }
        });
        menu.Items.Add("Molayı Bitir", null, (s, e) =>
        {
            if (_session.CurrentState == SessionState.OnBreak)
            {
                _ = _session.EndBreakAsync("tray");
            }
        });
        menu.Items.Add("Mesaiyi Bitir", null, (s, e) =>
        {
            // Ending work is offered from both Working and OnBreak.
            if (_session.CurrentState != SessionState.Idle)
            {
                _ = _session.EndWorkAsync("tray", false);
            }
        });
        menu.Items.Add(new ToolStripSeparator());
        menu.Items.Add("Çıkış", null, (s, e) =>
        {
            if (_onExit != null)
            {
                // Any exception thrown by the exit callback is swallowed.
                try { _onExit(); } catch { }
            }
            else
            {
                System.Windows.Application.Current?.Dispatcher.Invoke(() => System.Windows.Application.Current.Shutdown());
            }
        });

        _icon.ContextMenuStrip = menu;
    }

    public void Dispose()
    {
        _icon.Visible = false;
        _icon.Dispose();
    }
}
