/*
 * Turns the nodes chosen in the tree into a Revit selection as an external event. Callers set
 * Request with nodes and a FilterMode. Execute runs FilterEngine over the collect handler's shared
 * store and passes the resulting ids to ViewSwitcher. Every path, including errors, ends with one
 * SelectionResult that is stored in LastResult and raised through SelectionComplete.
 */
using System;
using System.Collections.Generic;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;

namespace velmenix.qse
{
    public sealed class FilterRequest
    {
        public IList<SelectionNode> SelectedNodes { get; set; } =
            new List<SelectionNode>();
        public FilterMode Mode { get; set; }
    }

    public sealed class QseFilterEventHandler : IExternalEventHandler
    {
        private readonly QseCollectEventHandler _collectHandler;
        private readonly ViewSwitcher _viewSwitcher;
        private readonly FilterEngine _filterEngine;

        public FilterRequest Request { get; set; } = new FilterRequest();
        public SelectionResult LastResult { get; private set; }
        public event Action<SelectionResult> SelectionComplete;

        public QseFilterEventHandler(QseCollectEventHandler collectHandler)
        {
            _collectHandler = collectHandler
                ?? throw new ArgumentNullException(nameof(collectHandler));
            _filterEngine = new FilterEngine();
            _viewSwitcher = new ViewSwitcher();
        }

        public string GetName() => "QSE – Filter & Select";

        public void Execute(UIApplication uiapp)
        {
            SelectionResult result;
            try
            {
                QseDataStore store = _collectHandler.DataStore;

                // An empty tree means no parameter values have been merged yet, so filtering is
                // skipped and a message is returned instead of an empty selection.
                if (store.Tree.Count == 0)
                {
                    result = new SelectionResult
                    {
                        Success = false,
                        Message = "No parameter values loaded yet. "
                                + "Expand at least one parameter node in the tree first."
                    };
                }
                else
                {
                    // Copies the request's node list, so the engine works on a snapshot taken at
                    // execution time rather than on the caller's list.
                    var nodes = new List<SelectionNode>(Request.SelectedNodes);
                    ICollection<ElementId> ids = _filterEngine.Apply(store, nodes, Request.Mode);
                    result = _viewSwitcher.SelectAndShow(uiapp, ids);
                }
            }
            catch (Exception ex)
            {
                result = new SelectionResult
                {
                    Success = false,
                    Message = "Error: " + ex.Message
                };
            }

            LastResult = result;
            SelectionComplete?.Invoke(result);
        }
    }
}
