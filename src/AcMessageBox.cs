/*
 * Shows a modal, topmost text window centred on the screen, and a dispatcher timer closes it once
 * the given number of milliseconds has passed unless the user closes it first.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Threading;

namespace velmenix
{
    /// <summary>
    /// A small message window that closes itself after the given time.
    /// </summary>
    public static class AcMessageBox
    {
        public static void Show(string text, string title, int milliseconds)
        {
            var window = new Window
            {
                Title = title,
                Content = new TextBlock { Text = text, TextWrapping = TextWrapping.Wrap, Margin = new Thickness(16) },
                SizeToContent = SizeToContent.WidthAndHeight,
                MaxWidth = 600,
                ResizeMode = ResizeMode.NoResize,
                WindowStartupLocation = WindowStartupLocation.CenterScreen,
                Topmost = true
            };
            var timer = new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(milliseconds) };
            timer.Tick += (s, e) => window.Close();
            // The timer starts only after the window has loaded, so the delay counts from when the
            // window appears, not from when it was built.
            window.Loaded += (s, e) => timer.Start();
            // Stopping the timer on Closed keeps it from ticking again after the window is gone,
            // whether the user or the timer closed it.
            window.Closed += (s, e) => timer.Stop();
            // ShowDialog blocks the caller until the window closes, so Show returns only after the
            // timeout or a manual close.
            window.ShowDialog();
        }
    }
}
