/*
 * Drives a lazily loaded category, parameter and value tree of Revit elements, and turns checked
 * values into selection, isolate and section-box requests. All model work goes through
 * ExternalEvents whose handlers are handed in by InitEngine. The view model fills a handler's
 * Request or flags, raises its event, and handles the completion callbacks back on the UI thread
 * through the dispatcher captured at construction. A collect scan builds the category roots, then
 * parameter names for every category are preloaded one event at a time, and parameter values load
 * on expand through a second one-at-a-time queue. Until InitEngine runs, commands only report that
 * the engine is not initialised or do nothing.
 */
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using velmenix.qse;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Linq;
using System.Windows;
using System.Windows.Input;
using System.Windows.Threading;

namespace velmenix.Pages.Home
{
    public sealed class HomeViewModel : INotifyPropertyChanged
    {
        /// <summary>
        /// Captured on the constructing thread; every handler callback goes through Invoke on it,
        /// so the observable collections and bound properties are touched from that thread.
        /// </summary>
        private readonly Dispatcher _dispatcher;
        /// <summary>
        /// All events and handlers stay null until InitEngine runs, which is why each Raise method
        /// checks its event first.
        /// </summary>
        private ExternalEvent _collectEvent;
        private ExternalEvent _filterEvent;
        private ExternalEvent _paramNamesEvent;
        private ExternalEvent _paramValuesEvent;
        private ExternalEvent _clearSelEvent;
        private ExternalEvent _isolateEvent;
        private ExternalEvent _sectionBoxEvent;
        private QseCollectEventHandler _collectHandler;
        private QseFilterEventHandler _filterHandler;
        private QseLoadParamNamesEventHandler _paramNamesHandler;
        private QseLoadParamValuesEventHandler _paramValuesHandler;
        private QseClearSelectionEventHandler _clearSelHandler;
        private QseIsolateEventHandler _isolateHandler;
        private QseSectionBoxEventHandler _sectionBoxHandler;

        private readonly ObservableCollection<QseNode> _allRoots = new ObservableCollection<QseNode>();
        private readonly ObservableCollection<QseNode> _filteredRoots = new ObservableCollection<QseNode>();
        /// <summary>
        /// Maps each category name from the last scan to its root node, ignoring case. Callbacks
        /// for names that are not here belong to an older scan and are dropped.
        /// </summary>
        private readonly Dictionary<string, QseNode> _categoryNodes = new Dictionary<string, QseNode>(StringComparer.OrdinalIgnoreCase);
        /// <summary>
        /// Element ids per category from the last scan. Both names and values requests carry this
        /// list, and a missing key stops any request for that category.
        /// </summary>
        private readonly Dictionary<string, List<ElementId>> _categoryElementIds = new Dictionary<string, List<ElementId>>(StringComparer.OrdinalIgnoreCase);
        /// <summary>
        /// Plain-string copy of each loaded category's parameter names; ApplySearch reads it while
        /// a category node still reports IsLazy.
        /// </summary>
        private readonly Dictionary<string, List<string>> _categoryParameterNames = new Dictionary<string, List<string>>(StringComparer.OrdinalIgnoreCase);
        /// <summary>
        /// Maps category, then parameter name, to its parameter node, so a values callback that
        /// arrives as two strings can find the node to fill.
        /// </summary>
        private readonly Dictionary<string, Dictionary<string, QseNode>> _paramNodes = new Dictionary<string, Dictionary<string, QseNode>>(StringComparer.OrdinalIgnoreCase);
        /// <summary>
        /// A linked list so an expanded category can be moved or inserted at the front while
        /// preload entries append at the back.
        /// </summary>
        private readonly LinkedList<string> _pendingParamNamesQueue = new LinkedList<string>();
        /// <summary>
        /// Every category queued since the last BuildTree, whether loaded, failed or still waiting,
        /// so a category gets at most one names load per tree.
        /// </summary>
        private readonly HashSet<string> _paramNamesRequested = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        /// <summary>
        /// True from raising a names event until its Loaded or Failed callback runs. The handler
        /// holds a single Request, so only one names load may be outstanding.
        /// </summary>
        private bool _paramNamesEventInFlight;
        /// <summary>
        /// Value loads wait here for the same reason: one event in flight, and its completion
        /// callback starts the next.
        /// </summary>
        private readonly Queue<ParamValuesRequest> _pendingParamValuesQueue = new Queue<ParamValuesRequest>();
        /// <summary>
        /// True while a values request is raised and unanswered; set and cleared only by
        /// DispatchNextParamValuesLoad.
        /// </summary>
        private bool _paramValuesEventInFlight;
        /// <summary>
        /// Progress counters for the status text only; _preloadCompleted rises on both success and
        /// failure.
        /// </summary>
        private int _preloadTotal;
        private int _preloadCompleted;
        private bool _scanSelectedOnly;
        private bool _isLoading;
        private bool _isIsolateActive;
        private bool _isSectionBoxActive;
        private bool _pageEnabled = true;
        /// <summary>
        /// One field backs both IsOrMode and IsAndMode, so the two can never disagree.
        /// </summary>
        private bool _isOrMode = true;
        private string _searchText = string.Empty;
        private string _statusText = "Ready.";

