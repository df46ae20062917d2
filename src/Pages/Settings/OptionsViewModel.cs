
/*
 * Holds the settings page's file path, folder path, one check box, two radio buttons and a
 * page-enabled flag as bindable properties. Each setter stores the value and raises
 * PropertyChanged with its own property name, so bound WPF controls refresh. The setters never
 * compare the old and new values, so assigning the same value still notifies. The class itself
 * does not keep the two radio flags exclusive.
 */
namespace velmenix.Pages.Settings
{
    /// <summary>
    /// Options kept in the registry between sessions.
    /// </summary>
    public class OptionsViewModel : System.ComponentModel.INotifyPropertyChanged
    {
        private string _file01;
        private string _folder01;
        private bool _check01IsChecked;
        private bool _radio01IsChecked;
        private bool _radio02IsChecked;
        private bool _pageEnabled;

        public event System.ComponentModel.PropertyChangedEventHandler PropertyChanged;
        /// <summary>
        /// Raises the event only when there is a subscriber. The name passed must match the
        /// property name exactly, or bindings to that property won't update.
        /// </summary>
        private void OnPropertyChanged(string propertyName)
        {
            if (PropertyChanged != null)
                PropertyChanged(this, new System.ComponentModel.PropertyChangedEventArgs(propertyName));
        }
        public string file01
        {
            get { return _file01; }
            set { _file01 = value; OnPropertyChanged("file01"); }
        }
        public string folder01
        {
            get { return _folder01; }
            set { _folder01 = value; OnPropertyChanged("folder01"); }
        }
        public bool check01IsChecked
        {
            get { return _check01IsChecked; }
            set { _check01IsChecked = value; OnPropertyChanged("check01IsChecked"); }
        }
        public bool radio01IsChecked
        {
            get { return _radio01IsChecked; }
            set { _radio01IsChecked = value; OnPropertyChanged("radio01IsChecked"); }
        }
        public bool radio02IsChecked
        {
            get { return _radio02IsChecked; }
            set { _radio02IsChecked = value; OnPropertyChanged("radio02IsChecked"); }
        }
        public bool pageEnabled
        {
            get { return _pageEnabled; }
            set { _pageEnabled = value; OnPropertyChanged("pageEnabled"); }
        }
    }
}
