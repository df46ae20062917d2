/*
 * Update page bound to Glb.UpdateVM; clicked hyperlinks open in the system's default handler.
 */
using System.Diagnostics;
using System.Windows.Controls;
using System.Windows.Navigation;

namespace velmenix.Pages.Update
{
    public partial class Update : UserControl
    {

        public Update()
        {
            InitializeComponent();
            this.DataContext = Glb.UpdateVM;
        }

        private void Hyperlink_RequestNavigate(object sender, RequestNavigateEventArgs e)
        {
            // UseShellExecute lets the shell pick the program that opens the URL.
            Process.Start(new ProcessStartInfo(e.Uri.AbsoluteUri) { UseShellExecute = true });
        }
    }
}
