/*
 * Loads the full detail of one category as a Revit external event; callers fill Request with a
 * category name and element ids, then raise the event. The collected detail is merged into the
 * collect handler's shared store before ExpandComplete fires, so listeners see the store already
 * updated. Any failure, including a missing active document, goes to ExpandFailed along with the
 * category name.
 */
using System;
using System.Collections.Generic;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;

namespace velmenix.qse
{
    public sealed class ExpandRequest
    {
        public string CategoryName { get; set; }
        public List<ElementId> ElementIds { get; set; }
    }

    public sealed class QseExpandEventHandler : IExternalEventHandler
    {
        private readonly QseCollectEventHandler _collectHandler;
        public ExpandRequest Request { get; set; } = new ExpandRequest();
        public event Action<QseCategoryDetail> ExpandComplete;
        public event Action<string, Exception> ExpandFailed;

        public QseExpandEventHandler(QseCollectEventHandler collectHandler)
        {
            _collectHandler = collectHandler
                ?? throw new ArgumentNullException(nameof(collectHandler));
        }

        public string GetName() => "QSE – Expand Category (legacy)";

        public void Execute(UIApplication uiapp)
        {
            // Read before the try so that failure reports still carry a name; a null Request or
            // name is reported as "(unknown)".
            string cat = Request?.CategoryName ?? "(unknown)";
            try
            {
                Document doc = uiapp.ActiveUIDocument?.Document;
                if (doc == null)
                {
                    ExpandFailed?.Invoke(cat,
                        new InvalidOperationException("No active document."));
                    return;
                }

                var detail = new DataCollector()
                    .CollectCategoryDetail(doc, cat, Request.ElementIds);

                _collectHandler.DataStore.MergeCategoryDetail(detail);

                ExpandComplete?.Invoke(detail);
            }
            catch (Exception ex)
            {
                ExpandFailed?.Invoke(cat, ex);
            }
        }
    }
}
