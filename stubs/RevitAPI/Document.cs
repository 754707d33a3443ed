// Part of the plain stand-in for Revit's API: element ids, elements, parameters, the document
// as an in-memory table of elements, transactions that really roll back, and the collector.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Xml.Linq;

namespace Autodesk.Revit.DB
{
    /// <summary>
    /// Elements sit in a dictionary keyed by id. Every change records an undo action through
    /// Document.Changed, which throws when no transaction is open, and a Transaction or
    /// SubTransaction rollback replays those actions newest first down to its mark. Unlike Revit,
    /// Commit runs no regeneration or failure handling and either returns Committed or throws. A
    /// collector with no filter yields every element, whereas Revit requires a filter before a
    /// collector is read.
    /// </summary>
    public class ElementId : IComparable<ElementId>
    {
        public static readonly ElementId InvalidElementId = new ElementId(-1);
        public ElementId(int id) { Value = id; }
        public ElementId(long id) { Value = id; }
        public ElementId(BuiltInCategory category) { Value = (long)category; }
        public ElementId(BuiltInParameter parameter) { Value = (long)parameter; }
        public long Value { get; private set; }
        public override bool Equals(object obj) { ElementId other = obj as ElementId; return !ReferenceEquals(other, null) && other.Value == Value; }
        public override int GetHashCode() { return Value.GetHashCode(); }
        public override string ToString() { return Value.ToString(System.Globalization.CultureInfo.InvariantCulture); }
        public int CompareTo(ElementId other) { return Value.CompareTo(other.Value); }
        public static bool operator ==(ElementId a, ElementId b) { return ReferenceEquals(a, null) ? ReferenceEquals(b, null) : a.Equals(b); }
        public static bool operator !=(ElementId a, ElementId b) { return !(a == b); }
    }

    /// <summary>
    /// Insert appends without checking for duplicates and returns nothing, whereas Revit's
    /// ElementSet holds each element once and its Insert reports whether it added one.
    /// </summary>
    public class ElementSet : IEnumerable
    {
        private readonly List<Element> _items = new List<Element>();
        public void Insert(Element element) { _items.Add(element); }
        public int Size { get { return _items.Count; } }
        public bool IsEmpty { get { return _items.Count == 0; } }
        public IEnumerator GetEnumerator() { return _items.GetEnumerator(); }
    }

    public class Category
    {
        internal Category(BuiltInCategory category) { BuiltInCategory = category; Id = new ElementId(category); Name = BuiltIns.CategoryName(category); }
        public ElementId Id { get; private set; }
        public string Name { get; private set; }
        public BuiltInCategory BuiltInCategory { get; private set; }
        public override bool Equals(object obj) { Category other = obj as Category; return other != null && other.Id == Id; }
        public override int GetHashCode() { return Id.GetHashCode(); }
    }

    public enum StorageType { None, Integer, Double, String, ElementId }

    public class Definition
    {
        internal Definition(string name) { Name = name; }
        public string Name { get; private set; }
    }

