/*
 * Collects, as an external event, the distinct values of one parameter in one category, each
 * mapped to the element ids that hold it. The map is merged into the collect handler's shared
 * store, which is what the filter handler needs before it can run, and is then passed to
 * ParamValuesLoaded. Failures report the category and parameter names to ParamValuesFailed.
 */
using System;
using System.Collections.Generic;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;

namespace velmenix.qse
{
    public sealed class ParamValuesRequest
    {
        public string CategoryName { get; set; }
        public string ParameterName { get; set; }
        public List<ElementId> ElementIds { get; set; }
    }


    public sealed class QseLoadParamValuesEventHandler : IExternalEventHandler
    {
        private readonly QseCollectEventHandler _collectHandler;
        public ParamValuesRequest Request { get; set; } = new ParamValuesRequest();
        public event Action<string, string, Dictionary<string, List<ElementId>>> ParamValuesLoaded;
        public event Action<string, string, Exception> ParamValuesFailed;

        public QseLoadParamValuesEventHandler(QseCollectEventHandler collectHandler)
        {
            _collectHandler = collectHandler
                ?? throw new ArgumentNullException(nameof(collectHandler));
        }

        public string GetName() => "QSE – Load Parameter Values";

        public void Execute(UIApplication uiapp)
        {
            string cat = Request?.CategoryName ?? "(unknown)";
            string p = Request?.ParameterName ?? "(unknown)";
            try
            {
                Document doc = uiapp.ActiveUIDocument?.Document;
                if (doc == null)
                {
                    ParamValuesFailed?.Invoke(cat, p, new InvalidOperationException("No active document."));
                    return;
                }

                var values = new DataCollector().CollectParameterValues(
                    doc, cat, p, Request.ElementIds);

                // The merge comes before the loaded event, so listeners that filter right away see
                // these values. A null or empty map is ignored by the merge but is still raised.
                _collectHandler.DataStore.MergeParameterValues(cat, p, values);

                ParamValuesLoaded?.Invoke(cat, p, values);
            }
            catch (Exception ex)
            {
                ParamValuesFailed?.Invoke(cat, p, ex);
            }
        }
    }
}