        public event PropertyChangedEventHandler PropertyChanged;

        private void Notify(string p) => PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(p));

        private void Set<T>(ref T f, T v, string p)
        {
            if (EqualityComparer<T>.Default.Equals(f, v)) return;
            f = v;
            Notify(p);
        }

        public ObservableCollection<QseNode> FilteredRoots => _filteredRoots;

        public bool ScanSelectedOnly
        {
            get => _scanSelectedOnly;
            set
            {
                if (_scanSelectedOnly == value) return;
                _scanSelectedOnly = value;
                Notify(nameof(ScanSelectedOnly));
                // Keeps the handler's flag in step. A change made while a scan is running is
                // picked up only by the next collect.
                if (_collectHandler != null) _collectHandler.UseSelectedOnly = value;
                // When idle, the tree is rescanned at once with the new scope.
                if (!IsLoading && _collectEvent != null) RaiseCollect();
            }
        }

        public bool pageEnabled
        {
            get => _pageEnabled;
            set => Set(ref _pageEnabled, value, nameof(pageEnabled));
        }

        public bool IsOrMode
        {
            get => _isOrMode;
            set { Set(ref _isOrMode, value, nameof(IsOrMode)); Notify(nameof(IsAndMode)); }
        }

        public bool IsAndMode
        {
            get => !_isOrMode;
            // Writes the inverse into the shared field, so IsAndMode = true equals IsOrMode =
            // false. Both names are notified so paired toggles stay in step.
            set { Set(ref _isOrMode, !value, nameof(IsOrMode)); Notify(nameof(IsAndMode)); }
        }

        public string SearchText
        {
            get => _searchText;
            // Each change, even to the same text, re-runs ApplySearch and rebuilds FilteredRoots.
            set { Set(ref _searchText, value, nameof(SearchText)); Notify(nameof(SearchPlaceholderVisibility)); ApplySearch(); }
        }

        public Visibility SearchPlaceholderVisibility =>
            string.IsNullOrEmpty(_searchText) ? Visibility.Visible : Visibility.Collapsed;

        public string StatusText
        {
            get => _statusText;
            set => Set(ref _statusText, value, nameof(StatusText));
        }

        public bool IsLoading
        {
            get => _isLoading;
            // Only a collect scan sets this; names and values loads leave the page enabled.
            // pageEnabled follows the inverse and the three visibility properties read _isLoading.
            set { Set(ref _isLoading, value, nameof(IsLoading)); Notify(nameof(LoadingVisibility)); Notify(nameof(TreeVisibility)); Notify(nameof(EmptyStateVisibility)); pageEnabled = !value; }
        }

        public Visibility LoadingVisibility => _isLoading ? Visibility.Visible : Visibility.Collapsed;
        /// <summary>
        /// Tree and empty state exclude each other and are both hidden while loading. They read the
        /// root count, so BuildTree notifies them after refilling.
        /// </summary>
        public Visibility TreeVisibility => !_isLoading && _allRoots.Count > 0 ? Visibility.Visible : Visibility.Collapsed;
        public Visibility EmptyStateVisibility => !_isLoading && _allRoots.Count == 0 ? Visibility.Visible : Visibility.Collapsed;

