/*
 * EULA page: loads its XAML content and opens any hyperlink's absolute address in the default
 * browser through shell execution.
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
    /// Interaction logic for Eula.xaml
    /// </summary>
    public partial class Eula : UserControl
    {
        public Eula()
        {
            InitializeComponent();
        }

        /// <summary>
        /// Exceptions from starting the browser are not caught here.
        /// </summary>
        private void Hyperlink_RequestNavigate(object sender, RequestNavigateEventArgs e)
        {
            System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo(e.Uri.AbsoluteUri) { UseShellExecute = true });
        }
    }
}
