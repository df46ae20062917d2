/*
 * Code-behind for a documentation user control that only loads its XAML.
 */
using System.Windows.Controls;

namespace velmenix.Pages.Documentation
{
    public partial class DocPage1 : UserControl
    {
        public DocPage1() { InitializeComponent(); }
    }
}