        public string CheckedCountLabel
        {
            // Walks the whole tree on every read. For example, two checked value leaves give "2
            // value(s) selected"; none gives an empty label.
            get { var c = CountCheckedLeaves(_allRoots); return c > 0 ? $"{c} value(s) selected" : string.Empty; }
        }

        public bool IsIsolateActive
        {
            get => _isIsolateActive;
            set => Set(ref _isIsolateActive, value, nameof(IsIsolateActive));
        }

        public bool IsSectionBoxActive
        {
            get => _isSectionBoxActive;
            set => Set(ref _isSectionBoxActive, value, nameof(IsSectionBoxActive));
        }

        public ICommand RefreshCommand { get; }
        public ICommand SelectCommand { get; }
        public ICommand IsolateCommand { get; }
        public ICommand SectionBoxCommand { get; }
        public ICommand CancelCommand { get; }
        public ICommand ClearAllCommand { get; }

        public HomeViewModel()
        {
            _dispatcher = Dispatcher.CurrentDispatcher;
            // These predicates are re-evaluated whenever WPF raises
            // CommandManager.RequerySuggested, as RelayCommand forwards to it.
            RefreshCommand = new RelayCommand(_ => RaiseCollect(), _ => !_isLoading);
            SelectCommand = new RelayCommand(_ => RaiseFilter(), _ => !_isLoading && _allRoots.Count > 0);
            IsolateCommand = new RelayCommand(_ => RaiseIsolate(), _ => !_isLoading);
            SectionBoxCommand = new RelayCommand(_ => RaiseSectionBox(), _ => !_isLoading);
            // A null predicate keeps Cancel always executable.
            CancelCommand = new RelayCommand(_ => RaiseClearAndClose(), null);
            ClearAllCommand = new RelayCommand(_ => ClearAll(), _ => _allRoots.Count > 0);
        }

        public void InitEngine(
            ExternalEvent collectEvent, ExternalEvent filterEvent,
            ExternalEvent paramNamesEvent, ExternalEvent paramValuesEvent,
            ExternalEvent clearSelEvent,
            ExternalEvent isolateEvent,
            ExternalEvent sectionBoxEvent,
            QseCollectEventHandler collectHandler,
            QseFilterEventHandler filterHandler,
            QseLoadParamNamesEventHandler paramNamesHandler,
            QseLoadParamValuesEventHandler paramValuesHandler,
            QseClearSelectionEventHandler clearSelHandler,
            QseIsolateEventHandler isolateHandler,
            QseSectionBoxEventHandler sectionBoxHandler)
        {
            _collectEvent = collectEvent;
            _filterEvent = filterEvent;
            _paramNamesEvent = paramNamesEvent;
            _paramValuesEvent = paramValuesEvent;
            _clearSelEvent = clearSelEvent;
            _isolateEvent = isolateEvent;
            _sectionBoxEvent = sectionBoxEvent;
            _collectHandler = collectHandler;
            _filterHandler = filterHandler;
            _paramNamesHandler = paramNamesHandler;
            _paramValuesHandler = paramValuesHandler;
            _clearSelHandler = clearSelHandler;
            _isolateHandler = isolateHandler;
            _sectionBoxHandler = sectionBoxHandler;

            // Each completion callback of the seven handlers is wired to a method here that
            // marshals back to the dispatcher.
            _collectHandler.CollectionComplete += OnCollectionComplete;
            _collectHandler.CollectionFailed += OnCollectionFailed;
            _filterHandler.SelectionComplete += OnSelectionComplete;
            _paramNamesHandler.ParamNamesLoaded += OnParamNamesLoaded;
            _paramNamesHandler.ParamNamesFailed += OnParamNamesFailed;
            _paramValuesHandler.ParamValuesLoaded += OnParamValuesLoaded;
            _paramValuesHandler.ParamValuesFailed += OnParamValuesFailed;
            _isolateHandler.IsolateComplete += OnIsolateComplete;
            _isolateHandler.IsolateFailed += OnIsolateFailed;
            _sectionBoxHandler.SectionBoxComplete += OnSectionBoxComplete;
            _sectionBoxHandler.SectionBoxFailed += OnSectionBoxFailed;
            // The window closes only after the clear-selection handler reports completion, and on
            // the UI thread.
            _clearSelHandler.ClearComplete += () => _dispatcher.Invoke(CloseWindow);
        }

