/*
 * Activates a standard license: it takes the name, organization and e-mail typed into the form and
 * posts them to the server at Glb.url_poster, along with the application name, the request code
 * and an encrypted checker. Glb.StandardVM is the view's DataContext and the only shared state;
 * the constructor fills it, the form edits it, and the post reads it. On Activate, the form is
 * validated first, then PostStandardQuery writes the response body to a temp file, then
 * Activate_Click reads that file back. The first three characters of the response are a status
 * code and the rest is license text, which is recorded and loaded into Glb.license.
 */
using velmenix.licensing;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Net.Http;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Navigation;

namespace velmenix.Pages.Certificate
{
    public partial class Standard : UserControl
    {
        string chk;
        /// <summary>
        /// Written by PostStandardQuery and read by Activate_Click; the file is deleted only after
        /// the license loads without an exception.
        /// </summary>
        string tempFilePath = KnownFolders.GetPath(KnownFolder.Downloads) + "\\post.data";
        string licFilePath = Glb.LicenseFilePath;
        private MessageBoxButton okBtn = MessageBoxButton.OK;

        public Standard()
        {
            InitializeComponent();

            this.DataContext = Glb.StandardVM;
            Glb.StandardVM.processing = Visibility.Hidden;
            Glb.StandardVM.applicationName = Glb.AppName;
            Glb.StandardVM.requestCode = Glb.computer.requestCode;

            // Prefills the contact fields only when the current license is valid and of type
            // Standard; otherwise they keep whatever the view model already holds.
            if (Glb.license.valid && (Glb.license.type == "Standard"))
            {
                Glb.StandardVM.fullName = Glb.license.existingLicenseFile.UserName;
                Glb.StandardVM.organization = Glb.license.existingLicenseFile.Organization;
                Glb.StandardVM.emailAddress = Glb.license.existingLicenseFile.Email;
            }

            chk = Glb.AppName + "|Standard";
            // The checker sent to the server is the string "AppName|Standard", encrypted with the
            // key from Stringer.phraserREQ().
            Glb.StandardVM.checker = Stringer.Encrypt(chk, Stringer.phraserREQ());
            Glb.StandardVM.title = "Standard License Activation Form";
            Glb.StandardVM.subtitle = "Please fill out the form to activate your existing standard license for your application!";
        }

        private async void Activate_Click(object sender, RoutedEventArgs e)
        {
            if (StandardFormFilled())
            {
                // Shows the busy indicator only after validation passes; the final line of the
                // method hides it on every path, including a failed validation or a null result.
                Glb.StandardVM.processing = Visibility.Visible;
                var query = await PostStandardQuery();

                // A null result means PostStandardQuery has already shown its own error message,
                // so nothing more is done here.
                if (query != null)
                {
                    if (query.IsCompleted)
                    {
                        string returned;
                        using (FileStream fs = new FileStream(tempFilePath, FileMode.Open, FileAccess.Read))
                        {
                            using (StreamReader sr = new StreamReader(fs, Encoding.UTF8))
                            {
                                returned = sr.ReadToEnd();
                            }
                        }

                        // Splits the response at three characters, so "403<xml…>" gives the code
                        // "403" and the license text "<xml…>".
                        string code = returned.Substring(0, 3);
                        string licText = returned.Substring(3);

                        // The codes only choose which message is shown; a code not listed here
                        // shows no message, and its text is still recorded below.
                        if (code == "302")
                        {
                            MessageBox.Show("A trial license is issued before and will be loaded!", "Existing Trial License", okBtn);
                        }
                        else if (code == "303")
                        {
                            MessageBox.Show("A standard license is issued before and will be activated!", "Existing Standard License", okBtn);
                        }
                        else if (code == "402")
                        {
                            MessageBox.Show("A new trial license is created and will be activated!", "New Trial License", okBtn);
                        }
                        else if (code == "403")
                        {
                            MessageBox.Show("A new standard license is created and will be activated!", "New Standard License", okBtn);
                        }

                        try
                        {
                            // These steps run in order: the text is stored, LicenseInfo is rebuilt
                            // from the stored XML, features are enabled to match, and the first
                            // tab is selected.
                            Glb.RecordXml(licText);
                            Glb.license = new LicenseInfo(Glb.computer, Glb.LicenseFilePath, Glb.LicenseXml(), Glb.AppName, Glb.Prt);
                            Glb.SetFunctionality();
                            License.Tabs.SelectedIndex = 0;
                            File.Delete(tempFilePath);
                        }
                        catch (Exception ex)
                        {
                            MessageBox.Show(string.Format("An error ocurred while activating the license : {0}", ex.Message), "File I/O Error!", okBtn);
                        }
                    }
                }
            }
            Glb.StandardVM.processing = Visibility.Hidden;
        }

