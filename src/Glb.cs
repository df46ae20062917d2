/*
 * Holds the add-in's process-wide state in static fields and drives its start-up. InitGlobal
 * builds the view models and reads the assembly identity. InitProject then loads libraries, the
 * stored license and saved settings into the main window, and RegistryWriteAll stores the settings
 * back. UrlManager fills the url_ fields from a server reply or from built-in defaults; these must
 * be set before LicenseManager and SetFunctionality post to them. LicenseManager chooses a trial,
 * existing, standard or purchase path from the server's answers, and its finally block always
 * calls SetFunctionality, which pushes license data into the view models and checks for updates.
 */
using velmenix.licensing;
using velmenix.Pages.Certificate;
using velmenix.Pages.Home;
using velmenix.Pages.Settings;
using velmenix.Pages.ViewModels;
using velmenix.Pages.Help;
using Autodesk.Revit.Attributes;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using Autodesk.Revit.ApplicationServices;
using System;
using System.Collections.Generic;
using System.Diagnostics.Eventing.Reader;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Reflection;
using System.Runtime.CompilerServices;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Xml;
using System.Xml.Linq;
using MessageBox = System.Windows.MessageBox;

// ReSharper disable TooManyChainedReferences
// ReSharper disable RedundantAssignment
// ReSharper disable RedundantCheckBeforeAssignment
// ReSharper disable RedundantTypeArgumentsOfMethod

namespace velmenix;

public static class Glb
{
    // application

    public static string AppTitle = "QSE - Quick Select Elements";
    /// <summary>
    /// Prefix for relative pack URIs into this assembly; LoadResource appends
    /// "Theme/Velmenix.&lt;theme&gt;.xaml" to it.
    /// </summary>
    public static string AppBase  = "/velmenix.qse;component/";
    public static string TabName = "VELMENIX";
    public static string PanelName = "Analyze";
    public static string ButtonName = "VELMENIX-QSE";
    public static string ButtonText = "QSE";
    public static string ButtonTtip = "velmenix.qse";
    public static string CommandClassName = "velmenix.qse.Main";
    public static string HelpURL = "http://product-site.example/";
    public static string ButtonIcon = @"pack://application:,,,/velmenix.qse;component/Images/QSE.png";
    public static string ButtonImage = @"pack://application:,,,/velmenix.qse;component/Images/QSE.png";

    /// <summary>
    /// The only fixed service address. UrlManager posts the app name here to obtain every other
    /// url_ field.
    /// </summary>
    public static string url_primary = "https://license-server.example/urls.php";

    // create      urls

    public static string url_buy;

    public static string url_try;

    public static string url_price;

    public static string url_poster;

    public static string url_payment;

    public static string url_checker;

    public static string url_unlmted;

    public static string url_version;

    public static string url_charger;

    public static string url_feedback;

    public static string url_discovery;

    /// <summary>
    /// The next four fields carry results between the steps of LicenseManager; they are not reset
    /// between runs.
    /// </summary>
    private static bool existOnServer;

    private static bool hasUnlimitedOption;

    private static bool existingLicenseExpired;

    /// <summary>
    /// Reply from CheckLicenseOnServer with its three-character status code removed.
    /// IsExistingLicenseExpired and DownloadActivateExisting both build a LicenseInfo from it.
    /// </summary>
    private static string existingLicenseContent;

    // variables
    public static string          RevitVersion;
    public static string          UserName;
    public static HomeViewModel   HomeVM;
    /// <summary>
    /// Replaced by NewCts, which disposes the previous source first.
    /// </summary>
    public static CancellationTokenSource cts;
    public static List<Element>   selectedElements;
    public static bool            selectedElementsOnly;
    public static ExternalCommandData commandData;
    public static Autodesk.Revit.ApplicationServices.Application RevitApp;
    public static Window          MainWin;
    public static MainViewModel   MainVM;
    public static TrialViewModel  TrialVM;
    public static StatusViewModel StatusVM;
    public static VisualViewModel VisualVM;
    public static UpdateViewModel UpdateVM;
    public static OptionsViewModel OptionsVM;
    public static StandardViewModel StandardVM;
    public static PurchaseViewModel PurchaseVM;
    public static FeedbackViewModel FeedbackVM;
    /// <summary>
    /// View models whose pageEnabled property SetFunctionality sets by reflection. Every entry must
    /// be non-null and expose a settable pageEnabled, or that loop throws.
    /// </summary>
    public static List<object>    vmList;
    public static LicenseInfo     license;
    public static Hardware        computer;
    public static UIStrings       strings;
    public static Stringer        strLst;
    public static Updater         update;

