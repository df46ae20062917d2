/*
 * Bindable state for the main window. Every setter stores its value and then raises
 * PropertyChanged named after the property, without comparing it to the old value.
 */
using System.Windows;
using System.Windows.Controls;

namespace velmenix.Pages.ViewModels
{
    /// <summary>
    /// The main window: its title, whether the Update tab shows, and its tab control.
    /// </summary>
    public class MainViewModel : System.ComponentModel.INotifyPropertyChanged
    {
        private string _title;
        /// <summary>
        /// A Visibility rather than a bool, so it can be bound straight to the tab's Visibility.
        /// Until it is set, it is Visible, which is the enum's default value.
        /// </summary>
        private Visibility _updateVisibility;
        /// <summary>
        /// Holds a reference to the control itself, not a copy of its state.
        /// </summary>
        private TabControl _mainTabs;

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
        public Visibility updateVisibility
        {
            get { return _updateVisibility; }
            set { _updateVisibility = value; OnPropertyChanged("updateVisibility"); }
        }
        public TabControl MainTabs
        {
            get { return _mainTabs; }
            set { _mainTabs = value; OnPropertyChanged("MainTabs"); }
        }
    }
}
