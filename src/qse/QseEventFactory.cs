/*
 * Builds the add-in's seven external event handlers and wraps each one in a Revit ExternalEvent,
 * returning the events and the handlers together in one tuple. The filter, parameter-name and
 * parameter-value handlers all receive the same collect handler, so they work on its single
 * QseDataStore.
 */
using Autodesk.Revit.UI;

namespace velmenix.qse
{
    public static class QseEventFactory
    {
        public static (
            ExternalEvent CollectEvent,
            ExternalEvent FilterEvent,
            ExternalEvent LoadParamNamesEvent,
            ExternalEvent LoadParamValuesEvent,
            ExternalEvent ClearSelEvent,
            ExternalEvent IsolateEvent,
            ExternalEvent SectionBoxEvent,
            QseCollectEventHandler CollectHandler,
            QseFilterEventHandler FilterHandler,
            QseLoadParamNamesEventHandler LoadParamNamesHandler,
            QseLoadParamValuesEventHandler LoadParamValuesHandler,
            QseClearSelectionEventHandler ClearSelHandler,
            QseIsolateEventHandler IsolateHandler,
            QseSectionBoxEventHandler SectionBoxHandler)

            Create()
        {
            // Created first because three of the handlers below take it in their constructors and
            // throw ArgumentNullException without it.
            var collectHandler = new QseCollectEventHandler();
            var filterHandler = new QseFilterEventHandler(collectHandler);
            var paramNamesHandler = new QseLoadParamNamesEventHandler(collectHandler);
            var paramValuesHandler = new QseLoadParamValuesEventHandler(collectHandler);
            var clearSelHandler = new QseClearSelectionEventHandler();
            var isolateHandler = new QseIsolateEventHandler();
            var sectionBoxHandler = new QseSectionBoxEventHandler();

            // Callers deconstruct this tuple by position, so the events and then the handlers must
            // stay in exactly this order.
            return (
                ExternalEvent.Create(collectHandler),
                ExternalEvent.Create(filterHandler),
                ExternalEvent.Create(paramNamesHandler),
                ExternalEvent.Create(paramValuesHandler),
                ExternalEvent.Create(clearSelHandler),
                ExternalEvent.Create(isolateHandler),
                ExternalEvent.Create(sectionBoxHandler),
                collectHandler,
                filterHandler,
                paramNamesHandler,
                paramValuesHandler,
                clearSelHandler,
                isolateHandler,
                sectionBoxHandler);
        }
    }
}
