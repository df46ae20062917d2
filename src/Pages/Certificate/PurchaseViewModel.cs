/*
 * View model for a certificate purchase form. Its properties back the form's bindings and raise
 * change notifications on every assignment. linker turns the entered buyer details into a query
 * string appended to Glb.url_buy. Before building that string, it replaces any null text field
 * with an empty string.
 */
using System;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Windows;
using System.Windows.Controls;

namespace velmenix.Pages.Certificate {
	public class PurchaseViewModel : INotifyPropertyChanged {

		private string _title;
		private string _subtitle;
		private string _applicationName;
		private string _requestCode;
		private string _organization;
		private string _emailAddress;
		private string _streetAddress;
		private string _city;
		private Country _country;
		private string _checker;
		private Visibility _processing;
		private string _remaining;
		private string _issueDate;
		private string _expiryDate;
		private string _cardHolderName;
		private string _creditCardNumber;
		private string _expirationMonth;
		private string _expirationYear;
		private string _cvcCode;
		private string _price;
		private bool _tds;
		private double _visa;
		private double _mastercard;
		private double _amex;

		public event PropertyChangedEventHandler PropertyChanged;
		/// <summary>
		/// Raises PropertyChanged only when a handler is attached. The name passed must match the
		/// public property name exactly, or bindings to that property will not refresh.
		/// </summary>
		void OnPropertyChanged(string propertyName) {
			if (PropertyChanged != null)
				PropertyChanged(this, new PropertyChangedEventArgs(propertyName));
		}

		/// <summary>
		/// Each setter raises PropertyChanged even when the new value equals the old one, so bound
		/// controls re-read on every assignment.
		/// </summary>
		public string title { set { _title = value; OnPropertyChanged("title"); } get { return _title; } }
		public string subtitle { set { _subtitle = value; OnPropertyChanged("subtitle"); } get { return _subtitle; } }
		public string applicationName { set { _applicationName = value; OnPropertyChanged("applicationName"); } get { return _applicationName; } }
		public string requestCode { set { _requestCode = value; OnPropertyChanged("requestCode"); } get { return _requestCode; } }
		public string organization { set { _organization = value; OnPropertyChanged("organization"); } get { return _organization; } }
		public string emailAddress { set { _emailAddress = value; OnPropertyChanged("emailAddress"); } get { return _emailAddress; } }
		public string streetAddress { set { _streetAddress = value; OnPropertyChanged("streetAddress"); } get { return _streetAddress; } }
		public string city { set { _city = value; OnPropertyChanged("city"); } get { return _city; } }
		public Country country { set { _country = value; OnPropertyChanged("country"); } get { return _country; } }
		public string checker { set { _checker = value; OnPropertyChanged("checker"); } get { return _checker; } }
		public Visibility processing { set { _processing = value; OnPropertyChanged("processing"); } get { return _processing; } }
		public string remaining { set { _remaining = value; OnPropertyChanged("remaining"); } get { return _remaining; } }
		public string issueDate { set { _issueDate = value; OnPropertyChanged("issueDate"); } get { return _issueDate; } }
		public string expiryDate { set { _expiryDate = value; OnPropertyChanged("expiryDate"); } get { return _expiryDate; } }
		public string cardHolderName { set { _cardHolderName = value; OnPropertyChanged("cardHolderName"); } get { return _cardHolderName; } }
		public string creditCardNumber { set { _creditCardNumber = value; OnPropertyChanged("creditCardNumber"); } get { return _creditCardNumber; } }
		public string expirationMonth { set { _expirationMonth = value; OnPropertyChanged("expirationMonth"); } get { return _expirationMonth; } }
		public string expirationYear { set { _expirationYear = value; OnPropertyChanged("expirationYear"); } get { return _expirationYear; } }
		public string cvcCode { set { _cvcCode = value; OnPropertyChanged("cvcCode"); } get { return _cvcCode; } }
		public string price { set { _price = value; OnPropertyChanged("price"); } get { return _price; } }
		public bool tds { set { _tds = value; OnPropertyChanged("tds"); } get { return _tds; } }
		public double visa { set { _visa = value; OnPropertyChanged("visa"); } get { return _visa; } }
		public double mastercard { set { _mastercard = value; OnPropertyChanged("mastercard"); } get { return _mastercard; } }
		public double amex { set { _amex = value; OnPropertyChanged("amex"); } get { return _amex; } }

		/// <summary>
		/// An auto-property with no notification: adding to or removing from the
		/// ObservableCollection updates bindings, but assigning a new collection does not.
		/// </summary>
		public ObservableCollection<Country> Countries { get; set; }

		/// <summary>
		/// Builds the purchase link. applicationName must be set beforehand, because its Replace
		/// call would throw on null. cardHolderName, organization and streetAddress have "+" turned
		/// into %2B and spaces into %20. For example, "A+B C" becomes "A%2BB%20C".
		/// </summary>
		public string linker() {
			// Nulls are replaced through the property setters rather than the fields, so each
			// replacement also raises PropertyChanged and the bound form then shows an empty box.
			if (cardHolderName == null) cardHolderName = "";
			if (organization == null) organization = "";
			if (emailAddress == null) emailAddress = "";
			if (streetAddress == null) streetAddress = "";
			if (city == null) city = "";
			// With no country selected the cou parameter is left empty; otherwise it carries the
			// country's Code.
			string cou = "";
			if (country == null) cou = "";
			else cou = country.Code;
			// requestCode, emailAddress and city are appended without any escaping. A null
			// requestCode adds nothing, because string concatenation treats null as empty.
			return Glb.url_buy
				+ "?app=" + applicationName.Replace(" ", "%20")
				+ "&req=" + requestCode
				+ "&nam=" + cardHolderName.Replace("+", "%2B").Replace(" ", "%20")
				+ "&org=" + organization.Replace("+", "%2B").Replace(" ", "%20")
				+ "&eml=" + emailAddress
				+ "&adr=" + streetAddress.Replace("+", "%2B").Replace(" ", "%20")
				+ "&cit=" + city
				+ "&cou=" + cou;
		}
	}

}