    public class Parameter
    {
        private readonly Element _owner;
        private object _value;
        internal Parameter(Element owner, string name, StorageType type, object value, bool readOnly)
        {
            _owner = owner; Definition = new Definition(name); StorageType = type; _value = value; IsReadOnly = readOnly;
        }
        public Definition Definition { get; private set; }
        public Element Element { get { return _owner; } }
        public StorageType StorageType { get; private set; }
        public bool IsReadOnly { get; internal set; }
        public bool HasValue { get { return _value != null; } }
        /// <summary>
        /// The id is a hash of the name, so it is never negative and every parameter with the same
        /// name shares it, whereas Revit gives a built-in parameter its negative BuiltInParameter
        /// value as its id.
        /// </summary>
        public ElementId Id { get { return new ElementId(Definition.Name.GetHashCode() & 0x7fffffff); } }
        internal object RawValue { get { return _value; } }
        public string AsString() { return StorageType == StorageType.String ? (string)_value : null; }
        public double AsDouble() { return _value is double ? (double)_value : _value is int ? (int)_value : 0.0; }
        public int AsInteger() { return _value is int ? (int)_value : _value is double ? (int)(double)_value : 0; }
        public ElementId AsElementId() { return _value as ElementId ?? ElementId.InvalidElementId; }
        public bool Set(string value) { return SetRaw(value, StorageType.String); }
        public bool Set(double value) { return SetRaw(value, StorageType.Double); }
        public bool Set(int value) { return StorageType == StorageType.Double ? SetRaw((double)value, StorageType.Double) : SetRaw(value, StorageType.Integer); }
        public bool Set(ElementId value) { return SetRaw(value, StorageType.ElementId); }
        private bool SetRaw(object value, StorageType type)
        {
            if (IsReadOnly) throw new Autodesk.Revit.Exceptions.InvalidOperationException("The parameter is read-only.");
            if (type != StorageType) throw new Autodesk.Revit.Exceptions.ArgumentException("The parameter's storage type is " + StorageType + ".");
            object old = _value;
            _owner.Document.Changed(() => _value = old);
            _value = value;
            _owner.OnParameterChanged(this);
            return true;
        }
    }

    public class Element
    {
        private readonly Dictionary<string, Parameter> _parameters = new Dictionary<string, Parameter>(StringComparer.Ordinal);
        private bool _pinned;
        private string _name;
        internal ElementId TypeIdValue = ElementId.InvalidElementId;
        internal ElementId LevelIdValue = ElementId.InvalidElementId;

        public Document Document { get; internal set; }
        public ElementId Id { get; internal set; }
        public string UniqueId { get; internal set; }
        public Category Category { get; internal set; }
        public virtual string Name { get { return _name ?? ""; } set { string old = _name; Changed(() => _name = old); _name = value; } }
        public bool Pinned { get { return _pinned; } set { bool old = _pinned; Changed(() => _pinned = old); _pinned = value; } }
        internal bool PinnedValue { set { _pinned = value; } }
        public virtual ElementId LevelId { get { return LevelIdValue; } }
        /// <summary>
        /// Groups do not exist here, so this is InvalidElementId even for elements that Revit would
        /// report as members of a group.
        /// </summary>
        public ElementId GroupId { get { return ElementId.InvalidElementId; } }
        public ElementId OwnerViewId { get { ViewSpecificElement v = this as ViewSpecificElement; return v == null ? ElementId.InvalidElementId : v.OwnerView; } }

        /// <summary>Extensible storage: each schema's field values, kept in the model file.</summary>
        internal Dictionary<Guid, ExtensibleStorage.Entity> Entities = new Dictionary<Guid, ExtensibleStorage.Entity>();
        public ExtensibleStorage.Entity GetEntity(ExtensibleStorage.Schema schema)
        {
            ExtensibleStorage.Entity entity;
            return Entities.TryGetValue(schema.GUID, out entity) ? entity : new ExtensibleStorage.Entity();
        }
        public void SetEntity(ExtensibleStorage.Entity entity)
        {
            Dictionary<Guid, ExtensibleStorage.Entity> old = new Dictionary<Guid, ExtensibleStorage.Entity>(Entities);
            Changed(() => Entities = old);
            Entities[entity.Schema.GUID] = entity;
        }
        public ElementId GetTypeId() { return TypeIdValue; }
        public virtual Location Location { get { return null; } }

        /// <summary>The face a face reference points at.</summary>
        public GeometryObject GetGeometryObjectFromReference(Reference reference)
        {
            HostObject host = this as HostObject;
            return host == null ? null : host.FaceAt(reference.FaceIndex);
        }
        public ICollection<Parameter> Parameters { get { return _parameters.Values; } }

        public Parameter LookupParameter(string name)
        {
            Parameter parameter;
            return name != null && _parameters.TryGetValue(name, out parameter) ? parameter : null;
        }

