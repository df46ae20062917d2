/*
 * Two bindable form models for license requests, each holding the name, organization, e-mail,
 * request code and status fields and raising PropertyChanged from every setter so the WPF controls
 * bound to them refresh. Each exposes linker, which turns the current field values into a single
 * GET link on Glb.url_try. TrialViewModel has the same shape plus a comments field, which linker
 * leaves out. linker writes empty strings back into null name, organization and e-mail through the
 * setters, so calling it also raises change notifications for those fields.
 */
using System.Windows;
using System.Windows.Controls;
using System.Xml.Serialization;
using System.Security.Principal;
using System.Management;
using System.Net.NetworkInformation;
using Autodesk.Revit.UI;

using velmenix.licensing;
using System.Net.Http;
using System.Net.Configuration;


namespace velmenix.Pages.Certificate
{
    /// <summary>
    /// Form state for a standard license request; WPF bindings read and write it through the
    /// lowercase properties below.
    /// </summary>
    public class StandardViewModel : System.ComponentModel.INotifyPropertyChanged
    {
        private string _title;
        private string _subtitle;
        private string _applicationName;
        private string _requestCode;
        private string _fullName;
        private string _organization;
        private string _emailAddress;
        /// <summary>
        /// Extra value carried alongside the form; only the trial page shown here assigns a
        /// checker, on its own view model.
        /// </summary>
        private string _checker;
        /// <summary>
        /// Visibility of a progress indicator; the trial page sets its own copy to Visible while a
        /// request is in flight and back to Hidden afterwards.
        /// </summary>
        private System.Windows.Visibility _processing;
        public event System.ComponentModel.PropertyChangedEventHandler PropertyChanged;
        /// <summary>
        /// Bindings match on this string, so each setter must pass its property's exact name or the
        /// bound control stops updating.
        /// </summary>
        private void OnPropertyChanged(string propertyName)
        {
            if (PropertyChanged != null)
                PropertyChanged(this, new System.ComponentModel.PropertyChangedEventArgs(propertyName));
        }
        public string title
        {
            get { return _title; }
            set { _title = value; OnPropertyChanged("title"); }
        }
        public string subtitle
        {
            get { return _subtitle; }
            set { _subtitle = value; OnPropertyChanged("subtitle"); }
        }
        public string applicationName
        {
            get { return _applicationName; }
            set { _applicationName = value; OnPropertyChanged("applicationName"); }
        }
        public string requestCode
        {
            get { return _requestCode; }
            set { _requestCode = value; OnPropertyChanged("requestCode"); }
        }
        public string fullName
        {
            get { return _fullName; }
            set { _fullName = value; OnPropertyChanged("fullName"); }
        }
        public string organization
        {
            get { return _organization; }
            set { _organization = value; OnPropertyChanged("organization"); }
        }
        public string emailAddress
        {
            get { return _emailAddress; }
            set { _emailAddress = value; OnPropertyChanged("emailAddress"); }
        }
        public string checker
        {
            get { return _checker; }
            set { _checker = value; OnPropertyChanged("checker"); }
        }
        public System.Windows.Visibility processing
        {
            get { return _processing; }
            set { _processing = value; OnPropertyChanged("processing"); }
        }



        public string linker()
        {
            // null check
            if (fullName == null)
            {
                // Goes through the setter, so the bound box shows an empty value; the escape call
                // below would throw on null.
                fullName = "";
            }
            if (organization == null)
            {
                organization = "";
            }
            if (emailAddress == null)
            {
                emailAddress = "";
            }

            // requestCode is appended as is, without escaping, while the user-typed fields are
            // percent-encoded.
            return Glb.url_try + "?app=" + System.Uri.EscapeDataString(applicationName) + "&req=" + requestCode + "&nam=" + System.Uri.EscapeDataString(fullName) + "&org=" + System.Uri.EscapeDataString(organization) + "&eml=" + System.Uri.EscapeDataString(emailAddress);
        }
    }

    /// <summary>
    /// Trial request form state; the Trial page uses the shared Glb.TrialVM instance as its
    /// DataContext.
    /// </summary>
    public class TrialViewModel : System.ComponentModel.INotifyPropertyChanged
    {
        private string _title;
        private string _subtitle;

        private string _applicationName;
        private string _requestCode;

        private string _fullName;
        private string _organization;
        private string _emailAddress;
        /// <summary>
        /// Bound to the form only; neither linker nor the trial POST sends this value.
        /// </summary>
        private string _comments;

        /// <summary>
        /// Set by the Trial constructor to the encrypted "AppName|Trial" string and posted as the
        /// "chk" field.
        /// </summary>
        private string _checker;
        private System.Windows.Visibility _processing;

        public event System.ComponentModel.PropertyChangedEventHandler PropertyChanged;
        private void OnPropertyChanged(string propertyName)
        {
            if (PropertyChanged != null)
                PropertyChanged(this, new System.ComponentModel.PropertyChangedEventArgs(propertyName));
        }
        public string title
        {
            get { return _title; }
            set { _title = value; OnPropertyChanged("title"); }
        }
        public string subtitle
        {
            get { return _subtitle; }
            set { _subtitle = value; OnPropertyChanged("subtitle"); }
        }
        public string applicationName
        {
            get { return _applicationName; }
            set { _applicationName = value; OnPropertyChanged("applicationName"); }
        }
        public string requestCode
        {
            get { return _requestCode; }
            set { _requestCode = value; OnPropertyChanged("requestCode"); }
        }
        public string fullName
        {
            get { return _fullName; }
            set { _fullName = value; OnPropertyChanged("fullName"); }
        }
        public string organization
        {
            get { return _organization; }
            set { _organization = value; OnPropertyChanged("organization"); }
        }
        public string emailAddress
        {
            get { return _emailAddress; }
            set { _emailAddress = value; OnPropertyChanged("emailAddress"); }
        }
        public string comments
        {
            get { return _comments; }
            set { _comments = value; OnPropertyChanged("comments"); }
        }

        public string checker
        {
            get { return _checker; }
            set { _checker = value; OnPropertyChanged("checker"); }
        }
        public System.Windows.Visibility processing
        {
            get { return _processing; }
            set { _processing = value; OnPropertyChanged("processing"); }
        }



        /// <summary>
        /// Same link as StandardViewModel.linker; the Trial page opens it in the browser as an
        /// alternative to the in-app POST, without comments or checker.
        /// </summary>
        public string linker()
        {
            // null check
            if (fullName == null)
            {
                fullName = "";
            }
            if (organization == null)
            {
                organization = "";
            }
            if (emailAddress == null)
            {
                emailAddress = "";
            }

            return Glb.url_try + "?app=" + System.Uri.EscapeDataString(applicationName) + "&req=" + requestCode + "&nam=" + System.Uri.EscapeDataString(fullName) + "&org=" + System.Uri.EscapeDataString(organization) + "&eml=" + System.Uri.EscapeDataString(emailAddress);
        }
    }
}