        public void BeginInitialLoad()
        {
            // Before InitEngine this returns silently, unlike RaiseCollect, which reports it.
            if (_collectEvent is null) return;
            RaiseCollect();
        }

        private void RaiseCollect()
        {
            if (_collectEvent is null) { StatusText = "Engine not initialised."; return; }
            // Set before raising so commands and the page stay disabled until OnCollectionComplete
            // or OnCollectionFailed clears it.
            IsLoading = true;
            StatusText = "Scanning Revit model…";
            _collectEvent.Raise();
        }

        private void OnCollectionComplete(QseCategoryScan scan)
        {
            _dispatcher.Invoke(() =>
            {
                // The tree is rebuilt before IsLoading clears, so the visibility notifications see
                // the new root count.
                BuildTree(scan);
                IsLoading = false;
                // A non-empty scope warning replaces the summary; otherwise 120 elements in 5
                // categories give "Ready. 120 elements in 5 categories. Indexing parameter
                // names…".
                StatusText = string.IsNullOrEmpty(scan.ScopeWarning)
                    ? $"Ready. {scan.TotalElements} elements in " +
                      $"{scan.Categories.Count} categories. " +
                      $"Indexing parameter names…"
                    : scan.ScopeWarning;
                Notify(nameof(CheckedCountLabel));

                // Runs after BuildTree because the preload enumerates _categoryNodes.
                StartParamNamesPreload();
            });
        }

        private void OnCollectionFailed(Exception ex)
        {
            _dispatcher.Invoke(() => { IsLoading = false; StatusText = $"Scan failed: {ex.Message}"; });
        }

        private void RaiseFilter()
        {
            if (_filterEvent is null) { StatusText = "Engine not initialised."; return; }
            // Only value nodes already loaded under a parameter count; unexpanded parameters add
            // nothing.
            var checkedNodes = GetCheckedLeafNodes();
            if (checkedNodes.Count == 0)
            {
                StatusText = "No values checked. Expand a category and check some values first.";
                return;
            }
            _filterHandler.Request.SelectedNodes = checkedNodes;
            // The mode is read at raise time, so toggling it later does not change a request
            // already sent.
            _filterHandler.Request.Mode = IsOrMode ? FilterMode.OR : FilterMode.AND;
            StatusText = $"Selecting {checkedNodes.Count} condition(s) in {(IsOrMode ? "OR" : "AND")} mode…";
            _filterEvent.Raise();
        }

        private void OnSelectionComplete(SelectionResult result)
        {
            _dispatcher.Invoke(() =>
            {
                StatusText = result.Message;
                // When scanning only the selection, a successful select is followed by a rescan so
                // the tree matches the new scope.
                if (ScanSelectedOnly && result.Success && _collectEvent != null)
                    RaiseCollect();
            });
        }

        private void StartParamNamesPreload()
        {
            if (_paramNamesEvent == null) return;
            // The total is fixed to the category count at the start and drives only the progress
            // text.
            _preloadTotal = _categoryNodes.Count;
            _preloadCompleted = 0;
            // Every category goes to the back; the first enqueue dispatches at once and the rest
            // wait for completion callbacks.
            foreach (var catName in _categoryNodes.Keys)
                EnqueueParamNamesLoad(catName, priority: false);
        }

        private void EnqueueParamNamesLoad(string catName, bool priority)
        {
            // Duplicates end here. Priority entries go to the front, all others to the back.
            if (_paramNamesRequested.Contains(catName)) return;
            _paramNamesRequested.Add(catName);
            if (priority) _pendingParamNamesQueue.AddFirst(catName);
            else _pendingParamNamesQueue.AddLast(catName);
            // Only an idle pipeline is started here; otherwise the pending completion callback
            // drains the queue.
            if (!_paramNamesEventInFlight) DispatchNextParamNamesLoad();
        }

