// Part of the plain stand-in for Revit's API: view-specific elements (filled regions, detail
// curves, text notes) and their overrides, view types and duplication, crop shapes, extensible
// storage kept in the model file, rays cast at element faces, and PDF export (a renderer is not
// rebuilt: the PDF is one page naming the view and listing its elements).
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Xml.Linq;

namespace Autodesk.Revit.DB
{
    public class Color
    {
        public Color(byte red, byte green, byte blue) { Red = red; Green = green; Blue = blue; }
        public byte Red { get; private set; }
        public byte Green { get; private set; }
        public byte Blue { get; private set; }
        public override string ToString() { return Red + "," + Green + "," + Blue; }
    }

    public class OverrideGraphicSettings
    {
        internal int Transparency;
        internal Color LineColor;
        public OverrideGraphicSettings SetSurfaceTransparency(int transparency) { Transparency = transparency; return this; }
        public OverrideGraphicSettings SetProjectionLineColor(Color color) { LineColor = color; return this; }
    }

    public enum ViewFamily { Invalid, ThreeDimensional, FloorPlan, CeilingPlan, Section, Elevation, Sheet, Drafting }
    public enum ViewDuplicateOption { Duplicate, WithDetailing, AsDependent }
    public enum ElementTypeGroup { TextNoteType, FilledRegionType, ViewType3D }

    public class ViewFamilyType : ElementType
    {
        public ViewFamily ViewFamily { get; internal set; }
        internal override void Read(XElement node, ModelReader reader) { ViewFamily = (ViewFamily)Enum.Parse(typeof(ViewFamily), (string)node.Attribute("family") ?? "ThreeDimensional"); }
        internal override void Write(XElement node) { node.SetAttributeValue("family", ViewFamily); }
    }

    public class TextNoteType : ElementType { }

    public class GraphicsStyle : Element
    {
        public Category GraphicsStyleCategory { get { return Category; } }
    }

    public class FilledRegionType : ElementType
    {
        public bool IsMasking { get; set; }
        public ElementId ForegroundPatternId { get; set; }
        public Color ForegroundPatternColor { get; set; }
        public ElementId BackgroundPatternId { get; set; }
        public ElementType Duplicate(string name)
        {
            FilledRegionType copy = Document.Add(new FilledRegionType { IsMasking = IsMasking, ForegroundPatternId = ForegroundPatternId, BackgroundPatternId = BackgroundPatternId });
            copy.Name = name;
            return copy;
        }
        internal override void Write(XElement node) { if (ForegroundPatternColor != null) node.SetAttributeValue("color", ForegroundPatternColor.ToString()); }
    }

    /// <summary>An element drawn in one view only.</summary>
    public abstract class ViewSpecificElement : Element
    {
        internal ElementId OwnerView = ElementId.InvalidElementId;
        internal override IEnumerable<ElementId> Dependencies() { return new[] { OwnerView }; }
        internal void Place(View view) { OwnerView = view.Id; }
        internal override void Write(XElement node)
        {
            node.SetAttributeValue("ownerView", OwnerView.ToString());
            View view = Document.GetElement(OwnerView) as View;
            OverrideGraphicSettings o;
            if (view != null && view.Overrides.TryGetValue(Id, out o))
            {
                if (o.Transparency != 0) node.SetAttributeValue("transparency", o.Transparency);
                if (o.LineColor != null) node.SetAttributeValue("lineColor", o.LineColor.ToString());
            }
        }
        internal override void Read(XElement node, ModelReader reader) { OwnerView = ModelReader.Id((string)node.Attribute("ownerView")); }
    }

