// Stand-in for the maker's AbGui message box: shows a popup control in a small window.
using System.Windows;
using System.Windows.Controls;

namespace AbGui.Controls.Dialogs.AbMessageBox
{
    public static class AbMessageBox
    {
        /// <summary>
        /// Shows the control with an OK button, without waiting.
        /// </summary>
        public static void ShowInternal(UIElement content)
        {
            CreateWindow(content, new[] { MessageBoxResult.OK }).Show();
        }

        /// <summary>
        /// Shows the control modally with Yes and No buttons and returns the button chosen.
        /// </summary>
        public static MessageBoxResult ShowDialog(UIElement content)
        {
            var window = CreateWindow(content, new[] { MessageBoxResult.Yes, MessageBoxResult.No });
            window.ShowDialog();
            return window.Tag is MessageBoxResult result ? result : MessageBoxResult.No;
        }

        private static Window CreateWindow(UIElement content, MessageBoxResult[] buttons)
        {
            var window = new Window
            {
                SizeToContent = SizeToContent.WidthAndHeight,
                ResizeMode = ResizeMode.NoResize,
                WindowStartupLocation = WindowStartupLocation.CenterScreen,
                Title = Application.Current.MainWindow?.Title
            };
            var buttonPanel = new StackPanel { Orientation = Orientation.Horizontal, HorizontalAlignment = HorizontalAlignment.Right };
            foreach (var result in buttons)
            {
                var button = new Button { Content = result.ToString(), MinWidth = 70, Margin = new Thickness(5) };
                button.Click += (s, e) =>
                {
                    window.Tag = result;
                    window.Close();
                };
                buttonPanel.Children.Add(button);
            }
            var panel = new StackPanel { Margin = new Thickness(10) };
            panel.Children.Add(content);
            panel.Children.Add(buttonPanel);
            window.Content = panel;
            return window;
        }
    }
}