    public static Version         AppVer;
    public static Assembly        App;
    public static string          TitleInfo;
    public static string          AppDataPath;
    public static string          LicenseFilePath;
    public static string          TemporaryFilePath;
    public static string          RegPath;
    public static string          AppName;
    public static string          AppVersion;
    public static string          PostInfo;
    /// <summary>
    /// Registry value "Prt". An empty string marks a first run, and SetFunctionality then writes
    /// one through WritePrt.
    /// </summary>
    public static string          Prt;
    public static string          InstallFolder;

    public static string          WindowsUserName;
    public static string          AdeskUserName;
    public static string          AdeskUserId;
    public static bool            DiscoverUser;

    // functions ////////////////////////////////////////////////////////////

    public static Document doc()
    {
        // All three accessors go through commandData, so commandData must be assigned before any
        // of them is called.
        return commandData.Application.ActiveUIDocument.Document;
    }

    public static UIDocument uiDoc()
    {
        return commandData.Application.ActiveUIDocument;
    }

    public static UIApplication uiApp()
    {
        return commandData.Application.ActiveUIDocument.Application;
    }

    /// <summary>
    /// Needs InitGlobal to have run first, because it reads AppName and InstallFolder and fills
    /// view models that InitGlobal creates.
    /// </summary>
    public static void InitProject(MainWindow _MainWin)
    {
        // Runs first, so every DLL in this Revit version's libs folder is already in the process
        // before the objects below are created.
        LoadAssemblies(RevitVersion);
        MainWin = _MainWin;
        RegPath = AppName;
        UserName = Environment.UserName;
        HomeVM = new HomeViewModel();
        vmList = [HomeVM, OptionsVM, UpdateVM];

        // Read before LicenseInfo is built because it is passed to the constructor. The "" default
        // means no value has been written yet.
        Prt = Stringer.RegRead(RegPath, @"Prt", "");
        cts = new CancellationTokenSource();

        strings = new UIStrings ();
        computer = new Hardware(AppName);
        // The license is built from the file path and from the XML kept under the registry value
        // "Xml", which RecordXml writes.
        license = new LicenseInfo (computer, LicenseFilePath, LicenseXml(), AppName, Prt);
        
        strLst = new Stringer();
        PostInfo = "Revit " + RevitVersion;
        // Must come before LoadResource and the Topmost assignment, since it sets
        // VisualVM.selectedTheme and topMostIsChecked from saved values.
        RegistryReadAll();
        LoadResource(VisualVM.selectedTheme);
        TitleInfo = doc().Title + ".rvt";
        AdeskUserName = doc().Application.Username;
        AdeskUserId = doc().Application.LoginUserId;
        DiscoverUser = true;
        MainWin.DataContext = MainVM;
        MainWin.Title = AppTitle;
        MainWin.MinWidth = 600;
        MainWin.MinHeight = 500;
        MainWin.Topmost = VisualVM.topMostIsChecked;
        MainVM.updateVisibility = Visibility.Hidden;

        // Runs last, after the saved position and size are restored, so a window saved on a
        // monitor that is no longer present gets pulled back on screen.
        AdjustStartupPosition(MainWin);
    }

    // registry

    public static void RegistryReadAll()
    {
        // MainWindow

        MainWin.Top = Convert.ToDouble(Stringer.RegRead(RegPath, "WindowTop", "200"));
        MainWin.Left = Convert.ToDouble(Stringer.RegRead(RegPath, "WindowLeft", "200"));
        MainWin.Width = Convert.ToDouble(Stringer.RegRead(RegPath, "WindowWidth", "950"));
        MainWin.Height = Convert.ToDouble(Stringer.RegRead(RegPath, "WindowHeight", "750"));

        // VisualViewModel

        VisualVM.opacity = Stringer.RegRead(RegPath, "opacity", "90");
        VisualVM.selectedTheme = Stringer.RegRead(RegPath, "selectedTheme", "Dark");
        // Convert.ToBoolean accepts the "True"/"False" text that RegistryWriteAll stores via
        // bool.ToString().
        VisualVM.topMostIsChecked = Convert.ToBoolean(Stringer.RegRead(RegPath, "topMostIsChecked", "true"));

        // OptionsViewModel

        OptionsVM.file01 = Stringer.RegRead(RegPath, "file01", KnownFolders.GetPath(KnownFolder.Documents));
        // Path settings default to the user's Documents and Pictures folders.
        OptionsVM.folder01 = Stringer.RegRead(RegPath, "folder01", KnownFolders.GetPath(KnownFolder.Pictures));
        OptionsVM.check01IsChecked = Convert.ToBoolean(Stringer.RegRead(RegPath, "check01IsChecked", "false"));
        OptionsVM.radio01IsChecked = Convert.ToBoolean(Stringer.RegRead(RegPath, "radio01IsChecked", "false"));
        OptionsVM.radio02IsChecked = Convert.ToBoolean(Stringer.RegRead(RegPath, "radio02IsChecked", "false"));
    }

