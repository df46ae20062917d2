/*
 * Fits a 3D view's section box around the current Revit selection as an external event, or
 * switches the section box off when Deactivate is set. It works only in an active 3D view. The box
 * is the union of every selected element's model bounding box, widened by PaddingFt on each side.
 * Expected refusals come back through SectionBoxComplete with false and a message, and exceptions
 * through SectionBoxFailed.
 */
using System;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;

namespace velmenix.qse
{
    public class QseSectionBoxEventHandler : IExternalEventHandler
    {
        public event Action<bool, string> SectionBoxComplete;
        public event Action<Exception> SectionBoxFailed;

        public string GetName() => "QseSectionBox";

        // Set to true before raising the event to ask for a deactivation
        public bool Deactivate { get; set; } = false;

        // Padding (feet) added around the bounding box
        private const double PaddingFt = 1.0;

        public void Execute(UIApplication app)
        {
            try
            {
                UIDocument uiDoc = app.ActiveUIDocument;
                if (uiDoc == null)
                {
                    SectionBoxComplete?.Invoke(false, "No active document.");
                    return;
                }

                // Section box requires a 3D view
                View3D view3D = uiDoc.ActiveView as View3D;
                if (view3D == null)
                {
                    SectionBoxComplete?.Invoke(false,
                        "Section Box requires an active 3D view. " +
                        "Please switch to a 3D view and try again.");
                    return;
                }

                Document doc = uiDoc.Document;

                // Deactivate is checked after the 3D-view test, so turning the box off from a
                // non-3D view reports failure. The flag is not reset here.
                if (Deactivate)
                {
                    using (Transaction t = new Transaction(doc,
                               "QSE – Remove Section Box"))
                    {
                        t.Start();
                        view3D.IsSectionBoxActive = false;
                        t.Commit();
                    }
                    SectionBoxComplete?.Invoke(true,
                        "Section box removed — view restored to normal.");
                    return;
                }

                // Compute union bounding box of selected elements
                var selIds = uiDoc.Selection.GetElementIds();

                if (selIds.Count == 0)
                {
                    SectionBoxComplete?.Invoke(false,
                        "Nothing selected — run Select first, then Section Box.");
                    return;
                }

                // Starting at opposite extremes lets the first bounding box found replace all six
                // values.
                double minX = double.MaxValue, minY = double.MaxValue, minZ = double.MaxValue;
                double maxX = double.MinValue, maxY = double.MinValue, maxZ = double.MinValue;
                bool anyBBox = false;

                foreach (var id in selIds)
                {
                    Element el = doc.GetElement(id);
                    if (el == null) continue;

                    // A null view argument requests the element's model-space box. Ids with no
                    // element, and elements without a box, are skipped rather than failing the
                    // whole run.
                    BoundingBoxXYZ bb = el.get_BoundingBox(null);
                    if (bb == null) continue;

                    if (bb.Min.X < minX) minX = bb.Min.X;
                    if (bb.Min.Y < minY) minY = bb.Min.Y;
                    if (bb.Min.Z < minZ) minZ = bb.Min.Z;
                    if (bb.Max.X > maxX) maxX = bb.Max.X;
                    if (bb.Max.Y > maxY) maxY = bb.Max.Y;
                    if (bb.Max.Z > maxZ) maxZ = bb.Max.Z;
                    anyBBox = true;
                }

                // Fails only when every selected element was skipped.
                if (!anyBBox)
                {
                    SectionBoxComplete?.Invoke(false,
                        "Could not compute a bounding box for the selected elements.");
                    return;
                }

                // For example, boxes spanning x 0–10 and x 5–20 give x −1 to 21 after the 1 ft
                // padding, since Revit's internal length unit is feet.
                BoundingBoxXYZ sectionBox = new BoundingBoxXYZ
                {
                    Min = new XYZ(minX - PaddingFt, minY - PaddingFt, minZ - PaddingFt),
                    Max = new XYZ(maxX + PaddingFt, maxY + PaddingFt, maxZ + PaddingFt)
                };

                using (Transaction t = new Transaction(doc, "QSE – Set Section Box"))
                {
                    t.Start();
                    // The box is activated and then sized inside one transaction, so both changes
                    // form a single undo step.
                    view3D.IsSectionBoxActive = true;
                    view3D.SetSectionBox(sectionBox);
                    t.Commit();
                }

                // The count is of selected ids, including any that were skipped for lacking a box.
                SectionBoxComplete?.Invoke(true,
                    $"Section box set around {selIds.Count} element(s).");
            }
            catch (Exception ex)
            {
                SectionBoxFailed?.Invoke(ex);
            }
        }
    }
}
