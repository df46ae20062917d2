/*
 * Contract page code-behind; its constructor only loads the content defined in XAML.
 */
using System.Windows;
using System.Windows.Controls;
using Autodesk.Revit.UI;
using Autodesk.Revit.DB;


namespace velmenix.Pages.Help
{
    /// <summary>
    /// Interaction logic for Contract.xaml
    /// </summary>
    public partial class Contract : UserControl
    {
        public Contract()
        {
            InitializeComponent();
        }
    }
}