    /// <summary>
    /// Mirrors RegistryReadAll key for key. A key added to only one of the two is either never
    /// restored or never saved.
    /// </summary>
    public static void RegistryWriteAll()
    {
        // MainWindow
        Stringer.RegWrite(RegPath ,"WindowTop",  MainWin.Top.ToString());
        Stringer.RegWrite(RegPath , "WindowLeft", MainWin.Left.ToString());
        Stringer.RegWrite(RegPath , "WindowWidth", MainWin.Width.ToString());
        Stringer.RegWrite(RegPath , "WindowHeight", MainWin.Height.ToString());

        // VisualViewModel
        Stringer.RegWrite(RegPath , "selectedTheme", VisualVM.selectedTheme);
        Stringer.RegWrite(RegPath , "opacity", VisualVM.opacity);
        Stringer.RegWrite(RegPath ,"topMostIsChecked", VisualVM.topMostIsChecked.ToString());

        // OptionsViewModel
        Stringer.RegWrite(RegPath , "file01", OptionsVM.file01);
        Stringer.RegWrite(RegPath ,"folder01", OptionsVM.folder01);
        Stringer.RegWrite(RegPath ,"check01IsChecked", OptionsVM.check01IsChecked.ToString());
        Stringer.RegWrite(RegPath ,"radio01IsChecked", OptionsVM.radio01IsChecked.ToString());
        Stringer.RegWrite(RegPath ,"radio02IsChecked", OptionsVM.radio02IsChecked.ToString());
    }

    /// <summary>
    /// Creates every view model, so later code can assign their fields without null checks. AppName
    /// comes from the executing assembly's name and is reused as the registry path and the bundle
    /// folder name.
    /// </summary>
    public static void InitGlobal()
    {
        MainVM = new MainViewModel();
        TrialVM = new TrialViewModel();
        StatusVM = new StatusViewModel();
        VisualVM = new VisualViewModel ();
        UpdateVM = new UpdateViewModel();
        OptionsVM = new OptionsViewModel();
        StandardVM = new StandardViewModel();
        PurchaseVM = new PurchaseViewModel();
        FeedbackVM = new FeedbackViewModel();

        WindowsUserName = Environment.UserName;
        App = Assembly.GetExecutingAssembly();
        AppVer = App.GetName().Version;
        AppName = App.GetName().Name;
        AppVersion = $"{AppVer.Major}.{AppVer.Minor}.{AppVer.Build}";
        RegPath = AppName;
        // LoadAssemblies treats an empty value here as "not installed" and falls back to the
        // roaming AppData bundle path.
        InstallFolder = Stringer.RegReadInstallFolder(RegPath);
    }