        private void DispatchNextParamNamesLoad()
        {
            // Entries whose category has no element ids are skipped. The first valid one is
            // raised, and the method returns with the in-flight flag set.
            while (_pendingParamNamesQueue.Count > 0)
            {
                var catName = _pendingParamNamesQueue.First.Value;
                _pendingParamNamesQueue.RemoveFirst();

                if (!_categoryElementIds.TryGetValue(catName, out var ids)) continue;
                _paramNamesHandler.Request = new ParamNamesRequest { CategoryName = catName, ElementIds = ids };
                // Shows the count before this load finishes; the third of 10 categories shows
                // (2/10).
                StatusText = $"Indexing parameter names… ({_preloadCompleted}/{_preloadTotal})";
                _paramNamesEventInFlight = true;
                _paramNamesEvent.Raise();
                return;
            }
            // Reached only when the queue emptied without a raise, marking the pipeline idle so
            // the next enqueue dispatches.
            _paramNamesEventInFlight = false;
        }

        /// <summary>
        /// Lazy-load callback that every category node receives from BuildTree.
        /// </summary>
        private void OnCategoryExpandRequested(QseNode catNode)
        {
            if (_paramNamesEvent == null) return;
            if (!_categoryElementIds.ContainsKey(catNode.Name)) return;

            string catName = catNode.Name;
            // A category still waiting moves to the front so the expanded one loads next; a load
            // already in flight is not interrupted.
            var existing = _pendingParamNamesQueue.Find(catName);
            if (existing != null)
            {
                _pendingParamNamesQueue.Remove(existing);
                _pendingParamNamesQueue.AddFirst(catName);
                if (!_paramNamesEventInFlight) DispatchNextParamNamesLoad();
                return;
            }

            // Already in flight, loaded or failed: nothing to queue, the node is filled by that
            // callback.
            if (_paramNamesRequested.Contains(catName))
                return;

            // Categories not yet requested are queued at the front.
            EnqueueParamNamesLoad(catName, priority: true);
        }

        private void OnParamNamesLoaded(QseParameterNamesScan scan)
        {
            _dispatcher.Invoke(() =>
            {
                if (!_categoryNodes.TryGetValue(scan.CategoryName, out var catNode)) return;

                var paramChildren = new List<QseNode>(scan.ParameterNames.Count);
                var paramDict = new Dictionary<string, QseNode>(scan.ParameterNames.Count, StringComparer.OrdinalIgnoreCase);
                foreach (var pName in scan.ParameterNames)
                {
                    var paramNode = new QseNode(pName, isDummy: false);
                    // Each parameter node is itself lazy, and expanding it calls
                    // OnParamExpandRequested.
                    paramNode.SetLazy(OnParamExpandRequested, "Loading values…");
                    // Subscribing keeps CheckedCountLabel current as children of this node are
                    // checked.
                    SubscribeToNode(paramNode);
                    paramChildren.Add(paramNode);
                    paramDict[pName] = paramNode;
                }

                // Names are copied as strings for ApplySearch; the node lookup map is stored next
                // to it for values callbacks.
                _categoryParameterNames[scan.CategoryName] = scan.ParameterNames.ToList();
                _paramNodes[scan.CategoryName] = paramDict;
                catNode.FulfillLazyLoad(paramChildren);

                // The status is overwritten only when the user has this category open; background
                // preloads keep the progress text.
                if (catNode.IsExpanded)
                    StatusText = $"'{scan.CategoryName}' — " +
                                 $"{scan.ParameterNames.Count} parameters. " +
                                 "Expand a parameter to load its values.";

                Notify(nameof(CheckedCountLabel));

                // Re-filters so newly known parameter names can make a category match the current
                // search.
                if (!string.IsNullOrWhiteSpace(_searchText)) ApplySearch();

                _preloadCompleted++;
                _paramNamesEventInFlight = false;

                // With nothing queued, the final message appears only if the status still shows
                // progress, so messages from other operations are not overwritten. For example, 10
                // of 10 gives "Ready — 10 categories fully indexed.".
                if (_pendingParamNamesQueue.Count > 0) DispatchNextParamNamesLoad();
                else if (_preloadCompleted >= _preloadTotal && _preloadTotal > 0
                         && StatusText.StartsWith("Indexing parameter names", StringComparison.Ordinal))
                    StatusText = $"Ready — {_preloadTotal} categories fully indexed. " +
                                 "Search is active across all parameter names.";
            });
        }

