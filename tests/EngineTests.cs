/*
 * Drives each event handler end to end against a small model of three walls, two doors and a
 * level, rebuilt for every test because xUnit creates a new instance per test. Helpers fill a
 * handler's request or flag, raise its ExternalEvent and capture the result from the handler's
 * completion event or LastResult, which works because Raise has run the handler by the time it
 * returns. The collect handler's DataStore is the shared state: values must be loaded into it
 * before Select can match anything, and later loads merge into the same tree. Selection and active
 * view live on the UIDocument, so tests set them directly and read them back.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using velmenix.qse;
using Xunit;

namespace QseTests
{
    /// <summary>
    /// A small model in the Revit stand-in, with the engine built by QseEventFactory as Main.Execute
    /// builds it. Each test fills a handler's request and raises its event as HomeViewModel does.
    /// </summary>
    public class EngineTests
    {
        private readonly Document _doc;
        private readonly UIApplication _uiApp;
        private readonly View3D _view3D;
        /// <summary>
        /// Kept in insertion order; the scan and value tests expect id lists in this same order.
        /// </summary>
        private readonly List<Element> _walls = new List<Element>();
        private readonly List<Element> _doors = new List<Element>();
        private readonly Element _level;

        /// <summary>
        /// Everything QseEventFactory.Create returns: one ExternalEvent per handler, plus the
        /// handlers themselves so tests can set requests and subscribe to their results.
        /// </summary>
        private readonly (ExternalEvent CollectEvent, ExternalEvent FilterEvent, ExternalEvent LoadParamNamesEvent,
            ExternalEvent LoadParamValuesEvent, ExternalEvent ClearSelEvent, ExternalEvent IsolateEvent,
            ExternalEvent SectionBoxEvent, QseCollectEventHandler CollectHandler, QseFilterEventHandler FilterHandler,
            QseLoadParamNamesEventHandler LoadParamNamesHandler, QseLoadParamValuesEventHandler LoadParamValuesHandler,
            QseClearSelectionEventHandler ClearSelHandler, QseIsolateEventHandler IsolateHandler,
            QseSectionBoxEventHandler SectionBoxHandler) _engine;

        public EngineTests()
        {
            var revit = new Autodesk.Revit.ApplicationServices.Application { VersionNumber = "2024" };
            _doc = new Document("Model", revit);
            // Its name "Level 1" is what each wall's Base Constraint resolves to in the value
            // tests; it is not counted among scanned elements.
            _level = _doc.Add(new Element { Name = "Level 1", Category = new Category((BuiltInCategory)(-2000240), "Levels", CategoryType.Annotation) });
            var wallType = _doc.Add(new ElementType { Name = "Basic 200", Category = Walls });
            var doorType = _doc.Add(new ElementType { Name = "Single 900", Category = Doors });

            // The third wall's empty Mark ends up under DataCollector.NullValueDisplay; "1 hr"
            // covers walls 0 and 2 and "2 hr" only wall 1, so OR and AND filters give different
            // results.
            string[] marks = { "A", "B", "" };
            string[] ratings = { "1 hr", "2 hr", "1 hr" };
            // Wall i spans X from 10i to 10i+10, Y 0 to 1 and Z 0 to 3, so the walls sit end to
            // end; the section box test relies on these extents. Phase Created is the parameter
            // the name and expand tests expect to be left out.
            for (int i = 0; i < 3; i++)
                _walls.Add(_doc.Add(new Element { Name = "Wall", Category = Walls, TypeId = wallType.Id, BoundingBox = Box(i * 10, 0, 0, i * 10 + 10, 1, 3) })
                    .AddParameter("Mark", marks[i])
                    .AddParameter("Fire Rating", ratings[i])
                    .AddParameter("Base Constraint", _level.Id)
                    .AddParameter("Phase Created", "New", (BuiltInParameter)(-1002100)));
            // Doors get no bounding box yet still count in the scan; their widths 0.9 and 1.0
            // become value keys "0.9" and "1", and they have no Mark at all.
            for (int i = 0; i < 2; i++)
                _doors.Add(_doc.Add(new FamilyInstance { Name = "Door", Category = Doors, TypeId = doorType.Id })
                    .AddParameter("Width", 0.9 + i * 0.1));

            // Left out of every scan: an unplaced wall, an excluded category, an excluded class.
            _doc.Add(new Element { Name = "Unplaced", Category = Walls });
            _doc.Add(new Element { Name = "Excluded", Category = new Category((BuiltInCategory)(-2000220), "Excluded"), BoundingBox = Box(0, 0, 0, 1, 1, 1) });
            // Same category and a box like a placed wall, so only its Material class keeps it out.
            _doc.Add(new Material { Name = "Concrete", Category = Walls, BoundingBox = Box(0, 0, 0, 1, 1, 1) });

            // Made the active view, so isolate and section box act on it unless a test swaps
            // ActiveView.
            _view3D = _doc.Add(new View3D { Name = "{3D}" });
            _uiApp = new UIApplication(revit) { ActiveUIDocument = new UIDocument(_doc) };
            _uiApp.ActiveUIDocument.ActiveView = _view3D;
            _engine = QseEventFactory.Create();
        }

        private static readonly Category Walls = new Category(BuiltInCategory.OST_Walls, "Walls");
        private static readonly Category Doors = new Category(BuiltInCategory.OST_Doors, "Doors");

        private static BoundingBoxXYZ Box(double x0, double y0, double z0, double x1, double y1, double z1) =>
            new BoundingBoxXYZ { Min = new XYZ(x0, y0, z0), Max = new XYZ(x1, y1, z1) };

        private static List<ElementId> Ids(IEnumerable<Element> elements) => elements.Select(e => e.Id).ToList();

        /// <summary>
        /// Read from the active UIDocument on every access, so it shows what the last handler did.
        /// </summary>
        private ICollection<ElementId> Selected => _uiApp.ActiveUIDocument.Selection.GetElementIds();

        /// <summary>
        /// Returns what CollectionComplete delivered; null would mean the event never fired. The
        /// subscription stays, but each lambda writes only its own local, so a second call still
        /// returns its own scan.
        /// </summary>
        private QseCategoryScan Scan()
        {
            QseCategoryScan scan = null;
            _engine.CollectHandler.CollectionComplete += s => scan = s;
            _engine.CollectEvent.Raise();
            return scan;
        }

        /// <summary>
        /// Returns the value-to-ids map passed to ParamValuesLoaded; the same values are also
        /// merged into the shared store, which is why tests call this before Select. Unsubscribing
        /// keeps stale lambdas from piling up across calls.
        /// </summary>
        private Dictionary<string, List<ElementId>> LoadValues(string category, string parameter, List<ElementId> ids)
        {
            Dictionary<string, List<ElementId>> loaded = null;
            Action<string, string, Dictionary<string, List<ElementId>>> onLoaded = (c, p, v) => loaded = v;
            _engine.LoadParamValuesHandler.ParamValuesLoaded += onLoaded;
            _engine.LoadParamValuesHandler.Request = new ParamValuesRequest { CategoryName = category, ParameterName = parameter, ElementIds = ids };
            _engine.LoadParamValuesEvent.Raise();
            _engine.LoadParamValuesHandler.ParamValuesLoaded -= onLoaded;
            return loaded;
        }

        /// <summary>
        /// Rewrites the filter handler's existing Request in place rather than replacing it, then
        /// reads LastResult. Matching uses only what earlier LoadValues calls put into the shared
        /// store.
        /// </summary>
        private SelectionResult Select(FilterMode mode, params (string Category, string Parameter, string Value)[] values)
        {
            _engine.FilterHandler.Request.SelectedNodes = values
                .Select(v => new SelectionNode { CategoryName = v.Category, ParameterName = v.Parameter, ParameterValue = v.Value }).ToList();
            _engine.FilterHandler.Request.Mode = mode;
            _engine.FilterEvent.Raise();
            return _engine.FilterHandler.LastResult;
        }

        /// <summary>
        /// False isolates the current selection in the active view; true resets the view's
        /// temporary isolation.
        /// </summary>
        private (bool Success, string Message) RaiseIsolate(bool deactivate)
        {
            (bool, string) result = default;
            _engine.IsolateHandler.IsolateComplete += (s, m) => result = (s, m);
            _engine.IsolateHandler.Deactivate = deactivate;
            _engine.IsolateEvent.Raise();
            return result;
        }

        /// <summary>
        /// False fits a section box around the selection; true removes the view's section box.
        /// </summary>
        private (bool Success, string Message) RaiseSectionBox(bool deactivate)
        {
            (bool, string) result = default;
            _engine.SectionBoxHandler.SectionBoxComplete += (s, m) => result = (s, m);
            _engine.SectionBoxHandler.Deactivate = deactivate;
            _engine.SectionBoxEvent.Raise();
            return result;
        }

        /// <summary>
        /// Only the three walls and two doors count: the level, types, view and the three excluded
        /// elements are left out, giving 5. Keys are sorted because dictionary order is not
        /// asserted.
        /// </summary>
        [Fact]
        public void Scan_ListsPlacedModelElementsByCategory()
        {
            var scan = Scan();

            Assert.Equal(new[] { "Doors", "Walls" }, scan.Categories.Keys.OrderBy(k => k));
            Assert.Equal(Ids(_walls), scan.Categories["Walls"]);
            Assert.Equal(Ids(_doors), scan.Categories["Doors"]);
            Assert.Equal(5, scan.TotalElements);
            Assert.Null(scan.ScopeWarning);
        }

        /// <summary>
        /// With the flag on and nothing selected, the handler warns and falls back to the whole
        /// model; once wall 0 and door 1 are selected, each category lists just that element and no
        /// warning is given.
        /// </summary>
        [Fact]
        public void Scan_SelectedOnly_ScansTheSelectionOrWarnsAndScansAllWhenEmpty()
        {
            _engine.CollectHandler.UseSelectedOnly = true;

            var full = Scan();
            Assert.Equal("No elements selected. Full model scanned instead.", full.ScopeWarning);
            Assert.Equal(5, full.TotalElements);

            _uiApp.ActiveUIDocument.Selection.SetElementIds(new[] { _walls[0].Id, _doors[1].Id });
            var scoped = Scan();
            Assert.Null(scoped.ScopeWarning);
            Assert.Equal(new[] { _walls[0].Id }, scoped.Categories["Walls"]);
            Assert.Equal(new[] { _doors[1].Id }, scoped.Categories["Doors"]);
        }

        /// <summary>
        /// Type comes first even though no wall has a Type parameter; the rest follow in the order
        /// they were added, with Phase Created left out.
        /// </summary>
        [Fact]
        public void ParameterNames_StartWithTypeAndLeaveOutExcludedParameters()
        {
            QseParameterNamesScan names = null;
            _engine.LoadParamNamesHandler.ParamNamesLoaded += s => names = s;
            _engine.LoadParamNamesHandler.Request = new ParamNamesRequest { CategoryName = "Walls", ElementIds = Ids(_walls) };
            _engine.LoadParamNamesEvent.Raise();

            Assert.Equal("Walls", names.CategoryName);
            Assert.Equal(new[] { "Type", "Mark", "Fire Rating", "Base Constraint" }, names.ParameterNames);
        }

        /// <summary>
        /// Values are keyed by display text with ids in element order, so "1 hr" holds walls 0 and
        /// 2. The same lists land in the collect handler's
        /// DataStore.Tree[category][parameter][value], the store Select reads.
        /// </summary>
        [Fact]
        public void ParameterValues_AreCountedAndMergedIntoTheSharedStore()
        {
            var values = LoadValues("Walls", "Fire Rating", Ids(_walls));

            Assert.Equal(new[] { _walls[0].Id, _walls[2].Id }, values["1 hr"]);
            Assert.Equal(new[] { _walls[1].Id }, values["2 hr"]);
            var stored = _engine.CollectHandler.DataStore.Tree["Walls"]["Fire Rating"];
            Assert.Equal(values["1 hr"], stored["1 hr"]);
            Assert.Equal(values["2 hr"], stored["2 hr"]);
        }

        /// <summary>
        /// TYPE_PARAM_SENTINEL groups by type name, putting all three walls under "Basic 200". An
        /// empty Mark and a parameter missing from every door both go under NullValueDisplay; Base
        /// Constraint, holding an element id, shows the referenced level's name; 0.9 and 1.0 print
        /// as "0.9" and "1".
        /// </summary>
        [Fact]
        public void ParameterValues_ResolveTypesEmptyValuesAndReferencedElements()
        {
            var types = LoadValues("Walls", DataCollector.TYPE_PARAM_SENTINEL, Ids(_walls));
            var marks = LoadValues("Walls", "Mark", Ids(_walls));
            var levels = LoadValues("Walls", "Base Constraint", Ids(_walls));
            var widths = LoadValues("Doors", "Width", Ids(_doors));
            var missing = LoadValues("Doors", "Mark", Ids(_doors));

            Assert.Equal(new[] { "Basic 200" }, types.Keys);
            Assert.Equal(3, types["Basic 200"].Count);
            Assert.Equal(new[] { _walls[2].Id }, marks[DataCollector.NullValueDisplay]);
            Assert.Equal(new[] { "Level 1" }, levels.Keys);
            Assert.Equal(new[] { "0.9", "1" }, widths.Keys.OrderBy(k => k));
            Assert.Equal(Ids(_doors), missing[DataCollector.NullValueDisplay]);
        }

        /// <summary>
        /// Both parameters are loaded first because Select sees only the shared store. In OR mode
        /// every checked value is united: Mark A gives wall 0 and 2 hr gives wall 1, so two are
        /// selected.
        /// </summary>
        [Fact]
        public void Select_OrUnitesCheckedValues_AndIntersectsParameters()
        {
            LoadValues("Walls", "Mark", Ids(_walls));
            LoadValues("Walls", "Fire Rating", Ids(_walls));

            var or = Select(FilterMode.OR, ("Walls", "Mark", "A"), ("Walls", "Fire Rating", "2 hr"));
            Assert.True(or.Success);
            Assert.Equal("2 element(s) selected.", or.Message);
            Assert.Equal(new[] { _walls[0].Id, _walls[1].Id }, Selected.OrderBy(i => i.IntegerValue));

            // Values of one parameter are ORed, parameters are ANDed: (A or B) and 1 hr.
            var and = Select(FilterMode.AND, ("Walls", "Mark", "A"), ("Walls", "Mark", "B"), ("Walls", "Fire Rating", "1 hr"));
            Assert.True(and.Success);
            Assert.Equal(new[] { _walls[0].Id }, Selected);

            // B gives wall 1 and 1 hr gives walls 0 and 2, so the intersection is empty: the run
            // fails and the earlier selection of wall 0 is cleared.
            var none = Select(FilterMode.AND, ("Walls", "Mark", "B"), ("Walls", "Fire Rating", "1 hr"));
            Assert.False(none.Success);
            Assert.Empty(Selected);
        }

        /// <summary>
        /// The store starts empty in every test, so with no LoadValues call the filter has nothing
        /// to match against.
        /// </summary>
        [Fact]
        public void Select_WithNothingLoaded_FailsWithItsMessage()
        {
            var result = Select(FilterMode.OR, ("Walls", "Mark", "A"));

            Assert.False(result.Success);
            Assert.StartsWith("No parameter values loaded yet.", result.Message);
        }

        /// <summary>
        /// An empty selection is refused and leaves the view unisolated; with both doors selected
        /// they become the view's temporarily isolated ids, and deactivating sets those back to
        /// null.
        /// </summary>
        [Fact]
        public void Isolate_IsolatesTheSelectionAndResets_AndRefusesAnEmptySelection()
        {
            Assert.False(RaiseIsolate(deactivate: false).Success);
            Assert.Null(_view3D.TemporarilyIsolatedIds);

            _uiApp.ActiveUIDocument.Selection.SetElementIds(Ids(_doors));
            var isolated = RaiseIsolate(deactivate: false);
            Assert.Equal((true, "2 element(s) isolated in the active view."), isolated);
            Assert.Equal(Ids(_doors), _view3D.TemporarilyIsolatedIds.OrderBy(i => i.IntegerValue));

            Assert.True(RaiseIsolate(deactivate: true).Success);
            Assert.Null(_view3D.TemporarilyIsolatedIds);
        }

        /// <summary>
        /// Walls 0 and 1 together span (0,0,0) to (20,1,3); padding of 1 on every side gives
        /// (-1,-1,-1) to (21,2,4).
        /// </summary>
        [Fact]
        public void SectionBox_FitsAPaddedBoxAroundTheSelectionAndRemovesIt()
        {
            _uiApp.ActiveUIDocument.Selection.SetElementIds(new[] { _walls[0].Id, _walls[1].Id });

            Assert.True(RaiseSectionBox(deactivate: false).Success);
            Assert.True(_view3D.IsSectionBoxActive);
            var box = _view3D.GetSectionBox();
            Assert.Equal((-1.0, -1.0, -1.0), (box.Min.X, box.Min.Y, box.Min.Z));
            Assert.Equal((21.0, 2.0, 4.0), (box.Max.X, box.Max.Y, box.Max.Z));

            Assert.True(RaiseSectionBox(deactivate: true).Success);
            Assert.False(_view3D.IsSectionBoxActive);
        }

        /// <summary>
        /// Walls are selected before a plain View is made active, so the view type is the only
        /// reason left to refuse; the original 3D view must still have no section box.
        /// </summary>
        [Fact]
        public void SectionBox_RefusesAnEmptySelectionAndANon3DView()
        {
            Assert.Equal((false, "Nothing selected — run Select first, then Section Box."), RaiseSectionBox(deactivate: false));

            _uiApp.ActiveUIDocument.Selection.SetElementIds(Ids(_walls));
            _uiApp.ActiveUIDocument.ActiveView = _doc.Add(new View { Name = "Level 1" });
            var result = RaiseSectionBox(deactivate: false);
            Assert.False(result.Success);
            Assert.StartsWith("Section Box requires an active 3D view.", result.Message);
            Assert.False(_view3D.IsSectionBoxActive);
        }

        /// <summary>
        /// ClearComplete carries no arguments, so the flag only shows that it fired; the selection
        /// must be empty afterwards.
        /// </summary>
        [Fact]
        public void ClearSelection_EmptiesRevitsSelectionAndReportsCompletion()
        {
            bool completed = false;
            _engine.ClearSelHandler.ClearComplete += () => completed = true;
            _uiApp.ActiveUIDocument.Selection.SetElementIds(Ids(_walls));

            _engine.ClearSelEvent.Raise();

            Assert.True(completed);
            Assert.Empty(Selected);
        }

        [Fact]
        public void LegacyExpand_MergesEveryParameterOfOneCategory_AndDescribeCountsTheFilter()
        {
            // A second Mark and a real Type parameter are read once, Type through the type name.
            _walls[0].AddParameter("Mark", "Z").AddParameter("Type", "Custom");
            // The expand handler is not part of the factory's set, so it is built over the collect
            // handler to share its DataStore and gets its own ExternalEvent.
            var expand = new QseExpandEventHandler(_engine.CollectHandler);
            QseCategoryDetail detail = null;
            expand.ExpandComplete += d => detail = d;
            expand.Request = new ExpandRequest { CategoryName = "Walls", ElementIds = Ids(_walls) };

            ExternalEvent.Create(expand).Raise();

            Assert.Equal(3, detail.TotalElements);
            var tree = _engine.CollectHandler.DataStore.Tree["Walls"];
            // Every parameter of the category is merged except Phase Created.
            Assert.Equal(new[] { "Base Constraint", "Fire Rating", "Mark", "Type" }, tree.Keys.OrderBy(k => k));
            // Type holds a single key, the type name, for all three walls, so wall 0's own Type
            // value "Custom" is not used.
            Assert.Equal(3, tree["Type"]["Basic 200"].Count);
            Assert.Single(tree["Type"]);
            // Wall 0 carries Mark twice, yet the counts add up to 3, one per wall.
            Assert.Equal(3, tree["Mark"].Values.Sum(ids => ids.Count));
            var nodes = new List<SelectionNode> { new SelectionNode { CategoryName = "Walls", ParameterName = "Fire Rating", ParameterValue = "1 hr" } };
            // Describe reads only the store, with no document: "1 hr" matches walls 0 and 2 from
            // one checked node.
            Assert.Equal("[QSE] OR filter → 2 element(s) selected from 1 checked node(s).",
                new FilterEngine().Describe(_engine.CollectHandler.DataStore, nodes, FilterMode.OR));
        }

        /// <summary>
        /// Values are loaded first so the Select failure comes from the missing document, not an
        /// empty store. Each handler reports it through its own channel: an exception for collect,
        /// names and values, and a false result with a message for isolate and section box.
        /// </summary>
        [Fact]
        public void Handlers_WithoutAnActiveDocument_ReportFailure()
        {
            LoadValues("Walls", "Mark", Ids(_walls));
            _uiApp.ActiveUIDocument = null;
            Assert.Equal("No active document.", Select(FilterMode.OR, ("Walls", "Mark", "A")).Message);
            Exception collectError = null, namesError = null, valuesError = null;
            _engine.CollectHandler.CollectionFailed += e => collectError = e;
            _engine.LoadParamNamesHandler.ParamNamesFailed += (c, e) => namesError = e;
            _engine.LoadParamValuesHandler.ParamValuesFailed += (c, p, e) => valuesError = e;

            _engine.CollectEvent.Raise();
            _engine.LoadParamNamesEvent.Raise();
            _engine.LoadParamValuesEvent.Raise();

            Assert.Equal("No active document.", collectError.Message);
            Assert.Equal("No active document.", namesError.Message);
            Assert.Equal("No active document.", valuesError.Message);
            Assert.Equal((false, "No active document."), RaiseIsolate(deactivate: false));
            Assert.Equal((false, "No active document."), RaiseSectionBox(deactivate: false));
        }
    }
}