    /// <summary>
    /// Declared async void, so callers cannot await it and the update check finishes after it
    /// returns. Status fields are first taken from the license, then overwritten by the license
    /// file's values when a file exists.
    /// </summary>
    public static async void SetFunctionality()
    {
        // status screen
        StatusVM.licenseStatus = license.status;
        StatusVM.licenseId = license.stamp ;
        StatusVM.licenseFunction = license.function;
        StatusVM.issueDate = license.issueDate;
        StatusVM.expiryDate = license.expiryDate;
        StatusVM.remaining = license.daysLeft;
        StatusVM.requestCode = computer.requestCode;

        if (license.existingLicenseFile != null)
        {
            // When a file is present, its Stamp replaces license.stamp as the displayed ID.
            StatusVM.licenseId = license.existingLicenseFile.Stamp;
            StatusVM.fullName = license.existingLicenseFile.UserName;
            StatusVM.organization = license.existingLicenseFile.Organization;
            StatusVM.emailAddress = license.existingLicenseFile.Email;
        }

        // Pages are enabled exactly when the license is valid.
        foreach (var vm in vmList)
            vm.GetType().GetProperty($"pageEnabled").SetValue(vm, license.valid);

        // Writes Prt once, only while the registry value is still empty.
        if (Prt == "")
        {
            WritePrt ();
        }

        //Update MainViewModel based on license validation result
        if ( license.valid )
        {
            // copy info to all viewmodels

            var userName = license.existingLicenseFile.UserName;
            // This branch reads existingLicenseFile directly and relies on it being set whenever
            // license.valid is true.
            var org      = license.existingLicenseFile.Organization;
            var email    = license.existingLicenseFile.Email;

            // copy to all vm's

            StatusVM.fullName = userName;
            TrialVM.fullName = userName;
            StandardVM.fullName = userName;
            PurchaseVM.cardHolderName = userName;

            StatusVM.organization = org;
            TrialVM.organization = org;
            StandardVM.organization = org;
            PurchaseVM.organization = org;

            StatusVM.emailAddress = email;
            TrialVM.emailAddress = email;
            StandardVM.emailAddress = email ;
            PurchaseVM.emailAddress = email;

            // Perform an asynchronous version check
            update = new Updater(AppName, AppVersion, url_version, license, PostInfo);
            await update.CheckNewVersion();

            // When a newer version exists, the title says so and the update page is filled and
            // shown; otherwise the title shows the document name.
            if (update.newVersionExists)
            {
                SetTitle("update available!");
                MainVM.updateVisibility = Visibility.Visible;
                UpdateVM.version = update.newVersion;
                UpdateVM.link = update.downloadUrl;
                UpdateVM.name = license.existingLicenseFile.UserName;
                UpdateVM.size = update.fileSize;
                UpdateVM.hash = update.newHash;
            }
            else
            {
                SetTitle(TitleInfo);
                MainVM.updateVisibility = Visibility.Hidden;
            }
        }
    }

    /// <summary>
    /// Races the POST against a three-second delay, while the client's own two-second timeout
    /// usually cancels first. That cancellation lands in the catch block. Every failure path calls
    /// SetUrlsOffline, so the url_ fields are always filled when this returns normally.
    /// </summary>
    public static async Task UrlManager()
    {
        using (HttpClient client = new())
        {
            client.Timeout = TimeSpan.FromSeconds(2);
            var values = new Dictionary<string, string>
            {
                { "appname", AppName }
            };

            try
            {
                var content = new FormUrlEncodedContent(values);
                var requestTask = client.PostAsync(url_primary, content);
                var timeoutTask = Task.Delay(TimeSpan.FromSeconds(3));
                var completedTask = await Task.WhenAny(requestTask, timeoutTask);

                // The delay finished first, so the built-in addresses are used and the pending
                // request is left unobserved.
                if (completedTask == timeoutTask)
                {
                    SetUrlsOffline();
                    return;
                }

                var response = await requestTask;
                var responseStream = await response.Content.ReadAsStreamAsync();

                using (StreamReader reader = new(responseStream))
                {
                    var xmlContent = await response.Content.ReadAsStringAsync();

                    // The reply must be XML whose root has one child element per URL name. A
                    // malformed reply throws and falls back to offline URLs.
                    SetUrlsOnline(XDocument.Parse(xmlContent));
                }
            }
            catch (Exception ex)
            {
                SetUrlsOffline();
            }
        }
    }

    /// <summary>
    /// A missing child element sets that field to null. Unlike the offline path, some URLs can be
    /// left unset here.
    /// </summary>
    private static void SetUrlsOnline (XDocument doc)
    {
        url_buy       = doc.Root.Element("buy")?.Value;
        url_try       = doc.Root.Element("try")?.Value;
        url_price     = doc.Root.Element("price")?.Value;
        url_payment   = doc.Root.Element("payment")?.Value;
        url_poster    = doc.Root.Element("poster")?.Value;
        url_checker   = doc.Root.Element("checker")?.Value;
        url_unlmted   = doc.Root.Element("unlimited")?.Value;
        url_version   = doc.Root.Element("version")?.Value;
        url_discovery = doc.Root.Element("discovery")?.Value;
        url_feedback  = doc.Root.Element("feedback")?.Value;
        url_charger   = doc.Root.Element("charger")?.Value;
    }

    /// <summary>
    /// Fallback for when the server is unreachable or its reply cannot be parsed; it sets every
    /// url_ field.
    /// </summary>
    private static void SetUrlsOffline()
    {
        url_buy       = "https://license-server.example/buy.php";
        url_try       = "https://license-server.example/index.php";
        url_price     = "https://license-server.example/price.php";
        url_payment   = "https://license-server.example/payment.php";
        url_poster    = "https://license-server.example/poster.php";
        url_checker   = "https://license-server.example/checker.php";
        url_unlmted   = "https://license-server.example/unlimited.php";
        url_version   = "https://license-server.example/versions.php";
        url_discovery = "https://license-server.example/discovery.php";
        url_feedback  = "https://license-server.example/feedback.php";
        url_charger   = "https://license-server.example/charger.php";
    }