        public Parameter get_Parameter(BuiltInParameter parameter)
        {
            return LookupParameter(BuiltIns.ParameterName(parameter)) ?? BuiltInParameterValue(parameter);
        }

        /// <summary>Built-in parameters that are computed from the element rather than stored.</summary>
        internal virtual Parameter BuiltInParameterValue(BuiltInParameter parameter) { return null; }

        /// <summary>Adds (or returns) a parameter; used by the model reader and by elements themselves.</summary>
        internal Parameter AddParameter(string name, StorageType type, object value, bool readOnly = false)
        {
            Parameter parameter = new Parameter(this, name, type, value, readOnly);
            _parameters[name] = parameter;
            return parameter;
        }

        internal Parameter EnsureParameter(string name, StorageType type)
        {
            return LookupParameter(name) ?? AddParameter(name, type, type == StorageType.String ? (object)"" : null);
        }

        internal virtual void OnParameterChanged(Parameter parameter) { }

        /// <summary>Connector links read from the model file: connector index to "elementId:index".</summary>
        internal readonly List<KeyValuePair<int, string>> PendingLinks = new List<KeyValuePair<int, string>>();

        /// <summary>
        /// The view argument is ignored, and the result is the union of the element's solids. Revit
        /// can return a view-specific box when a view is given.
        /// </summary>
        public virtual BoundingBoxXYZ get_BoundingBox(View view)
        {
            BoundingBoxXYZ result = null;
            foreach (Solid solid in Solids()) result = BoundingBoxXYZ.Union(result, solid.GetBoundingBox());
            return result;
        }

        /// <summary>
        /// The options are ignored, so view and detail level do not change the result, and only
        /// solids are returned, unlike Revit, where the options shape the geometry.
        /// </summary>
        public GeometryElement get_Geometry(Options options) { return new GeometryElement(Solids().Cast<GeometryObject>().ToList()); }

        /// <summary>The element's solids in model coordinates.</summary>
        internal virtual IEnumerable<Solid> Solids() { return Boxes.Select(b => Solid.Box(b.Min, b.Max)); }

        /// <summary>Box geometry given in the model file (min/max in model coordinates).</summary>
        internal readonly List<BoundingBoxXYZ> Boxes = new List<BoundingBoxXYZ>();

        /// <summary>The solids the saved model lists (created geometry).</summary>
        internal virtual IEnumerable<Solid> SavedSolids() { return Enumerable.Empty<Solid>(); }

        /// <summary>Ids this element needs; deleting one of them deletes this element too.</summary>
        internal virtual IEnumerable<ElementId> Dependencies() { return Enumerable.Empty<ElementId>(); }

        internal void Changed(Action undo) { if (Document != null) Document.Changed(undo); }

        internal virtual void Read(XElement node, ModelReader reader) { }
        internal virtual void Write(XElement node) { }
        internal virtual void Move(XYZ vector) { throw new Autodesk.Revit.Exceptions.InvalidOperationException("The element cannot be moved."); }
        internal virtual void Rotate(Transform rotation) { throw new Autodesk.Revit.Exceptions.InvalidOperationException("The element cannot be rotated."); }
    }

    public class ElementType : Element
    {
        public string FamilyName { get { Parameter p = LookupParameter("Family Name"); return p == null ? "" : p.AsString(); } }
    }

    /// <summary>
    /// The document: an in-memory table of elements, with an undo log that the transactions use.
    /// Every change to an element goes through Changed, which needs an open transaction.
    /// </summary>
    public class Document
    {
        private readonly Dictionary<long, Element> _elements = new Dictionary<long, Element>();
        private readonly List<Action> _undo = new List<Action>();
        private long _nextId = 1;
        internal Transaction Open;
        private View _activeView;

        public Document() { Title = "Project1"; }
        public string Title { get; set; }
        public string PathName { get; internal set; }
        public bool IsLinked { get; internal set; }
        public Autodesk.Revit.ApplicationServices.Application Application { get; internal set; }
        public View ActiveView { get { return _activeView; } set { _activeView = value; } }
        internal readonly List<ElementId> SelectionIds = new List<ElementId>();
        internal readonly Queue<XElement> Picks = new Queue<XElement>();

