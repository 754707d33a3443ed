// Part of the plain stand-in for Revit's API: levels, views, link and import instances, and
// moving or rotating elements.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Xml.Linq;

namespace Autodesk.Revit.DB
{
    public class Level : Element
    {
        private double _elevation;
        public double Elevation { get { return _elevation; } set { double old = _elevation; Changed(() => _elevation = old); _elevation = value; } }
        public double ProjectElevation { get { return _elevation; } }
        internal override void Read(XElement node, ModelReader reader) { _elevation = (double?)node.Attribute("elevation") ?? 0; }
        internal override void Write(XElement node) { node.SetAttributeValue("elevation", XYZ.R(_elevation)); }
        internal override Parameter BuiltInParameterValue(BuiltInParameter parameter)
        {
            return parameter == BuiltInParameter.LEVEL_ELEV ? new Parameter(this, "Elevation", StorageType.Double, _elevation, true) : null;
        }
    }

    public enum ViewType { Undefined, FloorPlan, CeilingPlan, Elevation, ThreeD, DrawingSheet, Section, Detail, EngineeringPlan, AreaPlan, Legend, DraftingView, Schedule }

    public class View : Element
    {
        internal ViewType TypeOfView = ViewType.Undefined;
        internal XYZ Right = XYZ.BasisX, Up = XYZ.BasisY, Direction = XYZ.BasisZ;
        internal readonly HashSet<ElementId> Hidden = new HashSet<ElementId>();
        private int _scale = 96;
        public ViewType ViewType { get { return TypeOfView; } }
        public bool IsTemplate { get; internal set; }
        public XYZ RightDirection { get { return Right; } }
        public XYZ UpDirection { get { return Up; } }
        public XYZ ViewDirection { get { return Direction; } }
        public XYZ Origin { get { return XYZ.Zero; } }
        public int Scale { get { return _scale; } set { int old = _scale; Changed(() => _scale = old); _scale = value; } }
        public virtual Level GenLevel { get { return Document.GetElement(LevelIdValue) as Level; } }

        /// <summary>What a view-scoped collector keeps.</summary>
        internal virtual bool Shows(Element element)
        {
            return !(element is ElementType) && !(element is View) && !Hidden.Contains(element.Id) && element.Category != null;
        }

        internal override void Read(XElement node, ModelReader reader)
        {
            TypeOfView = (ViewType)Enum.Parse(typeof(ViewType), (string)node.Attribute("viewType") ?? DefaultType.ToString());
            Right = XYZ.Parse((string)node.Attribute("right")) ?? Right;
            Up = XYZ.Parse((string)node.Attribute("up")) ?? Up;
            Direction = XYZ.Parse((string)node.Attribute("direction")) ?? Right.CrossProduct(Up);
            _scale = (int?)node.Attribute("scale") ?? 96;
            IsTemplate = (bool?)node.Attribute("template") ?? false;
            foreach (ElementId id in ModelReader.Ids((string)node.Attribute("hidden"))) Hidden.Add(id);
        }

        internal override void Write(XElement node)
        {
            node.SetAttributeValue("viewType", TypeOfView.ToString());
            node.SetAttributeValue("right", Right.ToText());
            node.SetAttributeValue("up", Up.ToText());
            node.SetAttributeValue("direction", Direction.ToText());
            node.SetAttributeValue("scale", _scale);
            if (Hidden.Count > 0) node.SetAttributeValue("hidden", string.Join(" ", Hidden));
        }

        internal virtual ViewType DefaultType { get { return ViewType.Undefined; } }
    }

    public class ViewPlan : View
    {
        internal override ViewType DefaultType { get { return ViewType.FloorPlan; } }
    }

    public abstract class Instance : Element
    {
        internal Transform Placement = Transform.Identity;
        public Transform GetTransform() { return new Transform(Placement); }
        public virtual Transform GetTotalTransform() { return new Transform(Placement); }
        internal override void Read(XElement node, ModelReader reader) { Placement = ModelReader.ReadTransform(node); }
        internal override void Write(XElement node) { ModelReader.WriteTransform(node, Placement); }
        internal override void Move(XYZ vector) { SetPlacement(Transform.CreateTranslation(vector) * Placement); }
        internal override void Rotate(Transform rotation) { SetPlacement(rotation * Placement); }
        internal void SetPlacement(Transform value) { Transform old = Placement; Changed(() => Placement = old); Placement = value; }
    }

    public class RevitLinkType : ElementType { }

    /// <summary>A linked model: its own model file, placed by a transform.</summary>
    public class RevitLinkInstance : Instance
    {
        private Document _link;
        internal string File;
        public Document GetLinkDocument() { return _link; }
        internal override void Read(XElement node, ModelReader reader)
        {
            base.Read(node, reader);
            File = (string)node.Attribute("file");
            if ((bool?)node.Attribute("loaded") ?? true) _link = reader.LoadLink(File);
        }
        internal override void Write(XElement node) { base.Write(node); node.SetAttributeValue("file", File); }
        public override BoundingBoxXYZ get_BoundingBox(View view)
        {
            if (_link == null) return null;
            BoundingBoxXYZ box = null;
            foreach (Element e in _link.AllElements) box = BoundingBoxXYZ.Union(box, e.get_BoundingBox(null));
            return box == null ? null : box.Transformed(Placement);
        }
    }

    public class CADLinkType : ElementType { }

    /// <summary>Linked or imported CAD: a transform and its extents in its own coordinates.</summary>
    public class ImportInstance : Instance
    {
        private XYZ _min, _max;
        public bool IsLinked { get; internal set; }
        internal override void Read(XElement node, ModelReader reader)
        {
            base.Read(node, reader);
            IsLinked = (bool?)node.Attribute("linked") ?? true;
            _min = XYZ.Parse((string)node.Attribute("min"));
            _max = XYZ.Parse((string)node.Attribute("max"));
        }
        internal override void Write(XElement node)
        {
            base.Write(node);
            node.SetAttributeValue("linked", IsLinked);
            if (_min != null) { node.SetAttributeValue("min", _min.ToText()); node.SetAttributeValue("max", _max.ToText()); }
        }
        public override BoundingBoxXYZ get_BoundingBox(View view)
        {
            return _min == null ? null : new BoundingBoxXYZ { Min = _min, Max = _max }.Transformed(Placement);
        }
    }

    public static class ElementTransformUtils
    {
        public static void MoveElement(Document document, ElementId id, XYZ translation)
        {
            Element element = Get(document, id);
            element.Move(translation);
        }

        public static void RotateElement(Document document, ElementId id, Line axis, double angle)
        {
            Element element = Get(document, id);
            element.Rotate(Transform.CreateRotationAtPoint(axis.Direction, angle, axis.Origin));
        }

        private static Element Get(Document document, ElementId id)
        {
            Element element = document.GetElement(id);
            if (element == null) throw new Autodesk.Revit.Exceptions.ArgumentException("The element does not exist.");
            if (element.Pinned) throw new Autodesk.Revit.Exceptions.InvalidOperationException("The element is pinned and cannot be moved.");
            return element;
        }
    }
}