    /// <summary>
    /// Appends Info after " - ". For example, "update available!" gives AppTitle + " - update
    /// available!". An empty string leaves the bare AppTitle; null passes the check and ends the
    /// title with " - ".
    /// </summary>
    public static void SetTitle(string Info)
    {
        if (Info != "")
            MainVM.title = AppTitle + " - " + Info;
        else
            MainVM.title = AppTitle;
    }

    /// <summary>
    /// Removes every merged dictionary before adding the new one, so only one theme is ever active.
    /// Theme "Dark" loads AppBase + "Theme/Velmenix.Dark.xaml". LoadComponent throws if no such
    /// resource exists.
    /// </summary>
    public static void LoadResource(string theme)
    {
        if (MainWin.Resources.MergedDictionaries.Count > 0)
        {
            var dictionaries = MainWin.Resources.MergedDictionaries;

            // The do-while is guarded by the Count check above, so RemoveAt(0) never runs on an
            // empty collection.
            do
            {
                dictionaries.RemoveAt(0);
            }
            while (dictionaries.Count > 0);
        }
       
        var dict = (ResourceDictionary) System.Windows.Application.LoadComponent(new Uri( AppBase + "Theme/Velmenix." + theme + ".xaml", UriKind.Relative ));

        MainWin.Resources.MergedDictionaries.Add(dict);
    }