    public class FilledRegion : ViewSpecificElement
    {
        internal List<List<XYZ>> Loops = new List<List<XYZ>>();
        internal ElementId LineStyle = ElementId.InvalidElementId;
        public static FilledRegion Create(Document document, ElementId typeId, ElementId viewId, IList<CurveLoop> boundaries)
        {
            View view = document.GetElement(viewId) as View;
            if (view == null || !(document.GetElement(typeId) is FilledRegionType)) throw new Autodesk.Revit.Exceptions.ArgumentException("typeId or viewId is invalid.");
            if (boundaries.Any(l => l.IsOpen())) throw new Autodesk.Revit.Exceptions.ArgumentException("The boundary loops must be closed.");
            FilledRegion region = document.Add(new FilledRegion { TypeIdValue = typeId, Loops = boundaries.Select(l => l.Polygon()).ToList(), Category = new Category(BuiltInCategory.OST_DetailComponents) });
            region.Place(view);
            return region;
        }
        public void SetLineStyleId(ElementId id) { ElementId old = LineStyle; Changed(() => LineStyle = old); LineStyle = id; }
        public static IList<ElementId> GetValidLineStyleIdsForFilledRegion(Document document)
        {
            return new FilteredElementCollector(document).OfClass(typeof(GraphicsStyle)).ToElementIds().ToList();
        }
        internal override void Read(XElement node, ModelReader reader)
        {
            base.Read(node, reader);
            Loops = node.Elements("Loop").Select(l => ((string)l.Attribute("points")).Split(' ').Select(p => XYZ.Parse(p)).ToList()).ToList();
        }
        internal override void Write(XElement node)
        {
            base.Write(node);
            foreach (List<XYZ> loop in Loops) node.Add(new XElement("Loop", new XAttribute("points", string.Join(" ", loop.Select(p => XYZ.R(p.X) + "," + XYZ.R(p.Y))))));
        }
    }

    public class DetailCurve : ViewSpecificElement
    {
        public Curve GeometryCurve { get; internal set; }
        internal override void Read(XElement node, ModelReader reader) { base.Read(node, reader); GeometryCurve = Line.CreateBound(XYZ.Parse((string)node.Attribute("from")), XYZ.Parse((string)node.Attribute("to"))); }
        internal override void Write(XElement node) { base.Write(node); node.SetAttributeValue("from", GeometryCurve.GetEndPoint(0).ToText()); node.SetAttributeValue("to", GeometryCurve.GetEndPoint(1).ToText()); }
    }

    public class TextNote : ViewSpecificElement
    {
        private string _text;
        public XYZ Coord { get; internal set; }
        public string Text { get { return _text; } set { string old = _text; Changed(() => _text = old); _text = value; } }
        public static TextNote Create(Document document, ElementId viewId, XYZ position, string text, ElementId typeId)
        {
            View view = document.GetElement(viewId) as View;
            if (view == null || !(document.GetElement(typeId) is TextNoteType)) throw new Autodesk.Revit.Exceptions.ArgumentException("viewId or typeId is invalid.");
            TextNote note = document.Add(new TextNote { _text = text, Coord = position, TypeIdValue = typeId, Category = new Category(BuiltInCategory.OST_TextNotes) });
            note.Place(view);
            return note;
        }
        internal override void Read(XElement node, ModelReader reader) { base.Read(node, reader); _text = (string)node.Attribute("text"); Coord = XYZ.Parse((string)node.Attribute("at")); }
        internal override void Write(XElement node) { base.Write(node); node.SetAttributeValue("text", _text); node.SetAttributeValue("at", Coord.ToText()); }
    }

    public class PDFExportOptions
    {
        public string FileName { get; set; }
    }

    public enum FindReferenceTarget { Element, Mesh, Edge, Curve, Face, All }

    public class ReferenceWithContext
    {
        private readonly Reference _reference;
        internal ReferenceWithContext(Reference reference, double proximity) { _reference = reference; Proximity = proximity; }
        public double Proximity { get; private set; }
        public Reference GetReference() { return _reference; }
    }

    /// <summary>Casts rays at the faces of the filtered elements' solids, links through their transforms.</summary>
    public class ReferenceIntersector : IDisposable
    {
        private readonly ElementFilter _filter;
        private readonly View3D _view;
        public ReferenceIntersector(ElementFilter filter, FindReferenceTarget target, View3D view) { _filter = filter; _view = view; }
        public bool FindReferencesInRevitLinks { get; set; }