        public IEnumerable<Element> AllElements { get { return _elements.Values.OrderBy(e => e.Id.Value).ToList(); } }

        public Element GetElement(ElementId id)
        {
            Element element;
            return id != null && _elements.TryGetValue(id.Value, out element) ? element : null;
        }

        public Element GetElement(string uniqueId)
        {
            return _elements.Values.FirstOrDefault(e => e.UniqueId == uniqueId);
        }

        public Element GetElement(Reference reference) { return reference == null ? null : GetElement(reference.ElementId); }

        /// <summary>Adds an element read from a model file (no transaction needed).</summary>
        internal void AddLoaded(Element element, long id)
        {
            element.Document = this;
            element.Id = new ElementId(id);
            if (string.IsNullOrEmpty(element.UniqueId)) element.UniqueId = "uid-" + id;
            _elements[id] = element;
            if (id >= _nextId) _nextId = id + 1;
        }

        /// <summary>Adds a new element inside a transaction; rolled back with it.</summary>
        internal T Add<T>(T element) where T : Element
        {
            Changed(() => _elements.Remove(element.Id.Value));
            long id = _nextId++;
            element.Document = this;
            element.Id = new ElementId(id);
            element.UniqueId = "uid-" + id;
            _elements[id] = element;
            return element;
        }

        public ICollection<ElementId> Delete(ElementId id)
        {
            Element element = GetElement(id);
            if (element == null) throw new Autodesk.Revit.Exceptions.ArgumentException("The element does not exist in the document.");
            List<ElementId> deleted = new List<ElementId>();
            foreach (Element dependent in _elements.Values.Where(e => e.Id != id && DependsOn(e, id)).ToList())
                deleted.AddRange(Delete(dependent.Id));
            Changed(() => _elements[id.Value] = element);
            _elements.Remove(id.Value);
            deleted.Add(id);
            return deleted;
        }

        public ICollection<ElementId> Delete(ICollection<ElementId> ids)
        {
            List<ElementId> deleted = new List<ElementId>();
            foreach (ElementId id in ids) if (GetElement(id) != null) deleted.AddRange(Delete(id));
            return deleted;
        }

        internal virtual bool DependsOn(Element element, ElementId id) { return element.Dependencies().Contains(id); }

        public void Regenerate() { Mep.Regenerate(this); }

        /// <summary>Elements whose connectors moved since the last regeneration.</summary>
        internal readonly List<Element> Dirty = new List<Element>();

        public ElementId GetDefaultElementTypeId(ElementTypeGroup group)
        {
            // Every group other than TextNoteType and FilledRegionType gets the first
            // ViewFamilyType of any view family, whereas Revit returns the default type of the
            // requested group.
            Type type = group == ElementTypeGroup.TextNoteType ? typeof(TextNoteType) : group == ElementTypeGroup.FilledRegionType ? typeof(FilledRegionType) : typeof(ViewFamilyType);
            return new FilteredElementCollector(this).OfClass(type).FirstElementId();
        }

