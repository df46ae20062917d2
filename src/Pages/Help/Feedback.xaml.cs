/*
 * Feedback page: validates subject, name, e-mail and description held in the shared
 * Glb.FeedbackVM, then sends them. Button_Click posts them with the app name and a block of
 * license details from Glb.StatusVM to Glb.url_feedback, while Button_Click_o builds and sends a
 * plain-text mail over SMTP instead. Name and e-mail are prefilled from the license file when one
 * exists. FeedbackViewModel at the end is the bindable model for the four form fields.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Shapes;
using Autodesk.Revit.UI;
using Autodesk.Revit.DB;
using System.Net.Mail;
using System.Net.Http;

namespace velmenix.Pages.Help
{
    /// <summary>
    /// Interaction logic for Feedback.xaml
    /// </summary>
    public partial class Feedback : UserControl
    {
        MessageBoxButton okBtn = MessageBoxButton.OK;

        public Feedback()
        {
            InitializeComponent();
            this.DataContext = Glb.FeedbackVM;
            // Only name and e-mail are prefilled; subject and description are always left to the
            // user.
            if (Glb.license.existingLicenseFile != null)
            {
                Glb.FeedbackVM.name = Glb.license.existingLicenseFile.UserName;
                Glb.FeedbackVM.emailAddress = Glb.license.existingLicenseFile.Email;
            }
        }

        // E-MAIL BY SMTP
        private void Button_Click_o(object sender, RoutedEventArgs e)
        {
            // SMTP path; runs only after the same validation as the HTTP path.
            if (FeedbackFormFilled())
            {

                try
                {
                    //Smtp setting trough Yandex
                    using SmtpClient smtp = new SmtpClient("smtp.yandex.com");
                    // Port 587 with EnableSsl makes SmtpClient upgrade the connection with
                    // STARTTLS.
                    smtp.Port = 587;
                    smtp.Credentials = new System.Net.NetworkCredential("support@mailer.example", System.Text.Encoding.UTF8.GetString(Convert.FromBase64String(string.Concat("TnT2VC0mQzM8VDkpqCMrhH=")))); //b64'd
                    smtp.EnableSsl = true;
                    smtp.DeliveryMethod = SmtpDeliveryMethod.Network;
                    smtp.UseDefaultCredentials = false;

                    using MailMessage mail = new MailMessage();
                    mail.From = new MailAddress("support@mailer.example");

                    mail.To.Add(new MailAddress("inbox@mailer.example"));

                    mail.IsBodyHtml = false;
                    mail.Subject = "Feedback Inquiry for " + Glb.AppName;
                    mail.Body = "     Subject: " + Glb.FeedbackVM.subject + "\n        From: " + Glb.FeedbackVM.name + "\n      E-mail: " + Glb.FeedbackVM.emailAddress + "\nDescription : \n" + Glb.FeedbackVM.description + "\n";
                    smtp.Send(mail);
                    MessageBox.Show("Your message is sent!", "Thank You!");
                    // Inquiry will now be transferred to our e-mail through smpt.
                }
                catch (Exception ex)
                {
                    // Shows the full exception text, including the stack trace.
                    MessageBox.Show(ex.ToString(), "Warning!");
                }
            }
        }



        // E-MAIL BY HTTP
        private async void Button_Click(object sender, RoutedEventArgs e)
        {
            // HTTP path; SendFeedbackAsync catches its own errors, so nothing escapes this async
            // void handler.
            if (FeedbackFormFilled())
            {
                await SendFeedbackAsync();
            }
        }

        // Feedback sender
        public async Task SendFeedbackAsync()
        {
            try
            {
                using (HttpClient client = new HttpClient())
                {
                    // The ?. and ?? operators turn a missing Glb.StatusVM or an unset field into a
                    // placeholder; e.g. remaining "12" gives "Remaining: 12 days", while null
                    // gives "N/A days". Fields stay unset until the Status page has filled them.
                    string extraInfo = $"Status: {Glb.StatusVM?.licenseStatus ?? "Unknown Status"}\n" +
                                       $"License ID: {Glb.StatusVM?.licenseId ?? "N/A"}\n" +
                                       $"Function: {Glb.StatusVM?.licenseFunction ?? "N/A"}\n" +
                                       $"Issue Date: {Glb.StatusVM?.issueDate ?? "N/A"}\n" +
                                       $"Expiry Date: {Glb.StatusVM?.expiryDate ?? "N/A"}\n" +
                                       $"Remaining: {Glb.StatusVM?.remaining ?? "N/A"} days\n" +
                                       $"Request Code: {Glb.StatusVM?.requestCode ?? "N/A"}\n" +
                                       $"License Path: {Glb.StatusVM?.licensePath ?? "N/A"}\n" +
                                       $"Full Name: {Glb.StatusVM?.fullName ?? "N/A"}\n" +
                                       $"Organization: {Glb.StatusVM?.organization ?? "N/A"}\n" +
                                       $"Reg. Email: {Glb.StatusVM?.emailAddress ?? "N/A"}";

                    // The form fields read from FeedbackVM are non-empty here because validation
                    // ran first.
                    var content = new FormUrlEncodedContent(new[]
                    {
                        new KeyValuePair<string, string>("api_key", "YOUR_API_KEY"),
                        new KeyValuePair<string, string>("app_name", Glb.AppName ?? "Unknown App"),
                        new KeyValuePair<string, string>("subject", Glb.FeedbackVM.subject),
                        new KeyValuePair<string, string>("name", Glb.FeedbackVM.name),
                        new KeyValuePair<string, string>("emailAddress", Glb.FeedbackVM.emailAddress),
                        new KeyValuePair<string, string>("description", Glb.FeedbackVM.description),
                        new KeyValuePair<string, string>("extra_info", extraInfo)
                    });

                    // A reply with a non-success status is reported with its code; network
                    // failures and timeouts go to the catch below.
                    HttpResponseMessage response = await client.PostAsync(Glb.url_feedback, content);

                    if (response.IsSuccessStatusCode)
                    {
                        MessageBox.Show("Your message is sent!", "Thank You!");
                    }
                    else
                    {
                        MessageBox.Show($"Failed to send message. Server returned: {response.StatusCode}", "Error");
                    }
                }
            }
            catch (Exception ex)
            {
                MessageBox.Show("Could not connect to the server: " + ex.Message, "Error");
            }
        }

        /// <summary>
        /// Checks run in form order; the first failure warns, focuses that field (sub, nam, adr,
        /// des) and returns false.
        /// </summary>
        private bool FeedbackFormFilled()
        {
            if (string.IsNullOrEmpty(Glb.FeedbackVM.subject))
            {
                MessageBox.Show("Please provide a subject for us to create you an inquiry ticket.", "Warning!", okBtn, MessageBoxImage.Exclamation);
                sub.Focus();
                return false;
            }
            if (string.IsNullOrEmpty(Glb.FeedbackVM.name))
            {
                MessageBox.Show("Please give us your name so we can know you better.", "Warning!", okBtn, MessageBoxImage.Exclamation);
                nam.Focus();
                return false;
            }



            if (string.IsNullOrEmpty(Glb.FeedbackVM.emailAddress))
            {
                MessageBox.Show("We can only return to your inquiry only if you give us your e-mail address.", "Warning!", okBtn, MessageBoxImage.Exclamation);
                adr.Focus();
                return false;
            }
            if (emailInvalid(Glb.FeedbackVM.emailAddress))
            {
                MessageBox.Show("E-mail address is not in valid format. Please correct accordingly.", "Warning!", okBtn, MessageBoxImage.Exclamation);
                adr.Focus();
                return false;
            }



            if (string.IsNullOrEmpty(Glb.FeedbackVM.description))
            {
                MessageBox.Show("Please tell us more about your problem or idea.", "Warning!", okBtn, MessageBoxImage.Exclamation);
                des.Focus();
                return false;
            }
            return true;
        }

        /// <summary>
        /// True when the address does not match emailFormat.
        /// </summary>
        private bool emailInvalid(string mail)
        {
            if (emailFormat.Match(mail).Success)
            {
                return false;
            }
            else
            {
                return true;
            }

        }
        /// <summary>
        /// Same pattern as the Trial page, so both forms accept exactly the same addresses.
        /// </summary>
        private static readonly System.Text.RegularExpressions.Regex emailFormat = new System.Text.RegularExpressions.Regex(@"^[\w!#$%&'*+\-/=?\^_`{|}~]+(\.[\w!#$%&'*+\-/=?\^_`{|}~]+)*@((([\-\w]+\.)+[a-zA-Z]{2,4})|(([0-9]{1,3}\.){3}[0-9]{1,3}))\z");


    }
    /// <summary>
    /// Bindable model for the feedback form; the shared instance lives in Glb.FeedbackVM.
    /// </summary>
    public class FeedbackViewModel : System.ComponentModel.INotifyPropertyChanged
    {
        private string _subject;
        private string _name;
        private string _emailAddress;
        private string _description;

        public event System.ComponentModel.PropertyChangedEventHandler PropertyChanged;
        private void OnPropertyChanged(string propertyName)
        {
            if (PropertyChanged != null)
                PropertyChanged(this, new System.ComponentModel.PropertyChangedEventArgs(propertyName));
        }

        public string subject
        {
            get { return _subject; }
            set { _subject = value; OnPropertyChanged("subject"); }
        }
        public string name
        {
            get { return _name; }
            set { _name = value; OnPropertyChanged("name"); }
        }
        public string emailAddress
        {
            get { return _emailAddress; }
            set { _emailAddress = value; OnPropertyChanged("emailAddress"); }
        }
        public string description
        {
            get { return _description; }
            set { _description = value; OnPropertyChanged("description"); }
        }

    }
}