        private void OnParamNamesFailed(string catName, Exception ex)
        {
            _dispatcher.Invoke(() =>
            {
                // The lazy placeholder is replaced by a dummy error node; dummy nodes are skipped
                // by search, selection and counting.
                if (_categoryNodes.TryGetValue(catName, out var catNode))
                    catNode.FulfillLazyLoad(new[] { new QseNode($"Error loading parameters: {ex.Message}", isDummy: true) });
                StatusText = $"Failed to load parameters for '{catName}': {ex.Message}";
                _preloadCompleted++;
                _paramNamesEventInFlight = false;
                // The queue keeps draining after a failure.
                DispatchNextParamNamesLoad();
            });
        }

        /// <summary>
        /// Value loads are queued. A request is raised at once only when no value load is in flight.
        /// </summary>
        private void OnParamExpandRequested(QseNode paramNode)
        {
            if (_paramValuesEvent == null) return;

            // A parameter node's parent is its category, whose name keys the element id map.
            var catNode = paramNode.Parent;
            if (catNode == null) return;

            if (!_categoryElementIds.TryGetValue(catNode.Name, out var elementIds)) return;

            // Each expand request is queued with the category's full id list, and requests are
            // served first in, first out.
            _pendingParamValuesQueue.Enqueue(new ParamValuesRequest
            {
                CategoryName = catNode.Name,
                ParameterName = paramNode.Name,
                ElementIds = elementIds
            });
            if (!_paramValuesEventInFlight) DispatchNextParamValuesLoad();
        }

        private void DispatchNextParamValuesLoad()
        {
            // The flag is derived from the queue: true only when a request is about to be raised,
            // false once the queue is empty.
            _paramValuesEventInFlight = _pendingParamValuesQueue.Count > 0;
            if (!_paramValuesEventInFlight) return;
            var request = _pendingParamValuesQueue.Dequeue();
            _paramValuesHandler.Request = request;
            StatusText = $"Loading values for '{request.CategoryName} / {request.ParameterName}'…";
            _paramValuesEvent.Raise();
        }

        private void OnParamValuesLoaded(string catName, string paramName,
            Dictionary<string, List<ElementId>> values)
        {
            _dispatcher.Invoke(() =>
            {
                // Lookups fail for callbacks from an older tree; the update is then skipped, but
                // the next dispatch below still runs.
                if (!_paramNodes.TryGetValue(catName, out var pDict)) return;
                if (!pDict.TryGetValue(paramName, out var paramNode)) return;

                var valueChildren = new List<QseNode>(values.Count);
                int total = 0;
                // Entries whose key equals DataCollector.NullValueDisplay sort last and the rest
                // sort alphabetically ignoring case; keys "b" and "A" come out as "A", "b".
                foreach (var kv in values.OrderBy(k => k.Key.Equals(DataCollector.NullValueDisplay, StringComparison.OrdinalIgnoreCase) ? 1 : 0)
                                         .ThenBy(k => k.Key, StringComparer.OrdinalIgnoreCase))
                {
                    int cnt = kv.Value.Count;
                    var valNode = new QseNode(kv.Key, isDummy: false)
                    {
                        ElementCount = cnt
                    };
                    SubscribeToNode(valNode);
                    valueChildren.Add(valNode);
                    // The parameter count is the sum over its values; values holding 3 and 4
                    // elements give 7.
                    total += cnt;
                }

                paramNode.ElementCount = total;
                paramNode.FulfillLazyLoad(valueChildren);

                StatusText = $"'{catName} / {paramName}' — {values.Count} distinct values.";
                Notify(nameof(CheckedCountLabel));
            });
            // A separate Invoke after the update, so the next queued request is dispatched even
            // when the update returned early.
            _dispatcher.Invoke(DispatchNextParamValuesLoad);
        }

        private void OnParamValuesFailed(string catName, string paramName, Exception ex)
        {
            _dispatcher.Invoke(() =>
            {
                if (_paramNodes.TryGetValue(catName, out var pDict) &&
                    pDict.TryGetValue(paramName, out var paramNode))
                    paramNode.FulfillLazyLoad(new[] { new QseNode($"Error loading values: {ex.Message}", isDummy: true) });
                StatusText = $"Failed to load values for '{catName}/{paramName}': {ex.Message}";
            });
            // As on success, the queue keeps draining after a failed values load.
            _dispatcher.Invoke(DispatchNextParamValuesLoad);
        }