    /// <summary>
    /// Loads every DLL in InstallFolder\Contents\&lt;version&gt;\libs. If that folder does not
    /// exist, nothing is loaded and no message is shown.
    /// </summary>
    public static void LoadAssemblies(string version)
    {
        AppDataPath = KnownFolders.GetPath(KnownFolder.AppDataRoaming);

        string DLLfolder;
        if (InstallFolder != "")
        {
            DLLfolder = Path.Combine(InstallFolder, "Contents", version, "libs");
        }
        else
        {
            // Also assigns InstallFolder itself, so later readers see the AppData bundle path.
            InstallFolder = Path.Combine(AppDataPath, @"Autodesk\ApplicationPlugins\" + AppName + ".bundle\\");
            DLLfolder = Path.Combine(InstallFolder, "Contents", version, "libs");
        }

        if (Directory.Exists(DLLfolder))
        {
            foreach (var DLL in Directory.GetFiles(DLLfolder, "*.dll"))
            {
                try
                {
                    // A DLL that fails to load is reported for about a second, and the loop
                    // continues with the remaining files.
                    Assembly.LoadFile(DLL);
                }
                catch (Exception ex)
                {
                    AcMessageBox.Show("Failed to load " + DLL + ": " + ex.Message, "Error", 1000);
                }
            }
        }
    }

    /// <summary>
    /// The license clock formatted as yyyyMMddHHmmss is a 14-digit number, which fits in a long. It
    /// is stored in base 36 under "Prt".
    /// </summary>
    public static void WritePrt()
    {
        var RegName = "Prt";
        var Content = Compress.ToBase36(long.Parse(license.Now.ToString("yyyyMMddHHmmss", CultureInfo.InvariantCulture)), 36);
        Stringer.RegWrite(RegPath, RegName, Content);
    }

    /// <summary>
    /// RecordXml and LicenseXml share the registry value "Xml". Whatever is recorded here is what
    /// InitProject and CreateActivateNewTrial rebuild the license from.
    /// </summary>
    public static void RecordXml(string xmlContent)
    {
        var RegName = "Xml";
        var Content = xmlContent;
        Stringer.RegWrite(RegPath, RegName, Content);
    }

    public static string LicenseXml()
    {
        var RegName = "Xml";
        var Content = "";
        return Stringer.RegRead(RegPath, RegName, Content);
    }

    /// <summary>
    /// Disposes the old source before replacing it, so tokens taken from the old one are no longer
    /// backed by a live source.
    /// </summary>
    public static void NewCts ()
    {
        cts?.Dispose();
        cts = new CancellationTokenSource();
    }

    /// <summary>
    /// Recenters only when the window lies entirely outside the virtual screen; partly visible
    /// windows are left as they are. Example: virtual screen Left 0, Width 1920, window Left 2500
    /// puts it off-screen; with a 1920-wide work area and a 950-wide window, Left becomes 0 + (1920
    /// - 950) / 2 = 485.
    /// </summary>
    public static void AdjustStartupPosition(Window window)
    {
        // Get the virtual screen size and position.
        double virtualScreenLeft = SystemParameters.VirtualScreenLeft;
        double virtualScreenTop = SystemParameters.VirtualScreenTop;
        double virtualScreenWidth = SystemParameters.VirtualScreenWidth;
        double virtualScreenHeight = SystemParameters.VirtualScreenHeight;

        double windowRight = window.Left + window.Width;
        double windowBottom = window.Top + window.Height;

        // Check if the window is out of bounds.
        if (window.Left > virtualScreenLeft + virtualScreenWidth ||
            window.Top > virtualScreenTop + virtualScreenHeight ||
            windowRight < virtualScreenLeft || windowBottom < virtualScreenTop)
        {
            double workingWidth = SystemParameters.WorkArea.Width;
            double workingHeight = SystemParameters.WorkArea.Height;

            window.Left = SystemParameters.WorkArea.Left + ((workingWidth - window.Width) / 2);
            window.Top = SystemParameters.WorkArea.Top + ((workingHeight - window.Height) / 2);
        }
    }

    /// <summary>
    /// Acts only when the status text exactly matches "License file not found. ", trailing space
    /// included, or when the license is invalid. A valid license skips straight to SetFunctionality
    /// in the finally block. Both branches go on to check the server copy, its expiry, and then the
    /// unlimited option.
    /// </summary>
    public static async Task LicenseManager()
    {
        try
        {
            if (license.status == "License file not found. ")
            {
                // Also stores the server's license payload in existingLicenseContent for the steps
                // that follow.
                existOnServer = await CheckLicenseOnServer();
                if (!existOnServer)
                {
                    SwitchToTrialTab();
                    return;
                }
                else if (existOnServer)
                {
                    // As a side effect, this replaces license with the server copy and records its
                    // XML, even when that copy turns out to be expired.
                    existingLicenseExpired = IsExistingLicenseExpired();
                    if (!existingLicenseExpired)
                    {
                        DownloadActivateExisting();
                        return;
                    }
                    else if (existingLicenseExpired)
                    {
                        // Uses the organization from the server copy that IsExistingLicenseExpired
                        // has just loaded.
                        hasUnlimitedOption = await CheckUnlimitedOption();
                        if (!hasUnlimitedOption)
                        {
                            SwitchToPurchaseTab();
                        }
                        else if (hasUnlimitedOption)
                        {
                            await CreateActivateNewStandard();
                            return;
                        }
                    }
                }
            }
            else if (!license.valid)
            {
                // A license file exists locally but is not valid. Without a server copy, this path
                // goes directly to the unlimited-option check.
                existOnServer = await CheckLicenseOnServer();
                if (!existOnServer)
                {
                    hasUnlimitedOption = await CheckUnlimitedOption();
                    if (!hasUnlimitedOption)
                    {
                        SwitchToPurchaseTab();
                        return;
                    }
                    else if (hasUnlimitedOption)
                    {
                        await CreateActivateNewStandard();
                        return;
                    }
                }
                else if (existOnServer)
                {
                    existingLicenseExpired = IsExistingLicenseExpired();
                    if (!existingLicenseExpired)
                    {
                        DownloadActivateExisting();
                        return;
                    }
                    else if (existingLicenseExpired)
                    {
                        hasUnlimitedOption = await CheckUnlimitedOption();
                        if (!hasUnlimitedOption)
                        {
                            SwitchToPurchaseTab();
                            return;
                        }
                        else if (hasUnlimitedOption)
                        {
                            await CreateActivateNewStandard();
                            return;
                        }
                    }
                }
            }
        }
        catch (Exception e)
        {
            // Any failure, such as an unparseable expiry date or a missing license file object, is
            // shown for about four seconds before the finally block runs.
            AcMessageBox.Show(e.ToString(), "Warning!", 4000);
        }
        finally
        {
            // Runs on every path, so the UI always reflects whatever license object the steps
            // above left in place.
            SetFunctionality();
        }
    }

    /// <summary>
    /// Declared async void, so LicenseManager's finally block runs before discovery and trial
    /// activation finish. CreateActivateNewTrial therefore calls SetFunctionality again itself when
    /// it succeeds.
    /// </summary>
    private static async void SwitchToTrialTab()
    {
        if (DiscoverUser)
        {
            string[] userDetails = await Discovery(WindowsUserName, AdeskUserName, AdeskUserId);

            TrialVM.fullName = userDetails[0];
            TrialVM.emailAddress = userDetails[1];
            TrialVM.organization = userDetails[2];

            // Tab 0 is selected on success. On failure, tab 1 is selected and the trial web page
            // is opened.
            bool hasActivated = await CreateActivateNewTrial();
            if (hasActivated)
                SwitchToTab(0);
            else
            {
                SwitchToTab(1);
                OpenTrialWebPage();
            }
        }
        else
            SwitchToTab(1);
    }

    /// <summary>
    /// Tab index 3 of the License page's inner tabs.
    /// </summary>
    private static void SwitchToPurchaseTab()
    {
        SwitchToTab(3);
    }

    /// <summary>
    /// Any failure in showing the message or starting the browser is ignored.
    /// </summary>
    private static void OpenTrialWebPage()
    {
        try
        {
            MessageBox.Show("Get Free Trial License.", "Activate first.");
            System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo(TrialVM.linker()) { UseShellExecute = true });
        }
        catch { }
    }

