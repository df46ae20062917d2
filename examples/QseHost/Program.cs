// The host's part of QSE: what Revit does for the add-in, and no more. It builds a small model in
// the Revit API stand-in, registers the ribbon button, runs the QSE command as the button would,
// and runs the WPF dispatcher until the QSE window closes. The window needs Windows (WPF).
using System;
using System.Windows;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;

internal static class Program
{
    [STAThread]
    private static void Main()
    {
        var revit = new Autodesk.Revit.ApplicationServices.Application
        {
            VersionNumber = "2024",
            Username = Environment.UserName,
            LoginUserId = ""
        };
        var doc = new Document("Sample Project", revit);
        var level = doc.Add(new Element { Name = "Level 1" });
        var wallType = doc.Add(new ElementType { Name = "Generic - 200mm" });
        var doorType = doc.Add(new ElementType { Name = "Single 915 x 2134mm" });
        var walls = new Category(BuiltInCategory.OST_Walls, "Walls");
        var doors = new Category(BuiltInCategory.OST_Doors, "Doors");

        for (int i = 0; i < 4; i++)
        {
            doc.Add(new Element
            {
                Name = "Basic Wall",
                Category = walls,
                TypeId = wallType.Id,
                BoundingBox = new BoundingBoxXYZ { Min = new XYZ(i * 10, 0, 0), Max = new XYZ(i * 10 + 10, 0.7, 10) }
            })
                .AddParameter("Base Constraint", level.Id)
                .AddParameter("Length", 10.0)
                .AddParameter("Comments", i % 2 == 0 ? "External" : "Internal");
        }
        for (int i = 0; i < 2; i++)
        {
            doc.Add(new FamilyInstance { Name = "Door", Category = doors, TypeId = doorType.Id })
                .AddParameter("Level", level.Id)
                .AddParameter("Mark", "D" + (i + 1));
        }
        var view = doc.Add(new View3D { Name = "{3D}" });

        var uiApp = new UIApplication(revit) { ActiveUIDocument = new UIDocument(doc) };
        uiApp.ActiveUIDocument.ActiveView = view;

        var wpf = new System.Windows.Application { ShutdownMode = ShutdownMode.OnExplicitShutdown };
        new velmenix.qse.Application().OnStartup(new UIControlledApplication());

        string message = "";
        new velmenix.qse.Main().Execute(new ExternalCommandData(uiApp), ref message, new ElementSet());
        if (velmenix.Glb.MainWin?.IsVisible != true) return;
        velmenix.Glb.MainWin.Closed += (s, e) => wpf.Shutdown();
        wpf.Run();
    }
}
