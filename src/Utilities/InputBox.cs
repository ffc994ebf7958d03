/*
 * Shows a small modal window built in code, topmost and centred on screen, with a label, a masked
 * input box and OK and Cancel buttons. It blocks in ShowDialog until the window closes, then
 * returns the text. Only OK copies the typed text into the result. Cancel or closing from the
 * title bar leaves the empty initial value, so the caller sees the same result as for an empty
 * entry.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;

namespace Mesai.Utilities
{
    public static class InputBox
    {
        public static string Show(string text, string caption)
        {
            var inputWindow = new Window
            {
                Title = caption,
                Width = 400,
                Height = 150,
                WindowStartupLocation = WindowStartupLocation.CenterScreen,
                Background = Brushes.White,
                Topmost = true
            };

            var panel = new StackPanel { Margin = new Thickness(20) };
            
            var lbl = new Label { Content = text, Foreground = Brushes.Black };
            // Input is masked: this is a PasswordBox, read through its Password property.
            var txt = new PasswordBox { Background = Brushes.WhiteSmoke, Margin = new Thickness(0, 10, 0, 10) };
            
            var btnPanel = new StackPanel { Orientation = System.Windows.Controls.Orientation.Horizontal, HorizontalAlignment = System.Windows.HorizontalAlignment.Right, Margin = new Thickness(0, 20, 0, 0) };
            var btnOk = new Button { Content = "OK", Width = 80, Margin = new Thickness(5) };
            var btnCancel = new Button { Content = "İptal", Width = 80, Margin = new Thickness(5) };
            
            btnPanel.Children.Add(btnOk);
            btnPanel.Children.Add(btnCancel);
            
            panel.Children.Add(lbl);
            panel.Children.Add(txt);
            panel.Children.Add(btnPanel);
            inputWindow.Content = panel;
            
            // This stays empty unless the OK handler replaces it before the window closes.
            string result = "";
            
            btnOk.Click += (s, e) => { result = txt.Password; inputWindow.DialogResult = true; inputWindow.Close(); };
            btnCancel.Click += (s, e) => { inputWindow.DialogResult = false; inputWindow.Close(); };
            
            // ShowDialog does not return until one of the buttons, or the title bar, closes the
            // window.
            inputWindow.ShowDialog();
            
            return result;
        }
    }
}
