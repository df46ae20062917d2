
/*
 * Bindable details of an update the check found, all held as text: version, link, name, size and
 * hash, plus whether the page is enabled. Each setter stores the value and raises PropertyChanged
 * with the property's name, so bound controls refresh on every assignment, even when the value is
 * unchanged.
 */
namespace velmenix.Pages.ViewModels
{
    /// <summary>
    /// The Update page: the newer version the update check found.
    /// </summary>
    public class UpdateViewModel : System.ComponentModel.INotifyPropertyChanged
    {
        private string _version;
        private string _link;
        private string _name;
        private string _size;
        private string _hash;
        private bool _pageEnabled;

        public event System.ComponentModel.PropertyChangedEventHandler PropertyChanged;
        private void OnPropertyChanged(string propertyName)
        {
            if (PropertyChanged != null)
                PropertyChanged(this, new System.ComponentModel.PropertyChangedEventArgs(propertyName));
        }
        public string version
        {
            get { return _version; }
            set { _version = value; OnPropertyChanged("version"); }
        }
        public string link
        {
            get { return _link; }
            set { _link = value; OnPropertyChanged("link"); }
        }
        public string name
        {
            get { return _name; }
            set { _name = value; OnPropertyChanged("name"); }
        }
        /// <summary>
        /// Size is text, not a number, so any comparison or arithmetic needs parsing first.
        /// </summary>
        public string size
        {
            get { return _size; }
            set { _size = value; OnPropertyChanged("size"); }
        }
        /// <summary>
        /// The hash is only stored and reported here; nothing in this class compares it with a
        /// file.
        /// </summary>
        public string hash
        {
            get { return _hash; }
            set { _hash = value; OnPropertyChanged("hash"); }
        }
        public bool pageEnabled
        {
            get { return _pageEnabled; }
            set { _pageEnabled = value; OnPropertyChanged("pageEnabled"); }
        }
    }
}