    /// <summary>
    /// Selects the outer tab whose header is "License", then the inner tab. If no such header
    /// exists, IndexOf(null) returns -1 and the outer control is left with no selection. The title
    /// then shows the license status text.
    /// </summary>
    private static void SwitchToTab(int tabIndex)
    {
        MainVM.MainTabs = (TabControl)MainWin.FindName("MainTabs");
        TabItem tabItem = MainVM.MainTabs.Items.OfType<TabItem>().FirstOrDefault(t => t.Header.ToString() == @"License");
        MainVM.MainTabs.SelectedIndex = MainVM.MainTabs.Items.IndexOf(tabItem);
        License.Tabs.SelectedIndex = tabIndex;
        SetTitle(license.status);
    }

    /// <summary>
    /// Posts only the Autodesk login ID to url_discovery, with a one-second timeout. It returns
    /// {userName, email, organization}, and organization is always " - ". A failed request leaves
    /// userName and email empty.
    /// </summary>
    private static async Task<string[]> Discovery(string _windowsUserName, string _adeskUserName, string _adeskUserId)
    {
        string userName = "";
        string email = "";
        string organization = " - ";

        using (HttpClient client = new())
        {
            client.Timeout = TimeSpan.FromSeconds(1);

            var values = new Dictionary<string, string>
            {
                { "custom", _adeskUserId }
            };

            try
            {
                var content = new FormUrlEncodedContent(values);
                var response = await client.PostAsync(url_discovery, content);
                var responseStream = await response.Content.ReadAsStreamAsync();

                using (StreamReader reader = new(responseStream))
                {
                    var xmlContent = await response.Content.ReadAsStringAsync();
                    XDocument xmlDocument = XDocument.Parse(xmlContent);

                    string firstName = xmlDocument.Root.Element("first_name")?.Value;
                    string lastName = xmlDocument.Root.Element("last_name")?.Value;
                    userName = xmlDocument.Root.Element("user_name")?.Value ?? "";
                    // A reply without this element yields a single space. A failed request leaves
                    // the email as "".
                    email = xmlDocument.Root.Element("buyer_adsk_account")?.Value ?? " ";
                }
            }
            catch (Exception ex)
            {

            }
        }

        // Fallback order is the server's user name, then the Autodesk user name, then the Windows
        // user name.
        if (string.IsNullOrEmpty(userName))
        {
            userName = string.IsNullOrEmpty(_adeskUserName) ? _windowsUserName : _adeskUserName;
        }

        return [userName, email, organization];
    }

    /// <summary>
    /// Builds the license from the server payload with an empty file path and records its XML,
    /// repeating what IsExistingLicenseExpired has already done.
    /// </summary>
    private static void DownloadActivateExisting()
    {
        license = new LicenseInfo(computer, "", existingLicenseContent, AppName, Prt);
        RecordXml(existingLicenseContent);
    }

