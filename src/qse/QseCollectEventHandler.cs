/*
 * Runs the category scan as a Revit external event and owns the QseDataStore that the filter,
 * parameter-name and parameter-value handlers share. Each run empties the store, can limit the
 * scan to the current selection, and copies the totals into the store. It then reports the scan
 * through CollectionComplete, or the exception through CollectionFailed.
 */
using System;
using System.Collections.Generic;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;

namespace velmenix.qse
{
    public sealed class QseCollectEventHandler : IExternalEventHandler
    {
        public QseDataStore DataStore { get; } = new QseDataStore();
        public QseCategoryScan CategoriesScanned { get; private set; }
        public bool IsRunning { get; private set; }
        public bool UseSelectedOnly { get; set; } = false;
        public Exception LastError { get; private set; }

        public event Action<QseCategoryScan> CollectionComplete;
        public event Action<Exception> CollectionFailed;

        public string GetName() => "QSE – Collect";

        public void Execute(UIApplication uiapp)
        {
            IsRunning = true;
            LastError = null;

            // The store is emptied before the try, so a failed scan leaves it empty rather than
            // holding the previous run's values.
            DataStore.Clear();

            try
            {
                ICollection<ElementId> scope = null;
                string warning = null;
                if (UseSelectedOnly)
                {
                    var ids = uiapp.ActiveUIDocument?.Selection.GetElementIds();
                    // A missing or empty selection leaves scope null, which means a full-model
                    // scan, and attaches a warning to the scan result.
                    if (ids == null || ids.Count == 0)
                        warning = "No elements selected. Full model scanned instead.";
                    else
                        scope = ids;
                }

                var collector = new DataCollector();
                QseCategoryScan scan = collector.CollectCategories(uiapp, scope);
                if (warning != null)
                    scan.ScopeWarning = warning;
                CategoriesScanned = scan;
                DataStore.TotalElements = scan.TotalElements;
                DataStore.LastRefreshed = scan.LastRefreshed;

                CollectionComplete?.Invoke(scan);
            }
            catch (Exception ex)
            {
                LastError = ex;
                CollectionFailed?.Invoke(ex);
            }
            finally
            {
                IsRunning = false;
            }
        }
    }
}
