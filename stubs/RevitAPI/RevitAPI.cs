// Stand-in for Revit's API (RevitAPI.dll and RevitAPIUI.dll). Revit is a CAD host program that
// can't be had here, so this holds only the types and members that QSE uses, plus the constructors
// and setters a host needs to build a small model. It works on what its host gives it: a document
// holds the elements the host added, collectors filter them, selections and views keep their state.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;

namespace Autodesk.Revit.DB
{
    public enum BuiltInCategory { OST_Doors = -2000023, OST_Walls = -2000011 }
    public enum BuiltInParameter { INVALID = -1 }
    public enum CategoryType { Invalid, Model, Annotation }
    public enum StorageType { None, Integer, Double, String, ElementId }
    public enum TemporaryViewMode { TemporaryHideIsolate = 1 }

    public class ElementId : IEquatable<ElementId>
    {
        public ElementId(int id) { IntegerValue = id; }
        public ElementId(BuiltInCategory category) : this((int)category) { }
        public int IntegerValue { get; }
        public static ElementId InvalidElementId { get; } = new ElementId(-1);
        public bool Equals(ElementId other) => other is not null && other.IntegerValue == IntegerValue;
        public override bool Equals(object obj) => Equals(obj as ElementId);
        public override int GetHashCode() => IntegerValue;
        public override string ToString() => IntegerValue.ToString(CultureInfo.InvariantCulture);
        public static bool operator ==(ElementId a, ElementId b) => a is null ? b is null : a.Equals(b);
        public static bool operator !=(ElementId a, ElementId b) => !(a == b);
    }

    public class XYZ
    {
        public XYZ(double x, double y, double z) { X = x; Y = y; Z = z; }
        public double X { get; }
        public double Y { get; }
        public double Z { get; }
    }

    public class BoundingBoxXYZ
    {
        public XYZ Min { get; set; }
        public XYZ Max { get; set; }
    }

    public class Category
    {
        public Category(BuiltInCategory id, string name, CategoryType type = CategoryType.Model)
        {
            Id = new ElementId(id);
            Name = name;
            CategoryType = type;
        }
        public ElementId Id { get; }
        public string Name { get; }
        public CategoryType CategoryType { get; }
    }

    public class Definition
    {
        internal Definition(string name) { Name = name; }
        public string Name { get; }
    }

    public class InternalDefinition : Definition
    {
        internal InternalDefinition(string name, BuiltInParameter builtIn) : base(name) { BuiltInParameter = builtIn; }
        public BuiltInParameter BuiltInParameter { get; }
    }

    /// <summary>A parameter's storage type follows its value: string, int, double, ElementId or null.</summary>
    public class Parameter
    {
        private readonly object _value;

        public Parameter(string name, object value, BuiltInParameter? builtIn = null)
        {
            Definition = builtIn.HasValue ? new InternalDefinition(name, builtIn.Value) : new Definition(name);
            _value = value;
            StorageType = value switch
            {
                string => StorageType.String,
                int => StorageType.Integer,
                double => StorageType.Double,
                ElementId => StorageType.ElementId,
                _ => StorageType.None
            };
        }

        public Definition Definition { get; }
        public StorageType StorageType { get; }
        public string AsString() => _value as string;
        public int AsInteger() => _value is int i ? i : 0;
        public ElementId AsElementId() => _value as ElementId ?? ElementId.InvalidElementId;
        /// <summary>
        /// Doubles are written as plain numbers with at most two decimals and no unit. Revit's
        /// AsValueString formats the value in the document's display units.
        /// </summary>
        public string AsValueString() => _value is double d
            ? d.ToString("0.##", CultureInfo.InvariantCulture)
            : Convert.ToString(_value, CultureInfo.InvariantCulture);
    }

    public class Element
    {
        private readonly List<Parameter> _parameters = new List<Parameter>();

