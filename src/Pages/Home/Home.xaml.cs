/*
 * Home page that binds its controls to the shared Glb.HomeVM.
 */
using System.Windows.Controls;

namespace velmenix.Pages.Home
{
    public partial class Home : UserControl
    {
        public Home()
        {
            InitializeComponent();
            DataContext = Glb.HomeVM;
        }
    }
}
