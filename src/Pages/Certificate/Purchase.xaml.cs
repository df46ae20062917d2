/*
 * Binds the purchase page to the shared Glb.PurchaseVM, fills in the application name, this
 * computer's request code and the page texts, and builds the country list. The link handler passes
 * whatever Glb.PurchaseVM.linker() returns to the shell, which opens it with its default handler.
 */
using System.Collections.ObjectModel;
using System.Diagnostics;
using System.Globalization;
using System.Linq;
using System.Windows.Controls;
using System.Windows.Navigation;

namespace velmenix.Pages.Certificate
{
    public partial class Purchase : UserControl
    {
        public Purchase()
        {
            InitializeComponent();

            this.DataContext = Glb.PurchaseVM;
            Glb.PurchaseVM.applicationName = Glb.AppName;
            Glb.PurchaseVM.requestCode = Glb.computer.requestCode;
            Glb.PurchaseVM.title = "Purchase a Standard License";
            Glb.PurchaseVM.subtitle = "Fill in the buyer's details, then continue on the purchase web page.";
            // The list is built only while Countries is null, so later instances of the page reuse
            // it. Each specific culture maps to its region, and grouping by the two-letter code
            // drops repeats: en-US and es-US both give US, and the first one's English name is
            // kept. The result is sorted by name.
            if (Glb.PurchaseVM.Countries == null)
                Glb.PurchaseVM.Countries = new ObservableCollection<Country>(
                    CultureInfo.GetCultures(CultureTypes.SpecificCultures)
                        .Select(c => new RegionInfo(c.Name))
                        .GroupBy(r => r.TwoLetterISORegionName)
                        .Select(g => new Country(g.Key, g.First().EnglishName))
                        .OrderBy(c => c.Name));
        }

        private void Hyperlink_RequestNavigate(object sender, RequestNavigateEventArgs e)
        {
            Process.Start(new ProcessStartInfo(Glb.PurchaseVM.linker()) { UseShellExecute = true });
        }
    }
}
