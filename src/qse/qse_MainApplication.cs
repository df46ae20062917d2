/*
 * Registers the add-in's ribbon button at Revit startup and implements the command behind it. The
 * command refuses family documents and brings an already open window to the front instead of
 * building a second one. Otherwise it creates the external events and handlers, sets up the global
 * state and main window, and hands everything to the home view model before showing the window. A
 * ViewActivated subscription keeps the window title in step with the active document.
 */
using Autodesk.Revit.Attributes;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using Autodesk.Revit.UI.Events;
using System;
using System.Windows.Media.Imaging;


namespace velmenix.qse
{
    // ── Application: ribbon registration ────────────────────────────────────
    public class Application : IExternalApplication
    {
        public Autodesk.Revit.UI.Result OnStartup(UIControlledApplication application)
        {
            // The tab may already exist when another add-in of the same vendor created it.
            try { application.CreateRibbonTab(Glb.TabName); }
            catch (Exception) { }

            RibbonPanel panel = application.CreateRibbonPanel(Glb.TabName, Glb.PanelName);
            // The button runs the class named by Glb.CommandClassName, loaded from the assembly
            // that holds Main.
            var button = new PushButtonData(Glb.ButtonName, Glb.ButtonText,
                typeof(Main).Assembly.Location, Glb.CommandClassName)
            {
                ToolTip = Glb.ButtonTtip,
                Image = new BitmapImage(new Uri(Glb.ButtonIcon)),
                LargeImage = new BitmapImage(new Uri(Glb.ButtonImage))
            };
            panel.AddItem(button);
            return Autodesk.Revit.UI.Result.Succeeded;
        }

        public Autodesk.Revit.UI.Result OnShutdown(UIControlledApplication application)
        {
            return Autodesk.Revit.UI.Result.Succeeded;
        }
    }

    // ── Main: IExternalCommand entry point ──────────────────────────────────
    [Transaction(TransactionMode.Manual)]
    public class Main : IExternalCommand
    {
        public static MainWindow MainWin;

        [STAThread]
        public Autodesk.Revit.UI.Result Execute(
            ExternalCommandData commandData,
            ref string message,
            ElementSet elements)
        {
            // Global state is refreshed on every run, even when the window is already open, so
            // later Glb calls use this invocation's application.
            Glb.commandData = commandData;
            Glb.RevitApp = commandData.Application.Application;
            Glb.RevitVersion = Glb.RevitApp?.VersionNumber;

            // The != false test is true both when there is no active document (null) and in a
            // family document. Only the family case shows a message, which is given a timeout.
            if (Glb.uiDoc()?.Document.IsFamilyDocument != false)
            {
                if (Glb.uiDoc() != null)
                    AcMessageBox.Show(
                        "QSE cannot be run in a family document. " +
                        "Please switch to a project document.",
                        "Not Supported in Family Document", 6000);
                return Autodesk.Revit.UI.Result.Succeeded;
            }

            // A window counts as alive only while it is loaded; a closed window fails IsLoaded, so
            // a fresh one is built.
            bool isAlive = Glb.MainWin != null && Glb.MainWin.IsLoaded;
            if (isAlive)
            {
                if (Glb.MainWin.WindowState == System.Windows.WindowState.Minimized)
                    Glb.MainWin.WindowState = System.Windows.WindowState.Normal;
                Glb.MainWin.Activate();
                return Autodesk.Revit.UI.Result.Succeeded;
            }

            try
            {
                var (collectEvt, filterEvt, paramNamesEvt, paramValuesEvt, clearSelEvt,
                     isolateEvt, sectionBoxEvt,
                     collectHandler, filterHandler, paramNamesHandler, paramValuesHandler,
                    clearSelHandler, isolateHandler, sectionBoxHandler) = QseEventFactory.Create();

                // Globals are initialised before the window is built, and the engine is wired up
                // before Show, so the window never appears without its events.
                Glb.InitGlobal();

                Glb.MainWin = new MainWindow();

                Glb.HomeVM.InitEngine(
                    collectEvt,
                    filterEvt,
                    paramNamesEvt,
                    paramValuesEvt,
                    clearSelEvt,
                    isolateEvt,
                    sectionBoxEvt,
                    collectHandler,
                    filterHandler,
                    paramNamesHandler,
                    paramValuesHandler,
                    clearSelHandler,
                    isolateHandler,
                    sectionBoxHandler
                );

                Glb.MainWin.Show();

                // Subscribed only when a new window is built, so refocusing an existing window
                // adds no second handler; the one a closed window left is removed first.
                commandData.Application.ViewActivated -= OnViewActivated;
                commandData.Application.ViewActivated += OnViewActivated;
            }
            catch (Exception ex)
            {
                // Startup errors are shown to the user, but the command still returns Succeeded.
                System.Windows.MessageBox.Show(ex.ToString(), "QSE – Startup Error");
            }

            return Autodesk.Revit.UI.Result.Succeeded;
        }

        /// <summary>
        /// Runs on every view change in Revit. Any exception, such as one from a null document, is
        /// swallowed so the event never disrupts Revit.
        /// </summary>
        private static void OnViewActivated(object sender, ViewActivatedEventArgs e)
        {
            try
            {
                Document doc = Glb.doc();
                Glb.SetTitle(doc.Title + ".rvt");
            }
            catch { }
        }
    }

    public static class Extensions
    {
        /// <summary>
        /// Returns the id's IntegerValue, widened to long.
        /// </summary>
        public static long GetValue(this ElementId elementId)
        {
            return elementId.IntegerValue;
        }
    }
}
