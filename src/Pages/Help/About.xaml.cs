/*
 * About page that binds to itself and shows the application name and version taken from Glb. Its
 * hyperlinks open their target address in the default browser through the shell, with no exception
 * handling.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Navigation;
using Autodesk.Revit.UI;
using Autodesk.Revit.DB;

namespace velmenix.Pages.Help
{
    /// <summary>
    /// Interaction logic for About.xaml
    /// </summary>
    public partial class About : UserControl
    {
        public string ApplicationName { get; set; }
        public string ApplicationVersion { get; set; }

        public About()
        {
            this.InitializeComponent();
            this.DataContext = this;
            this.ApplicationName = Glb.AppName;
            this.ApplicationVersion = Glb.AppVersion;
        }

        private void Hyperlink_RequestNavigate(object sender, RequestNavigateEventArgs e)
        {
            System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo(e.Uri.AbsoluteUri) { UseShellExecute = true });
        }
    }
}
