/*
 * Trial license request page: the user fills name, organization and e-mail in Glb.TrialVM, and
 * after validation Try_Click posts them with the app name, request code and checker to
 * Glb.url_poster. PostTrialQuery saves the response body to post.data in the Downloads folder;
 * Try_Click then reads it back, splits a three-character code from the license XML, shows a
 * message for known codes and activates the license the same way the status page loads a file.
 * PostTrialQuery signals success with a completed task and failure with null after showing its own
 * error, so Try_Click only continues on success. The hyperlink opens the same data as a GET link
 * in the browser instead.
 */
using velmenix.licensing;
using System;
using System.IO;
using System.Diagnostics;
using System.Net.Http;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Navigation;

namespace velmenix.Pages.Certificate
{
    public partial class Trial : UserControl
    {
        /// <summary>
        /// Plain "AppName|Trial" text that is encrypted into the checker field.
        /// </summary>
        string chk;
        /// <summary>
        /// Scratch file shared by PostTrialQuery, which writes the response, and Try_Click, which
        /// reads it and deletes it after a successful activation.
        /// </summary>
        string tempFilePath = KnownFolders.GetPath(KnownFolder.Downloads) + "\\post.data";
        string licFilePath = Glb.LicenseFilePath;
        private MessageBoxButton okBtn = MessageBoxButton.OK;

        public Trial()
        {
            InitializeComponent();

            this.DataContext = Glb.TrialVM;
            Glb.TrialVM.processing = Visibility.Hidden;
            Glb.TrialVM.applicationName = Glb.AppName;
            Glb.TrialVM.requestCode = Glb.computer.requestCode;

            // Prefill only when the current license is valid; this reads existingLicenseFile, so a
            // valid license is expected to carry one.
            if (Glb.license.valid)
            {
                Glb.TrialVM.fullName = Glb.license.existingLicenseFile.UserName;
                Glb.TrialVM.organization = Glb.license.existingLicenseFile.Organization;
                Glb.TrialVM.emailAddress = Glb.license.existingLicenseFile.Email;
            }

            chk = Glb.AppName + "|Trial";
            // Example: AppName "X" gives chk "X|Trial", which is encrypted with
            // Stringer.phraserREQ() as the key before it is stored for posting.
            Glb.TrialVM.checker = Stringer.Encrypt(chk, Stringer.phraserREQ());
            Glb.TrialVM.title = "Trial License Request Form";
            Glb.TrialVM.subtitle = "Please fill out the form to obtain a trial license for your application!";
        }

        /// <summary>
        /// Validates, shows the progress indicator, posts, then activates the returned license; the
        /// indicator is hidden at the end on every path, including failed validation.
        /// </summary>
        private async void Try_Click(object sender, RoutedEventArgs e)
        {
            if (TrialFormFilled())
            {
                Glb.TrialVM.processing = Visibility.Visible;
                var query = await PostTrialQuery();

                if (query != null)
                {
                    // The only non-null result of PostTrialQuery is Task.CompletedTask, so this
                    // holds whenever the POST and file write succeeded.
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

                        // The response must be at least three characters, otherwise Substring
                        // throws. Example: "402<license…>" gives code "402" and licText
                        // "<license…>".
                        string code = returned.Substring(0, 3);
                        string licText = returned.Substring(3);

                        // 302/303 mean an earlier trial or standard license was found, 402/403
                        // mean a new one was created; any other code shows no message but the
                        // remaining text is still recorded below.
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
                            // Same record, rebuild and apply order as Status.Load_Click, then
                            // switches the License tab control to its first tab.
                            Glb.RecordXml(licText);
                            Glb.license = new LicenseInfo(Glb.computer, Glb.LicenseFilePath, Glb.LicenseXml(), Glb.AppName, Glb.Prt);
                            Glb.SetFunctionality();
                            License.Tabs.SelectedIndex = 0;
                            // Reached only when activation succeeded; on an error the file stays
                            // on disk.
                            File.Delete(tempFilePath);
                        }
                        catch (Exception ex)
                        {
                            MessageBox.Show(string.Format("An error ocurred while activating the license : {0}", ex.Message), "File I/O Error!", okBtn);
                        }
                    }
                }
            }
            Glb.TrialVM.processing = Visibility.Hidden;
        }

        /// <summary>
        /// The outer task yields Task.CompletedTask once the body is on disk, or null after a
        /// message box. The three catches tell apart a failed connection, including the 10 s
        /// timeout, a failed body read and a failed file write. The HTTP status is not checked, so
        /// any body that arrives is written.
        /// </summary>
        private async Task<Task> PostTrialQuery()
        {
            try
            {
                using (HttpClient client = new HttpClient())
                {
                    client.Timeout = TimeSpan.FromSeconds(10);
                    // Posted as form fields; comments is not part of the request.
                    var dict = new System.Collections.Generic.Dictionary<string, string>()
                    {
                        { "app", Glb.TrialVM.applicationName },
                        { "req", Glb.TrialVM.requestCode },
                        { "nam", Glb.TrialVM.fullName },
                        { "org", Glb.TrialVM.organization },
                        { "eml", Glb.TrialVM.emailAddress },
                        { "chk", Glb.TrialVM.checker }
                    };
                    FormUrlEncodedContent content = new FormUrlEncodedContent(dict);
                    HttpResponseMessage response = await client.PostAsync(Glb.url_poster, content);
                    try
                    {
                        using (Stream responseStream = await response.Content.ReadAsStreamAsync())
                        {
                            try
                            {
                                // FileMode.Create truncates any earlier post.data before the new
                                // body is copied in.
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

        /// <summary>
        /// Ignores the link's own target and opens TrialVM.linker() in the default browser; any
        /// failure is swallowed so the click simply does nothing.
        /// </summary>
        private void Hyperlink_RequestNavigate(object sender, RequestNavigateEventArgs e)
        {
            try
            {
                Process.Start(new ProcessStartInfo(Glb.TrialVM.linker()) { UseShellExecute = true });
            }
            catch
            {
            }
        }

        /// <summary>
        /// Checks name, organization, e-mail presence and e-mail format in that order; the first
        /// failure warns, moves focus to that field (FNM, ORG or EML) and returns false.
        /// </summary>
        private bool TrialFormFilled()
        {
            if (string.IsNullOrEmpty(Glb.TrialVM.fullName))
            {
                MessageBox.Show("Full Name cannot be empty. Please fill accordingly.", "Warning!", okBtn, MessageBoxImage.Warning);
                FNM.Focus();
                return false;
            }
            else if (string.IsNullOrEmpty(Glb.TrialVM.organization))
            {
                MessageBox.Show("Organization Name cannot be empty. Please fill accordingly.", "Warning!", okBtn, MessageBoxImage.Warning);
                ORG.Focus();
                return false;
            }
            else if (string.IsNullOrEmpty(Glb.TrialVM.emailAddress))
            {
                MessageBox.Show("E-mail address cannot be empty. Please fill accordingly.", "Warning!", okBtn, MessageBoxImage.Warning);
                EML.Focus();
                return false;
            }
            else if (emailInvalid(Glb.TrialVM.emailAddress))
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

        /// <summary>
        /// True when the address fails emailFormat.
        /// </summary>
        private bool emailInvalid(string mail)
        {
            Match match = emailFormat.Match(mail);
            return !match.Success;
        }
    }
}