        /// <summary>Writes each view as a plain one-page PDF naming the view and listing its elements.</summary>
        public bool Export(string folder, IList<ElementId> viewIds, PDFExportOptions options)
        {
            // Options other than FileName are ignored, and the page holds only text lines, unlike
            // Revit's export, which prints the view's drawing.
            foreach (ElementId id in viewIds)
            {
                View view = GetElement(id) as View;
                if (view == null) throw new Autodesk.Revit.Exceptions.ArgumentException("viewIds holds an element that is not a view.");
                List<string> lines = new List<string> { "View: " + view.Name };
                lines.AddRange(AllElements.Where(e => e.OwnerViewId == id || view.Shows(e)).Select(e => e.GetType().Name + " " + e.Id + " " + e.Name + (e is TextNote ? " " + ((TextNote)e).Text : "")));
                string name = string.IsNullOrEmpty(options.FileName) ? view.Name : options.FileName;
                PdfText.Write(System.IO.Path.Combine(folder, name.EndsWith(".pdf", StringComparison.OrdinalIgnoreCase) ? name : name + ".pdf"), lines);
            }
            return true;
        }
        /// <summary>
        /// An empty Units object is returned, so no project unit settings exist to pass on to
        /// parsing or formatting.
        /// </summary>
        public Units GetUnits() { return new Units(); }
        public SiteLocation SiteLocation { get { return AllElements.OfType<SiteLocation>().FirstOrDefault(); } }
        public Autodesk.Revit.Creation.Document Create { get { return new Autodesk.Revit.Creation.Document(this); } }

        internal void Changed(Action undo)
        {
            if (Open == null) throw new Autodesk.Revit.Exceptions.ModificationOutsideTransactionException();
            _undo.Add(undo);
        }

        internal int UndoMark { get { return _undo.Count; } }

        internal void UndoTo(int mark)
        {
            Dirty.Clear();
            for (int i = _undo.Count - 1; i >= mark; i--) _undo[i]();
            _undo.RemoveRange(mark, _undo.Count - mark);
        }

        internal void ForgetUndo() { _undo.Clear(); }
    }

    public enum TransactionStatus { Uninitialized, Started, RolledBack, Committed, Pending, Error, Proceed }

    public class Transaction : IDisposable
    {
        private readonly Document _document;
        private int _mark;
        public Transaction(Document document) { _document = document; }
        public Transaction(Document document, string name) : this(document) { Name = name; }
        public string Name { get; private set; }
        private TransactionStatus _status = TransactionStatus.Uninitialized;
        public TransactionStatus GetStatus() { return _status; }
        public TransactionStatus Start(string name) { Name = name; return Start(); }
        public TransactionStatus Start()
        {
            if (_document.Open != null) throw new Autodesk.Revit.Exceptions.InvalidOperationException("A transaction is already open in this document.");
            if (_document.IsLinked) throw new Autodesk.Revit.Exceptions.InvalidOperationException("A linked document cannot be modified.");
            _document.Open = this;
            _mark = _document.UndoMark;
            _status = TransactionStatus.Started;
            return _status;
        }
        /// <summary>
        /// Unlike Revit, Commit does not regenerate the document, run failure processing or ever
        /// return RolledBack. It clears the whole undo log, so nothing committed can be rolled back
        /// afterwards.
        /// </summary>
        public TransactionStatus Commit()
        {
            if (_status != TransactionStatus.Started) throw new Autodesk.Revit.Exceptions.InvalidOperationException("The transaction has not been started.");
            _document.Open = null;
            _document.ForgetUndo();
            _status = TransactionStatus.Committed;
            return _status;
        }
        public TransactionStatus RollBack()
        {
            if (_status != TransactionStatus.Started) throw new Autodesk.Revit.Exceptions.InvalidOperationException("The transaction has not been started.");
            _document.UndoTo(_mark);
            _document.Open = null;
            _document.ForgetUndo();
            _status = TransactionStatus.RolledBack;
            return _status;
        }
        public void Dispose() { if (_status == TransactionStatus.Started) RollBack(); }
    }

    public class SubTransaction : IDisposable
    {
        private readonly Document _document;
        private int _mark;
        private TransactionStatus _status = TransactionStatus.Uninitialized;
        public SubTransaction(Document document) { _document = document; }
        public TransactionStatus GetStatus() { return _status; }
        public TransactionStatus Start()
        {
            if (_document.Open == null) throw new Autodesk.Revit.Exceptions.InvalidOperationException("A SubTransaction can only be started inside an open Transaction.");
            _mark = _document.UndoMark;
            _status = TransactionStatus.Started;
            return _status;
        }
        public TransactionStatus Commit() { Check(); _status = TransactionStatus.Committed; return _status; }
        public TransactionStatus RollBack() { Check(); _document.UndoTo(_mark); _status = TransactionStatus.RolledBack; return _status; }
        private void Check() { if (_status != TransactionStatus.Started) throw new Autodesk.Revit.Exceptions.InvalidOperationException("The sub-transaction has not been started."); }
        public void Dispose() { if (_status == TransactionStatus.Started && _document.Open != null) RollBack(); }
    }