        private void RaiseClearAndClose()
        {
            // Without InitEngine nothing happens; otherwise the window closes from the
            // ClearComplete callback.
            if (_clearSelEvent != null) _clearSelEvent.Raise();
        }

        private void RaiseIsolate()
        {
            if (_isolateEvent is null) { StatusText = "Engine not initialised."; return; }
            // Deactivate is the inverse of IsIsolateActive: true asks for isolation, false for a
            // reset.
            _isolateHandler.Deactivate = !IsIsolateActive;
            StatusText = IsIsolateActive ? "Isolating selection…" : "Resetting isolation…";
            _isolateEvent.Raise();
        }

        private void OnIsolateComplete(bool success, string message)
        {
            _dispatcher.Invoke(() =>
            {
                StatusText = message;
                // On failure the flag is flipped back to its state before the request.
                if (!success) IsIsolateActive = !IsIsolateActive;
            });
        }

        private void OnIsolateFailed(Exception ex)
        {
            _dispatcher.Invoke(() =>
            {
                StatusText = $"Isolate failed: {ex.Message}";
                // An exception also flips the flag back.
                IsIsolateActive = !IsIsolateActive;
            });
        }

        private void RaiseSectionBox()
        {
            if (_sectionBoxEvent is null) { StatusText = "Engine not initialised."; return; }
            // Deactivate is the inverse of IsSectionBoxActive: true asks for a box, false for its
            // removal.
            _sectionBoxHandler.Deactivate = !IsSectionBoxActive;
            StatusText = IsSectionBoxActive ? "Applying section box…" : "Removing section box…";
            _sectionBoxEvent.Raise();
        }

        private void OnSectionBoxComplete(bool success, string message)
        {
            _dispatcher.Invoke(() =>
            {
                StatusText = message;
                // On failure the flag is flipped back to its state before the request.
                if (!success) IsSectionBoxActive = !IsSectionBoxActive;
            });
        }

        private void OnSectionBoxFailed(Exception ex)
        {
            _dispatcher.Invoke(() =>
            {
                StatusText = $"Section Box failed: {ex.Message}";
                IsSectionBoxActive = !IsSectionBoxActive;
            });
        }

        private void BuildTree(QseCategoryScan scan)
        {
            // Clears all per-scan state, including both queues and the names in-flight flag. Late
            // callbacks for old categories then fail their dictionary lookups and are ignored.
            _allRoots.Clear();
            _categoryNodes.Clear();
            _categoryElementIds.Clear();
            _categoryParameterNames.Clear();
            _paramNodes.Clear();
            _pendingParamNamesQueue.Clear();
            _paramNamesRequested.Clear();
            _paramNamesEventInFlight = false;
            _pendingParamValuesQueue.Clear();
            _preloadTotal = 0;
            _preloadCompleted = 0;

            // Roots are sorted by category name with the default string order, and each starts
            // lazy.
            foreach (var kv in scan.Categories.OrderBy(k => k.Key))
            {
                var catNode = new QseNode(kv.Key, isDummy: false) { ElementCount = kv.Value.Count };
                catNode.SetLazy(OnCategoryExpandRequested, "Loading parameters…");
                _categoryNodes[kv.Key] = catNode;
                _categoryElementIds[kv.Key] = kv.Value;

                // Roots are subscribed directly here; SubscribeToNode is used for parameter and
                // value nodes.
                catNode.PropertyChanged += (s, e) => { if (e.PropertyName == nameof(QseNode.IsChecked)) Notify(nameof(CheckedCountLabel)); };
                _allRoots.Add(catNode);
            }

            // The current search is reapplied and the root-count visibilities are notified.
            ApplySearch();
            Notify(nameof(TreeVisibility));
            Notify(nameof(EmptyStateVisibility));
        }