        public IList<ReferenceWithContext> Find(XYZ origin, XYZ direction)
        {
            XYZ d = direction.Normalize();
            List<ReferenceWithContext> hits = new List<ReferenceWithContext>();
            Document document = _view.Document;
            foreach (Element element in document.AllElements)
            {
                RevitLinkInstance link = element as RevitLinkInstance;
                if (link != null)
                {
                    if (!FindReferencesInRevitLinks || link.GetLinkDocument() == null) continue;
                    Transform t = link.GetTotalTransform();
                    foreach (Element linked in link.GetLinkDocument().AllElements.Where(_filter.Passes))
                        foreach (double hit in Hits(linked.Solids().Select(s => s.Transformed(t)), origin, d))
                            hits.Add(new ReferenceWithContext(new Reference(link.Id, linked.Id) { GlobalPoint = origin + d * hit }, hit));
                    continue;
                }
                if (!_filter.Passes(element)) continue;
                foreach (double hit in Hits(element.Solids(), origin, d))
                    hits.Add(new ReferenceWithContext(new Reference(element.Id, null) { GlobalPoint = origin + d * hit }, hit));
            }
            return hits.OrderBy(h => h.Proximity).ToList();
        }

        public ReferenceWithContext FindNearest(XYZ origin, XYZ direction) { return Find(origin, direction).FirstOrDefault(); }

        private static IEnumerable<double> Hits(IEnumerable<Solid> solids, XYZ origin, XYZ d)
        {
            foreach (Solid solid in solids)
            {
                foreach (PlanarFace face in solid.FaceList)
                {
                    XYZ n = face.FaceNormal;
                    double den = n.DotProduct(d);
                    if (Math.Abs(den) < 1e-12) continue;
                    double t = n.DotProduct(face.Loops[0][0] - origin) / den;
                    if (t > 1e-9 && face.Contains(origin + d * t)) yield return t;
                }
            }
        }

        public void Dispose() { }
    }
}

namespace Autodesk.Revit.DB.ExtensibleStorage
{
    public enum AccessLevel { Public, Vendor, Application }

    public class Field
    {
        internal Field(string name) { FieldName = name; }
        public string FieldName { get; private set; }
    }

    public class FieldBuilder
    {
        public FieldBuilder SetDocumentation(string documentation) { return this; }
    }

    /// <summary>A schema: registered for the session, like Revit's.</summary>
    public class Schema
    {
        internal static readonly Dictionary<Guid, Schema> Registry = new Dictionary<Guid, Schema>();
        internal readonly List<Field> Fields = new List<Field>();
        internal Schema(Guid guid, string name) { GUID = guid; SchemaName = name; }
        public Guid GUID { get; private set; }
        public string SchemaName { get; private set; }
        public static Schema Lookup(Guid guid) { Schema s; return Registry.TryGetValue(guid, out s) ? s : null; }
        public Field GetField(string name) { return Fields.FirstOrDefault(f => f.FieldName == name); }
        internal static Schema Register(Guid guid, string name, IEnumerable<string> fields)
        {
            Schema schema = Lookup(guid);
            if (schema == null) { schema = new Schema(guid, name); Registry[guid] = schema; }
            foreach (string f in fields) if (schema.GetField(f) == null) schema.Fields.Add(new Field(f));
            return schema;
        }
    }

    public class SchemaBuilder : IDisposable
    {
        private readonly Guid _guid;
        private string _name;
        private readonly List<string> _fields = new List<string>();
        public SchemaBuilder(Guid guid) { _guid = guid; }
        public SchemaBuilder SetSchemaName(string name) { _name = name; return this; }
        public SchemaBuilder SetReadAccessLevel(AccessLevel level) { return this; }
        public SchemaBuilder SetWriteAccessLevel(AccessLevel level) { return this; }
        public FieldBuilder AddSimpleField(string name, Type type)
        {
            if (type != typeof(string)) throw new Autodesk.Revit.Exceptions.ArgumentException("Only string fields are supported.");
            _fields.Add(name);
            return new FieldBuilder();
        }
        public Schema Finish() { return Schema.Register(_guid, _name, _fields); }
        public void Dispose() { }
    }

    public class Entity
    {
        internal readonly Dictionary<string, string> Values = new Dictionary<string, string>();
        internal Entity() { }
        public Entity(Schema schema) { Schema = schema; }
        public Schema Schema { get; internal set; }
        public bool IsValid() { return Schema != null; }
        public void Set(Field field, string value) { Values[field.FieldName] = value; }
        public T Get<T>(Field field) { string v; return (T)(object)(Values.TryGetValue(field.FieldName, out v) ? v : null); }
    }
}
