/*
 * Shows the current license by copying values from Glb.license and Glb.computer into the shared
 * Glb.StatusVM, which is the page's DataContext. The load button lets the user pick an XML license
 * file, records its text with Glb.RecordXml, rebuilds Glb.license from Glb.LicenseXml() and then
 * calls Glb.SetFunctionality, in that order. Country is a plain code and name pair.
 */
using velmenix.licensing;
using System;
using System.IO;
using System.Windows;
using System.Windows.Controls;

namespace velmenix.Pages.Certificate
{
    /// <summary>
    /// Simple code/name pair filled only through its constructor.
    /// </summary>
    public class Country
    {
        public string Code { get; set; }
        public string Name { get; set; }
        public Country(string _Code, string _Name)
        {
            Code = _Code;
            Name = _Name;
        }
    }
    public partial class Status : UserControl
    {
        public Status()
        {
            InitializeComponent();
            // Glb.StatusVM is shared, so the values set here are also what
            // Feedback.SendFeedbackAsync reports.
            this.DataContext = Glb.StatusVM;
            StatusInit();
        }
        public void StatusInit()
        {
            Glb.StatusVM.licenseStatus = Glb.license.status;
            Glb.StatusVM.licenseId = Glb.license.stamp;
            Glb.StatusVM.licenseFunction = Glb.license.function;
            Glb.StatusVM.issueDate = Glb.license.issueDate;
            Glb.StatusVM.expiryDate = Glb.license.expiryDate;
            Glb.StatusVM.remaining = Glb.license.daysLeft;
            Glb.StatusVM.requestCode = Glb.computer.requestCode;
            Glb.StatusVM.licensePath = Glb.LicenseFilePath;
            Glb.StatusVM.title = "Current License Status";
            Glb.StatusVM.subtitle = "Information about current licensing state of your application.";

            // When a license file exists its Stamp replaces the licenseId set above; without one,
            // name, organization and e-mail keep whatever the shared model already held.
            if (Glb.license.existingLicenseFile != null)
            {
                Glb.StatusVM.licenseId = Glb.license.existingLicenseFile.Stamp;
                Glb.StatusVM.fullName = Glb.license.existingLicenseFile.UserName;
                Glb.StatusVM.organization = Glb.license.existingLicenseFile.Organization;
                Glb.StatusVM.emailAddress = Glb.license.existingLicenseFile.Email;
            }
        }
        private void Copy_Click(object sender, RoutedEventArgs e)
        {
            // Puts the machine's request code on the clipboard so it can be pasted into a request.
            Clipboard.SetText(Glb.StatusVM.requestCode);
        }

        private void Load_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                Microsoft.Win32.OpenFileDialog open = new Microsoft.Win32.OpenFileDialog();
                open.Filter = "XML Files | *.xml";
                open.DefaultExt = "xml";
                open.InitialDirectory = Path.GetDirectoryName(Glb.LicenseFilePath);
                open.Title = Glb.strings.get("MBT05");
                if ((bool)open.ShowDialog())
                {
                    // Order matters: the raw text is recorded first so LicenseXml() on the next
                    // line returns the chosen file's contents.
                    Glb.RecordXml(File.ReadAllText(open.FileName.ToString()));
                    Glb.license = new LicenseInfo(Glb.computer, Glb.LicenseFilePath, Glb.LicenseXml(), Glb.AppName, Glb.Prt);
                    Glb.SetFunctionality();
                }
            }
            catch (Exception ex)
            {
                // Read, parse and license-construction errors all end here and are shown with
                // their message only.
                MessageBox.Show(ex.Message.ToString(), "Error!");
            }
        }
    }
}