    /// <summary>
    /// The reply is a three-character code followed by a payload: "402&lt;xml&gt;" gives main "402"
    /// and sub the license XML. A null reply gives main "" and returns false. A reply shorter than
    /// three characters throws inside Substring and returns false from the catch block.
    /// </summary>
    private static async Task<bool> CreateActivateNewTrial()
    {
        try
        {
            var postData = new Dictionary<string, string>
            {
                { "app", TrialVM.applicationName },
                { "req", TrialVM.requestCode },
                { "nam", TrialVM.fullName },
                { "org", TrialVM.organization },
                { "eml", TrialVM.emailAddress },
                { "chk", TrialVM.checker }
            };

            var postResult = await PostAsyncQuery(url_poster, postData);

            string main = postResult?.Substring(0, 3) ?? "";
            string sub = postResult?.Substring(3) ?? "";

            if (main == "402")
            {
                license = new LicenseInfo(computer, "", sub, AppName, Prt);
                RecordXml(sub);
                // Rebuilds the license from LicenseFilePath and the XML just recorded, the same
                // way InitProject does at start-up.
                license = new LicenseInfo(computer, LicenseFilePath, LicenseXml(), AppName, Prt);
                SetFunctionality();
                return true;
            }
        }
        catch
        {
            return false;
        }
        return false;
    }

    /// <summary>
    /// Uses the request code and user details from the current license file. Only the reply code
    /// "403" installs and records the new license; every exception, including one from a null
    /// reply, is swallowed.
    /// </summary>
    private static async Task CreateActivateNewStandard()
    {
        try
        {
            var postData = new Dictionary<string, string>();
            postData = new Dictionary<string, string>
            {
                { "app", license.application },
                { "req", license.existingLicenseFile.RequestCode },
                { "nam", license.existingLicenseFile.UserName },
                { "org", license.existingLicenseFile.Organization },
                { "eml", license.existingLicenseFile.Email },
                { "chk", StandardVM.checker }
            };
            var postResult = await PostAsyncQuery(url_poster, postData);

            string main = postResult.Substring(0, 3);
            string sub = postResult.Substring(3);

            if (main == "403")
            {
                license = new LicenseInfo(computer, "", sub, AppName, Prt);
                RecordXml(sub);
            }
        }
        catch
        {
        }
    }

    /// <summary>
    /// True only when the reply is exactly "1". A timeout or error gives null, which compares
    /// false.
    /// </summary>
    private static async Task<bool> CheckUnlimitedOption()
    {
        var postData = new Dictionary<string, string>();
        postData = new Dictionary<string, string> { { "app", license.application }, { "org", license.existingLicenseFile.Organization } };
        return await PostAsyncQuery(url_unlmted, postData) == "1";
    }
    /// <summary>
    /// Reply codes "302" and "303" both count as found. existingLicenseContent is overwritten with
    /// the reply's payload even when the result is false.
    /// </summary>
    private static async Task<bool> CheckLicenseOnServer()
    {
        try
        {
            var postData = new Dictionary<string, string>();
            postData = new Dictionary<string, string>
            {
                { "app", license.application },
                { "req", license.PC.requestCode },
                { "chk", TrialVM.checker }
            };
            var postResult = await PostAsyncQuery(url_checker, postData);

            string main = postResult?.Substring(0, 3);
            existingLicenseContent = postResult?.Substring(3);

            if (main == "302")
                return true;
            if (main == "303")
                return true;
        }
        catch (Exception e)
        {
            return false;
        }

        return false;
    }

    /// <summary>
    /// Expiry text must match "dd.MM.yyyy HH:mm:ss", or ParseExact throws into LicenseManager's
    /// catch block. The comparison uses local time, so an expiry equal to the current moment is not
    /// yet expired.
    /// </summary>
    private static bool IsExistingLicenseExpired()
    {
        license = new LicenseInfo(computer, "", existingLicenseContent, AppName, Prt);
        RecordXml(existingLicenseContent);

        return DateTime.ParseExact(license.expiryDate, "dd.MM.yyyy HH:mm:ss", CultureInfo.InvariantCulture) < DateTime.Now;
    }

    /// <summary>
    /// Returns null when the three-second delay wins or the request throws, including on the
    /// client's two-second timeout. Otherwise it returns the response body without checking the
    /// HTTP status code, and callers interpret that text themselves.
    /// </summary>
    public static async Task<string> PostAsyncQuery(string url, Dictionary<string, string> values)
    {
        using (HttpClient client = new())
        {
            client.Timeout = TimeSpan.FromSeconds(2);
            var content = new FormUrlEncodedContent(values);
            try
            {
                var requestTask = client.PostAsync(url, content);
                var timeoutTask = Task.Delay(TimeSpan.FromSeconds(3));
                var completedTask = await Task.WhenAny(requestTask, timeoutTask);

                return completedTask == timeoutTask ? null : await (await requestTask).Content.ReadAsStringAsync();
            }
            catch (Exception ex)
            {
                return null;
            }
        }
    }
}