        public ElementId Id { get; internal set; } = ElementId.InvalidElementId;
        public string Name { get; set; }
        public Category Category { get; set; }
        public Document Document { get; internal set; }
        public ElementId TypeId { get; set; } = ElementId.InvalidElementId;
        public BoundingBoxXYZ BoundingBox { get; set; }

        public Element AddParameter(string name, object value, BuiltInParameter? builtIn = null)
        {
            _parameters.Add(new Parameter(name, value, builtIn));
            return this;
        }

        public ElementId GetTypeId() => TypeId;
        public IList<Parameter> GetOrderedParameters() => _parameters.ToList();
        /// <summary>
        /// The view argument is ignored and the stored box is always returned. In Revit, passing a
        /// view gives the box as seen in that view.
        /// </summary>
        public BoundingBoxXYZ get_BoundingBox(View view) => BoundingBox;
    }

    public class ElementType : Element { }
    public class FamilyInstance : Element { }
    public class Material : Element { }
    public class AppearanceAssetElement : Element { }
    public class PropertySetElement : Element { }
    public class RevitLinkInstance : Element { }
    public class RevitLinkType : ElementType { }
    public class ProjectInfo : Element { }
    public class PrintSetting : Element { }
    public class ViewSheetSet : Element { }
    public class DesignOption : Element { }
    public class Phase : Element { }
    public class SelectionFilterElement : Element { }
    public class ParameterElement : Element { }
    public class SpatialElementCalculationLocation : Element { }
    public class ImportInstance : Element { }
    public class Sketch : Element { }

    public class View : Element
    {
        private HashSet<ElementId> _isolated;

        /// <summary>The ids isolated by IsolateElementsTemporary, or null when no isolation is on.</summary>
        public ICollection<ElementId> TemporarilyIsolatedIds => _isolated?.ToList();

        public void IsolateElementsTemporary(ICollection<ElementId> elementIds)
        {
            Document.EnsureModifiable();
            _isolated = new HashSet<ElementId>(elementIds);
        }

        /// <summary>
        /// The mode argument is ignored and isolation is cleared for any value. Revit resets only
        /// the temporary mode it is given.
        /// </summary>
        public void DisableTemporaryViewMode(TemporaryViewMode mode)
        {
            Document.EnsureModifiable();
            _isolated = null;
        }
    }

    public class View3D : View
    {
        private bool _sectionBoxActive;
        private BoundingBoxXYZ _sectionBox;

        public bool IsSectionBoxActive
        {
            get => _sectionBoxActive;
            set { Document.EnsureModifiable(); _sectionBoxActive = value; }
        }

        public void SetSectionBox(BoundingBoxXYZ box)
        {
            Document.EnsureModifiable();
            _sectionBox = box;
        }

        public BoundingBoxXYZ GetSectionBox() => _sectionBox;
    }

    public class Document
    {
        private readonly Dictionary<ElementId, Element> _elements = new Dictionary<ElementId, Element>();
        private int _nextId = 1000;

        public Document(string title, Autodesk.Revit.ApplicationServices.Application application, bool isFamilyDocument = false)
        {
            Title = title;
            Application = application;
            IsFamilyDocument = isFamilyDocument;
        }

        public string Title { get; }
        public bool IsFamilyDocument { get; }
        public Autodesk.Revit.ApplicationServices.Application Application { get; }
        public bool IsModifiable { get; internal set; }

        /// <summary>Adds an element to the model and gives it the next free id.</summary>
        public T Add<T>(T element) where T : Element
        {
            element.Id = new ElementId(_nextId++);
            element.Document = this;
            _elements[element.Id] = element;
            return element;
        }

        public Element GetElement(ElementId id) =>
            id is not null && _elements.TryGetValue(id, out var element) ? element : null;

        internal IEnumerable<Element> Elements => _elements.Values;

        internal void EnsureModifiable()
        {
            if (!IsModifiable)
                throw new InvalidOperationException("Attempt to modify the model outside of transaction.");
        }
    }

    public class Transaction : IDisposable
    {
        private readonly Document _document;
        private bool _started;

