/*
 * Builds the license page and exposes its LicenseTabs tab control through the static Tabs field,
 * which each new instance overwrites.
 */
namespace velmenix.Pages.Certificate
{
    using System.Windows;
    using System.Windows.Controls;
    using System.Windows.Ink;
    using System.Windows.Media.Animation;

    public partial class License : UserControl
    {
        public static TabControl Tabs;
        public License()
        {
            InitializeComponent();
            Tabs = LicenseTabs;
        }
    }
}
