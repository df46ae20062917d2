/*
 * Thank-you window that is dragged with the left mouse button and closed by its OK button.
 */
using System.Windows;
using System.Windows.Input;

namespace velmenix.Pages.Certificate
{
    public partial class ThankYou : Window    
    {
        public ThankYou()
        {
            InitializeComponent();
        }

        private void ThankYou_MouseDown(object sender, MouseButtonEventArgs e)
        {
            // Limits dragging to the left button, the only one DragMove accepts.
            if (e.ChangedButton == MouseButton.Left)
            {
                DragMove();
            }
        }

        private void OK_Click(object sender, RoutedEventArgs e)
        {
            Close();
        }
    }
}
