using System.ComponentModel;
using System.Windows;

namespace velmenix
{
    public partial class MainWindow : Window
    {
        public MainWindow()
        {
            // The pages read Glb.license, Glb.computer and the view models while they are built.
            Glb.InitProject(this);
            // Home stays off until SetFunctionality sets it from the licence.
            Glb.HomeVM.pageEnabled = false;
            InitializeComponent();
        }

        private async void Window_Loaded(object sender, RoutedEventArgs e)
        {
            await Glb.UrlManager();
            await Glb.LicenseManager();
            // A scan turns the page on when it ends, so an unlicensed start must not scan.
            if (Glb.license.valid)
                Glb.HomeVM.BeginInitialLoad();
        }

        private void Window_Closing(object sender, CancelEventArgs e)
        {
            Glb.RegistryWriteAll();
        }
    }
}