    public abstract class ElementFilter
    {
        internal abstract bool Passes(Element element);
    }

    public class ElementCategoryFilter : ElementFilter
    {
        private readonly ElementId _category;
        public ElementCategoryFilter(BuiltInCategory category) { _category = new ElementId(category); }
        internal override bool Passes(Element element) { return element.Category != null && element.Category.Id == _category; }
    }

    public class ElementMulticategoryFilter : ElementFilter
    {
        private readonly HashSet<ElementId> _categories;
        public ElementMulticategoryFilter(ICollection<BuiltInCategory> categories) { _categories = new HashSet<ElementId>(categories.Select(c => new ElementId(c))); }
        public ElementMulticategoryFilter(ICollection<ElementId> categoryIds) { _categories = new HashSet<ElementId>(categoryIds); }
        internal override bool Passes(Element element) { return element.Category != null && _categories.Contains(element.Category.Id); }
    }



    /// <summary>Filters the document's elements; a view-scoped collector keeps what the view shows.</summary>
    public class FilteredElementCollector : IEnumerable<Element>
    {
        private IEnumerable<Element> _items;
        /// <summary>
        /// No filter is needed before reading, and a bare collector yields every element, while
        /// Revit's collector throws when it is read with no filter applied.
        /// </summary>
        public FilteredElementCollector(Document document) { _items = document.AllElements; }
        public FilteredElementCollector(Document document, ElementId viewId)
        {
            View view = document.GetElement(viewId) as View;
            if (view == null) throw new Autodesk.Revit.Exceptions.ArgumentException("viewId is not a view.");
            _items = document.AllElements.Where(view.Shows);
        }
        /// <summary>Elements of a linked model that the host view shows.</summary>
        public FilteredElementCollector(Document document, ElementId viewId, ElementId linkId)
        {
            View view = document.GetElement(viewId) as View;
            RevitLinkInstance link = document.GetElement(linkId) as RevitLinkInstance;
            if (view == null || link == null || link.GetLinkDocument() == null) throw new Autodesk.Revit.Exceptions.ArgumentException("viewId or linkId is invalid.");
            _items = link.GetLinkDocument().AllElements.Where(e => view.Shows(e, link.GetTotalTransform()));
        }
        public FilteredElementCollector(Document document, ICollection<ElementId> ids) { _items = ids.Select(document.GetElement).Where(e => e != null).ToList(); }
        public FilteredElementCollector OfClass(Type type) { _items = _items.Where(e => type.IsInstanceOfType(e)); return this; }
        public FilteredElementCollector OfCategory(BuiltInCategory category) { ElementId id = new ElementId(category); _items = _items.Where(e => e.Category != null && e.Category.Id == id); return this; }
        public FilteredElementCollector WhereElementIsNotElementType() { _items = _items.Where(e => !(e is ElementType)); return this; }
        public FilteredElementCollector WherePasses(ElementFilter filter) { _items = _items.Where(filter.Passes); return this; }
        public IList<Element> ToElements() { return _items.ToList(); }
        public ICollection<ElementId> ToElementIds() { return _items.Select(e => e.Id).ToList(); }
        public ElementId FirstElementId() { Element e = _items.FirstOrDefault(); return e == null ? ElementId.InvalidElementId : e.Id; }
        public int GetElementCount() { return _items.Count(); }
        public IEnumerator<Element> GetEnumerator() { return _items.ToList().GetEnumerator(); }
        IEnumerator IEnumerable.GetEnumerator() { return GetEnumerator(); }
    }
}
