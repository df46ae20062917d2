/*
 * Temporarily isolates the current Revit selection in the active view, or turns temporary
 * hide/isolate off again when Deactivate is set, as an external event. Expected outcomes, such as
 * no document or nothing selected, come back through IsolateComplete with a success flag and a
 * message. Exceptions go to IsolateFailed.
 */
using System;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;

namespace velmenix.qse
{
    public class QseIsolateEventHandler : IExternalEventHandler
    {
        public event Action<bool, string> IsolateComplete;
        public event Action<Exception> IsolateFailed;

        public string GetName() => "QseIsolate";

        // Set to true before raising the event to ask for a deactivation
        public bool Deactivate { get; set; } = false;

        public void Execute(UIApplication app)
        {
            try
            {
                UIDocument uiDoc = app.ActiveUIDocument;
                if (uiDoc == null)
                {
                    IsolateComplete?.Invoke(false, "No active document.");
                    return;
                }

                Document doc = uiDoc.Document;
                View view = uiDoc.ActiveView;

                // Deactivate is not reset here, so it stays in force for every later raise until
                // the caller sets it back to false.
                if (Deactivate)
                {
                    // Changing the view's temporary mode needs an open transaction; the using
                    // block disposes of it even if Start or Commit throws.
                    using (Transaction t = new Transaction(doc, "QSE – Reset Isolation"))
                    {
                        t.Start();
                        view.DisableTemporaryViewMode(
                            TemporaryViewMode.TemporaryHideIsolate);
                        t.Commit();
                    }
                    IsolateComplete?.Invoke(true,
                        "Isolation cleared — view restored to normal.");
                    return;
                }

                // Use the current Revit selection as the isolation target
                var selIds = uiDoc.Selection.GetElementIds();

                // Isolation works from whatever Revit has selected right now, so an empty
                // selection reports failure without opening a transaction.
                if (selIds.Count == 0)
                {
                    IsolateComplete?.Invoke(false,
                        "Nothing selected — run Select first, then Isolate.");
                    return;
                }

                using (Transaction t = new Transaction(doc, "QSE – Isolate Elements"))
                {
                    t.Start();
                    view.IsolateElementsTemporary(selIds);
                    t.Commit();
                }

                IsolateComplete?.Invoke(true,
                    $"{selIds.Count} element(s) isolated in the active view.");
            }
            catch (Exception ex)
            {
                IsolateFailed?.Invoke(ex);
            }
        }
    }
}