        public Transaction(Document document, string name) { _document = document; }

        public void Start()
        {
            if (_document.IsModifiable)
                throw new InvalidOperationException("A transaction is already open.");
            _document.IsModifiable = _started = true;
        }

        public void Commit()
        {
            if (!_started) throw new InvalidOperationException("The transaction has not been started.");
            _document.IsModifiable = _started = false;
        }

        /// <summary>
        /// Disposing an open transaction only closes it, and the changes made inside stay. Revit
        /// rolls back a transaction that is disposed without Commit.
        /// </summary>
        public void Dispose()
        {
            if (_started) _document.IsModifiable = _started = false;
        }
    }

    public class FilteredElementCollector
    {
        private IEnumerable<Element> _elements;

        public FilteredElementCollector(Document document) { _elements = document.Elements; }

        public FilteredElementCollector(Document document, ICollection<ElementId> elementIds)
        {
            _elements = elementIds.Select(document.GetElement).Where(e => e is not null);
        }

        public FilteredElementCollector WhereElementIsNotElementType()
        {
            _elements = _elements.Where(e => e is not ElementType);
            return this;
        }

        public IList<Element> ToElements() => _elements.ToList();
    }

    public class ElementSet { }
}

namespace Autodesk.Revit.DB.Analysis
{
    public class EnergyAnalysisDetailModel : Autodesk.Revit.DB.Element { }
    public class EnergyAnalysisSpace : Autodesk.Revit.DB.Element { }
    public class EnergyAnalysisSurface : Autodesk.Revit.DB.Element { }
    public class EnergyAnalysisOpening : Autodesk.Revit.DB.Element { }
}

namespace Autodesk.Revit.DB.Plumbing
{
    public class PipeSegment : Autodesk.Revit.DB.Element { }
}

namespace Autodesk.Revit.ApplicationServices
{
    public class Application
    {
        public string VersionNumber { get; set; }
        public string Username { get; set; }
        public string LoginUserId { get; set; }
    }
}

namespace Autodesk.Revit.Attributes
{
    public enum TransactionMode { ReadOnly, Manual }

    [AttributeUsage(AttributeTargets.Class)]
    public class TransactionAttribute : Attribute
    {
        public TransactionAttribute(TransactionMode mode) { Mode = mode; }
        public TransactionMode Mode { get; }
    }
}

namespace Autodesk.Revit.UI.Selection
{
    using Autodesk.Revit.DB;

    public class Selection
    {
        private List<ElementId> _ids = new List<ElementId>();
        public ICollection<ElementId> GetElementIds() => _ids.ToList();
        public void SetElementIds(ICollection<ElementId> elementIds) { _ids = elementIds.Distinct().ToList(); }
    }
}

namespace Autodesk.Revit.UI.Events
{
    public class ViewActivatedEventArgs : EventArgs { }
}

namespace Autodesk.Revit.UI
{
    using Autodesk.Revit.DB;
    using Autodesk.Revit.UI.Events;

    public enum Result { Failed = -1, Succeeded = 0, Cancelled = 1 }
    public enum ExternalEventRequest { Accepted, Denied }

    public interface IExternalCommand
    {
        Result Execute(ExternalCommandData commandData, ref string message, ElementSet elements);
    }

    public interface IExternalApplication
    {
        Result OnStartup(UIControlledApplication application);
        Result OnShutdown(UIControlledApplication application);
    }

    public interface IExternalEventHandler
    {
        void Execute(UIApplication app);
        string GetName();
    }

    /// <summary>Raise runs the handler at once with the running session's UIApplication.</summary>
    public class ExternalEvent
    {
        private readonly IExternalEventHandler _handler;
        private ExternalEvent(IExternalEventHandler handler) { _handler = handler; }

        public static ExternalEvent Create(IExternalEventHandler handler) => new ExternalEvent(handler);

