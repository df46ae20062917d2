/*
 * Lists the parameter names available for one category, as an external event, using the category
 * and element ids placed in Request before raising it. Unlike the value loader, it passes the
 * result straight to ParamNamesLoaded and writes nothing into the collect handler's store. Errors
 * and a missing document go to ParamNamesFailed with the category name.
 */
using System;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;

namespace velmenix.qse
{
    public sealed class ParamNamesRequest
    {
        public string CategoryName { get; set; }
        public System.Collections.Generic.List<ElementId> ElementIds { get; set; }
    }

    public sealed class QseLoadParamNamesEventHandler : IExternalEventHandler
    {
        private readonly QseCollectEventHandler _collectHandler;
        public ParamNamesRequest Request { get; set; } = new ParamNamesRequest();
        public event Action<QseParameterNamesScan> ParamNamesLoaded;
        public event Action<string, Exception> ParamNamesFailed;

        public QseLoadParamNamesEventHandler(QseCollectEventHandler collectHandler)
        {
            _collectHandler = collectHandler
                ?? throw new ArgumentNullException(nameof(collectHandler));
        }

        public string GetName() => "QSE – Load Parameter Names";

        public void Execute(UIApplication uiapp)
        {
            // Captured before the try so the failure event still has a name; a null Request or
            // name becomes "(unknown)".
            string cat = Request?.CategoryName ?? "(unknown)";
            try
            {
                Document doc = uiapp.ActiveUIDocument?.Document;
                if (doc == null)
                {
                    ParamNamesFailed?.Invoke(cat, new InvalidOperationException("No active document."));
                    return;
                }

                var result = new DataCollector().CollectParameterNames(doc, cat, Request.ElementIds);
                ParamNamesLoaded?.Invoke(result);
            }
            catch (Exception ex)
            {
                ParamNamesFailed?.Invoke(cat, ex);
            }
        }
    }
}