        private void ApplySearch()
        {
            _filteredRoots.Clear();
            // Trimmed, so whitespace-only text shows every root.
            string term = (_searchText ?? string.Empty).Trim();

            if (string.IsNullOrEmpty(term))
            {
                foreach (var node in _allRoots) _filteredRoots.Add(node);
                return;
            }

            foreach (var catNode in _allRoots)
            {
                // Case-insensitive substring match; "wal" matches "Walls".
                bool catMatches = catNode.Name.IndexOf(term, StringComparison.OrdinalIgnoreCase) >= 0;

                bool paramMatches = false;
                // Loaded categories search their non-dummy child names; lazy ones use the cached
                // name list if there is one.
                if (!catNode.IsLazy)
                {
                    paramMatches = catNode.Children
                        .Where(p => !p.IsDummy)
                        .Any(p => p.Name.IndexOf(term, StringComparison.OrdinalIgnoreCase) >= 0);
                }
                else
                {
                    if (_categoryParameterNames.TryGetValue(catNode.Name, out var names))
                        paramMatches = names.Any(p => p.IndexOf(term, StringComparison.OrdinalIgnoreCase) >= 0);
                }

                if (catMatches || paramMatches)
                {
                    _filteredRoots.Add(catNode);
                    // Only a loaded category that matched through a parameter is auto-expanded.
                    if (paramMatches && !catNode.IsLazy) catNode.IsExpanded = true;
                }
            }
        }

        /// <summary>
        /// Walks exactly three levels, skipping dummy nodes, and returns one entry per checked
        /// value with its category and parameter names.
        /// </summary>
        private List<SelectionNode> GetCheckedLeafNodes()
        {
            var list = new List<SelectionNode>();
            foreach (var catNode in _allRoots)
                foreach (var paramNode in catNode.Children)
                {
                    if (paramNode.IsDummy) continue;
                    foreach (var valNode in paramNode.Children)
                    {
                        if (valNode.IsDummy) continue;
                        if (valNode.IsChecked == true)
                            list.Add(new SelectionNode
                            {
                                CategoryName = catNode.Name,
                                ParameterName = paramNode.Name,
                                ParameterValue = valNode.Name
                            });
                    }
                }
            return list;
        }

        private void ClearAll()
        {
            // ResetChecked is called on each root.
            foreach (var r in _allRoots) r.ResetChecked();
            Notify(nameof(CheckedCountLabel));
            StatusText = "All selections cleared.";
        }

        internal static void CloseWindow()
        {
            // Closes Glb.MainWin only when it is set and loaded.
            if (Glb.MainWin != null && Glb.MainWin.IsLoaded) Glb.MainWin.Close();
        }

        private void SubscribeToNode(QseNode node)
        {
            // Dummy nodes and their subtrees are not subscribed; recursion covers children already
            // attached.
            if (node.IsDummy) return;
            node.PropertyChanged += (s, e) => { if (e.PropertyName == nameof(QseNode.IsChecked)) Notify(nameof(CheckedCountLabel)); };
            foreach (var child in node.Children) SubscribeToNode(child);
        }

        private static int CountCheckedLeaves(IEnumerable<QseNode> nodes)
        {
            int sum = 0;
            foreach (var n in nodes)
            {
                if (n.IsDummy) continue;
                // A childless node counts when checked, otherwise its children are counted. A
                // category with one parameter holding two checked values gives 2.
                if (n.Children.Count == 0 && n.IsChecked == true) sum++;
                else sum += CountCheckedLeaves(n.Children);
            }
            return sum;
        }
    }

    /// <summary>
    /// ICommand built from an execute delegate and an optional predicate.
    /// </summary>
    public sealed class RelayCommand : ICommand
    {
        private readonly Action<object> _execute;
        private readonly Func<object, bool> _canExecute;

        public RelayCommand(Action<object> execute, Func<object, bool> canExecute = null)
        {
            // A null execute delegate throws at construction.
            _execute = execute ?? throw new ArgumentNullException(nameof(execute));
            _canExecute = canExecute;
        }

        public event EventHandler CanExecuteChanged
        {
            // Subscribers are forwarded to CommandManager.RequerySuggested, so WPF re-queries
            // CanExecute on its own schedule.
            add => CommandManager.RequerySuggested += value;
            remove => CommandManager.RequerySuggested -= value;
        }

        /// <summary>
        /// With no predicate the command is always executable.
        /// </summary>
        public bool CanExecute(object p) => _canExecute?.Invoke(p) ?? true;
        public void Execute(object p) => _execute(p);
    }
}