        /// <summary>
        /// Revit queues the request and calls the handler later, when it is idle. Here, code after
        /// Raise already sees the handler's effects, which it would not in Revit.
        /// </summary>
        public ExternalEventRequest Raise()
        {
            if (UIApplication.Session is null) return ExternalEventRequest.Denied;
            _handler.Execute(UIApplication.Session);
            return ExternalEventRequest.Accepted;
        }
    }

    public class ExternalCommandData
    {
        public ExternalCommandData(UIApplication application) { Application = application; }
        public UIApplication Application { get; set; }
    }

    public class UIApplication
    {
        private UIDocument _activeUIDocument;

        /// <summary>The application of the running session: the one created last.</summary>
        internal static UIApplication Session { get; private set; }

        public UIApplication(Autodesk.Revit.ApplicationServices.Application application)
        {
            Application = application;
            Session = this;
        }

        public Autodesk.Revit.ApplicationServices.Application Application { get; }

        public UIDocument ActiveUIDocument
        {
            get => _activeUIDocument;
            set
            {
                _activeUIDocument = value;
                if (value is not null) value.Application = this;
            }
        }

        public event EventHandler<ViewActivatedEventArgs> ViewActivated;

        internal void OnViewActivated() => ViewActivated?.Invoke(this, new ViewActivatedEventArgs());
    }

    public class UIDocument
    {
        private View _activeView;

        public UIDocument(Document document) { Document = document; }

        public Document Document { get; }
        public UIApplication Application { get; internal set; }
        public Autodesk.Revit.UI.Selection.Selection Selection { get; } = new Autodesk.Revit.UI.Selection.Selection();

        /// <summary>Setting the view raises the application's ViewActivated, as switching views in Revit does.</summary>
        public View ActiveView
        {
            get => _activeView;
            set { _activeView = value; Application?.OnViewActivated(); }
        }

        /// <summary>Zooming the view to the elements is the renderer's work; the stand-in only checks the ids.</summary>
        public void ShowElements(ICollection<ElementId> elementIds)
        {
            if (elementIds.Count == 0) throw new ArgumentException("The collection of element ids is empty.");
        }
    }

    public class RibbonItemData
    {
        protected RibbonItemData(string name, string text) { Name = name; Text = text; }
        public string Name { get; }
        public string Text { get; }
    }

    public class PushButtonData : RibbonItemData
    {
        public PushButtonData(string name, string text, string assemblyName, string className) : base(name, text)
        {
            AssemblyName = assemblyName;
            ClassName = className;
        }
        public string AssemblyName { get; }
        public string ClassName { get; }
        public string ToolTip { get; set; }
        public System.Windows.Media.ImageSource Image { get; set; }
        public System.Windows.Media.ImageSource LargeImage { get; set; }
    }

    public class RibbonItem
    {
        internal RibbonItem(RibbonItemData data) { Name = data.Name; }
        public string Name { get; }
    }

    public class RibbonPanel
    {
        private readonly List<RibbonItem> _items = new List<RibbonItem>();
        internal RibbonPanel(string name) { Name = name; }
        public string Name { get; }

        public RibbonItem AddItem(RibbonItemData itemData)
        {
            if (_items.Any(i => i.Name == itemData.Name))
                throw new ArgumentException("An item named " + itemData.Name + " already exists.");
            var item = new RibbonItem(itemData);
            _items.Add(item);
            return item;
        }
    }

    public class UIControlledApplication
    {
        private readonly HashSet<string> _tabs = new HashSet<string>();

        public void CreateRibbonTab(string tabName)
        {
            if (!_tabs.Add(tabName))
                throw new ArgumentException("A tab named " + tabName + " already exists.");
        }

        public RibbonPanel CreateRibbonPanel(string tabName, string panelName)
        {
            if (!_tabs.Contains(tabName))
                throw new ArgumentException("No tab named " + tabName + " exists.");
            // The panel is not kept anywhere, so a second panel with the same name on one tab is
            // accepted here. Revit throws for a duplicate panel name on a tab.
            return new RibbonPanel(panelName);
        }
    }
}
