/*
 * Clears the active document's selection when Revit runs this external event, then raises
 * ClearComplete whether or not the clear threw, so listeners always hear back.
 */
using System;
using System.Collections.Generic;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;

namespace velmenix.qse
{
    public sealed class QseClearSelectionEventHandler : IExternalEventHandler
    {
        public event Action ClearComplete;

        public string GetName() => "QSE – Clear Selection";

        public void Execute(UIApplication uiapp)
        {
            try
            {
                uiapp.ActiveUIDocument?.Selection.SetElementIds(
                    new List<ElementId>());
            }
            catch (Exception) { }

            ClearComplete?.Invoke();
        }
    }
}