        /// <summary>
        /// Returns Task.CompletedTask once the response body is saved to tempFilePath and null on
        /// any failure. Each nested try tells connection, download and write errors apart by the
        /// message it shows.
        /// </summary>
        private async Task<Task> PostStandardQuery()
        {
            try
            {
                using (HttpClient client = new HttpClient())
                {
                    // A request that takes more than ten seconds throws, and the outer catch
                    // reports it as a connection error.
                    client.Timeout = TimeSpan.FromSeconds(10);
                    var dict = new Dictionary<string, string>()
                    {
                        { "app", Glb.StandardVM.applicationName },
                        { "req", Glb.StandardVM.requestCode },
                        { "nam", Glb.StandardVM.fullName },
                        { "org", Glb.StandardVM.organization },
                        { "eml", Glb.StandardVM.emailAddress },
                        { "chk", Glb.StandardVM.checker },
                    };
                    FormUrlEncodedContent content = new FormUrlEncodedContent(dict);
                    HttpResponseMessage response = await client.PostAsync(Glb.url_poster, content);
                    try
                    {
                        using (Stream responseStream = await response.Content.ReadAsStreamAsync())
                        {
                            try
                            {
                                // FileMode.Create overwrites any response left over from an
                                // earlier attempt.
                                using (var fileStream = File.Open(tempFilePath, FileMode.Create, FileAccess.Write, FileShare.ReadWrite))
                                {
                                    await responseStream.CopyToAsync(fileStream);
                                    return Task.CompletedTask;
                                }
                            }
                            catch (Exception ex)
                            {
                                MessageBox.Show(string.Format("An error ocurred while writing the license file to disk: {0}", ex.Message), "Write Error!", okBtn);
                                return null;
                            }
                        }
                    }
                    catch (Exception ex)
                    {
                        MessageBox.Show(string.Format("An error ocurred while downloading the license file : {0}", ex.Message), "Connection Error!", okBtn);
                        return null;
                    }
                }
            }
            catch (Exception ex)
            {
                MessageBox.Show(string.Format("An error ocurred while connecting to server : {0}", ex.Message), "Connection Error!", okBtn);
                return null;
            }
        }

        private void Hyperlink_RequestNavigate(object sender, RequestNavigateEventArgs e)
        {
            // Opens the address from the view model's linker() rather than the hyperlink's own
            // Uri; UseShellExecute hands it to the default handler.
            Process.Start(new ProcessStartInfo(Glb.StandardVM.linker()) { UseShellExecute = true });
        }

        /// <summary>
        /// Checks the fields in a fixed order: name, organization, e-mail, then e-mail format. The
        /// first failure shows a warning, moves focus to that field and returns false.
        /// </summary>
        private bool StandardFormFilled()
        {
            if (string.IsNullOrEmpty(Glb.StandardVM.fullName))
            {
                MessageBox.Show("Full Name cannot be empty. Please fill accordingly.", "Warning!", okBtn, MessageBoxImage.Warning);
                FNM.Focus();
                return false;
            }
            else if (string.IsNullOrEmpty(Glb.StandardVM.organization))
            {
                MessageBox.Show("Organization Name cannot be empty. Please fill accordingly.", "Warning!", okBtn, MessageBoxImage.Warning);
                ORG.Focus();
                return false;
            }
            else if (string.IsNullOrEmpty(Glb.StandardVM.emailAddress))
            {
                MessageBox.Show("E-mail address cannot be empty. Please fill accordingly.", "Warning!", okBtn, MessageBoxImage.Warning);
                EML.Focus();
                return false;
            }
            else if (emailInvalid(Glb.StandardVM.emailAddress))
            {
                MessageBox.Show("E-mail address is not in valid format. Please correct accordingly.", "Warning!", okBtn, MessageBoxImage.Warning);
                EML.Focus();
                return false;
            }
            else
            {
                return true;
            }
        }

        private static readonly Regex emailFormat = new Regex(@"^[\w!#$%&'*+\-/=?\^_`{|}~]+(\.[\w!#$%&'*+\-/=?\^_`{|}~]+)*@((([\-\w]+\.)+[a-zA-Z]{2,4})|(([0-9]{1,3}\.){3}[0-9]{1,3}))\z");

        private bool emailInvalid(string mail)
        {
            Match match = emailFormat.Match(mail);
            return !match.Success;
        }
    }
}
