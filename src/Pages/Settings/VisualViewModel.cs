
/*
 * Keeps the window's look settings as bindable properties. Each setter stores the value and raises
 * PropertyChanged with the property name, even when the value is unchanged.
 */
namespace velmenix.Pages.Settings
{
    /// <summary>
    /// Window look: opacity, theme name and whether the window stays on top.
    /// </summary>
    public class VisualViewModel : System.ComponentModel.INotifyPropertyChanged
    {
        private string _opacity;
        private string _selectedTheme;
        private bool _topMostIsChecked;

        public event System.ComponentModel.PropertyChangedEventHandler PropertyChanged;
        private void OnPropertyChanged(string propertyName)
        {
            if (PropertyChanged != null)
                PropertyChanged(this, new System.ComponentModel.PropertyChangedEventArgs(propertyName));
        }
        /// <summary>
        /// Opacity is held as text, so whatever reads it must parse it. Nothing here checks its
        /// format or range.
        /// </summary>
        public string opacity
        {
            get { return _opacity; }
            set { _opacity = value; OnPropertyChanged("opacity"); }
        }
        public string selectedTheme
        {
            get { return _selectedTheme; }
            set { _selectedTheme = value; OnPropertyChanged("selectedTheme"); }
        }
        public bool topMostIsChecked
        {
            get { return _topMostIsChecked; }
            set { _topMostIsChecked = value; OnPropertyChanged("topMostIsChecked"); }
        }
    }
}
