using System.Collections.Generic;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;

namespace velmenix.qse
{
    public sealed class SelectionResult
    {
        public bool Success { get; set; }
        public string Message { get; set; }
    }

    /// <summary>
    /// Hands the filter result to Revit: sets the selection and shows the selected elements.
    /// </summary>
    public sealed class ViewSwitcher
    {
        public SelectionResult SelectAndShow(UIApplication uiapp, ICollection<ElementId> ids)
        {
            UIDocument uiDoc = uiapp?.ActiveUIDocument;
            if (uiDoc == null)
                return new SelectionResult { Success = false, Message = "No active document." };

            // An empty set clears Revit's selection.
            uiDoc.Selection.SetElementIds(ids);
            if (ids.Count == 0)
                return new SelectionResult { Success = false, Message = "No elements match the checked values." };

            uiDoc.ShowElements(ids);
            return new SelectionResult { Success = true, Message = $"{ids.Count} element(s) selected." };
        }
    }
}
