/*
 * Bindable holder for everything the status page displays, all stored as strings, with each setter
 * raising PropertyChanged under its own property name. Status.StatusInit fills it from the license
 * and computer data, and Feedback.SendFeedbackAsync reads it to attach license details to a
 * feedback message.
 */
using System.Windows;
using System.Windows.Controls;

namespace velmenix.Pages.Certificate
{
    /// <summary>
    /// One shared instance lives in Glb.StatusVM.
    /// </summary>
    public class StatusViewModel : System.ComponentModel.INotifyPropertyChanged
    {
        private string _title;
        private string _subtitle;

        /// <summary>
        /// Filled from Glb.LicenseFilePath.
        /// </summary>
        private string _licensePath;

        private string _licenseStatus;
        /// <summary>
        /// First set from the license stamp, then replaced by the license file's Stamp when a file
        /// exists.
        /// </summary>
        private string _licenseId;
        private string _licenseFunction;
        private string _issueDate;
        /// <summary>
        /// Holds Glb.license.daysLeft as text; the feedback message appends " days" after it.
        /// </summary>
        private string _remaining;
        private string _expiryDate;

        /// <summary>
        /// The machine request code from Glb.computer; Status.Copy_Click copies it to the
        /// clipboard.
        /// </summary>
        private string _requestCode;

        private string _fullName;
        private string _organization;
        private string _emailAddress;

        public event System.ComponentModel.PropertyChangedEventHandler PropertyChanged;
        /// <summary>
        /// The string passed here must equal the property name the XAML binds to, or the view does
        /// not refresh.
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
        public string licensePath
        {
            get { return _licensePath; }
            set { _licensePath = value; OnPropertyChanged("licensePath"); }
        }
        public string licenseStatus
        {
            get { return _licenseStatus; }
            set { _licenseStatus = value; OnPropertyChanged("licenseStatus"); }
        }
        public string licenseId
        {
            get { return _licenseId; }
            set { _licenseId = value; OnPropertyChanged("licenseId"); }
        }
        public string licenseFunction
        {
            get { return _licenseFunction; }
            set { _licenseFunction = value; OnPropertyChanged("licenseFunction"); }
        }
        public string issueDate
        {
            get { return _issueDate; }
            set { _issueDate = value; OnPropertyChanged("issueDate"); }
        }
        public string remaining
        {
            get { return _remaining; }
            set { _remaining = value; OnPropertyChanged("remaining"); }
        }
        public string expiryDate
        {
            get { return _expiryDate; }
            set { _expiryDate = value; OnPropertyChanged("expiryDate"); }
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
    }
}
