/*
 * Small window with no logic of its own: holding the left mouse button drags it, and the X button
 * closes it.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;

namespace velmenix.Pages.Certificate
{
    public partial class TDSecure : Window
    {
        public TDSecure()
        {
            InitializeComponent();
        }

        private void TDSecure_MouseDown(object sender, MouseButtonEventArgs e)
        {
            // DragMove needs the left button to be down, so other buttons are ignored.
            if (e.ChangedButton == MouseButton.Left)
            {
                DragMove();
            }
        }

        private void X_Click(object sender, RoutedEventArgs e)
        {
            Close();
        }
    }
}
