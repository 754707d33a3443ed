// Part of the plain stand-in for Revit's API: levels, views, link and import instances, and
// moving or rotating elements.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Xml.Linq;

namespace Autodesk.Revit.DB
{
    public class Level : DatumPlane
    {
        private double _elevation;
        public double Elevation { get { return _elevation; } set { double old = _elevation; Changed(() => _elevation = old); _elevation = value; } }
        /// <summary>
        /// ProjectElevation returns the same stored value as Elevation here, whereas in Revit
        /// Elevation is measured from the level type's elevation base, which may be the survey
        /// point, and ProjectElevation from the project base point.
        /// </summary>
        public double ProjectElevation { get { return _elevation; } }
        internal override void Read(XElement node, ModelReader reader) { base.Read(node, reader); _elevation = (double?)node.Attribute("elevation") ?? 0; }
        internal override void Write(XElement node) { base.Write(node); node.SetAttributeValue("elevation", XYZ.R(_elevation)); }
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
        private BoundingBoxXYZ _crop;
        private bool _cropActive;
        public ViewType ViewType { get { return TypeOfView; } }
        public bool CropBoxActive { get { return _cropActive; } set { bool old = _cropActive; Changed(() => _cropActive = old); _cropActive = value; } }

        /// <summary>The crop box: Min/Max in the view's own frame (Right, Up, ViewDirection).</summary>
        public BoundingBoxXYZ CropBox
        {
            get { return _crop == null ? null : new BoundingBoxXYZ { Min = _crop.Min, Max = _crop.Max, Transform = Frame() }; }
            set { BoundingBoxXYZ old = _crop; Changed(() => _crop = old); _crop = new BoundingBoxXYZ { Min = value.Min, Max = value.Max }; }
        }

        internal Transform Frame() { return new Transform(XYZ.Zero, Right, Up, Direction); }
        public bool HasViewTransforms() { return TypeOfView != ViewType.Schedule && TypeOfView != ViewType.DrawingSheet; }

        /// <summary>Model to projection: coordinates along the view's Right, Up and View directions.</summary>
        public IList<TransformWithBoundary> GetModelToProjectionTransforms()
        {
            return new List<TransformWithBoundary> { new TransformWithBoundary(Frame().Inverse) };
        }

        public ViewCropRegionShapeManager GetCropRegionShapeManager() { return new ViewCropRegionShapeManager(this); }

        internal Dictionary<ElementId, OverrideGraphicSettings> Overrides = new Dictionary<ElementId, OverrideGraphicSettings>();
        public void SetElementOverrides(ElementId id, OverrideGraphicSettings settings)
        {
            Dictionary<ElementId, OverrideGraphicSettings> old = new Dictionary<ElementId, OverrideGraphicSettings>(Overrides);
            Changed(() => Overrides = old);
            Overrides[id] = settings;
        }

        /// <summary>
        /// The option argument is ignored here, so every duplicate option gives the same answer; in
        /// Revit the answer depends on the option asked for.
        /// </summary>
        public bool CanViewBeDuplicated(ViewDuplicateOption option) { return !(this is ViewSheet) && TypeOfView != ViewType.Schedule; }

        /// <summary>A copy of the view (level, directions, scale, crop), without its view-specific elements.</summary>
        public ElementId Duplicate(ViewDuplicateOption option)
        {
            // The option is ignored, so every duplicate copies only the view's own settings and
            // none of its detailing, unlike Revit, where WithDetailing also copies the
            // view-specific elements and AsDependent makes a dependent view.
            View copy = (View)Activator.CreateInstance(GetType(), true);
            copy.TypeOfView = TypeOfView; copy.Right = Right; copy.Up = Up; copy.Direction = Direction; copy._scale = _scale;
            copy._crop = _crop; copy._cropActive = _cropActive; copy.LevelIdValue = LevelIdValue; copy.TypeIdValue = TypeIdValue;
            Document.Add(copy);
            copy.Name = Name + " Copy 1";
            return copy.Id;
        }
        public bool IsTemplate { get; internal set; }
        public XYZ RightDirection { get { return Right; } }
        public XYZ UpDirection { get { return Up; } }
        public XYZ Origin { get { return XYZ.Zero; } }
        public int Scale { get { return _scale; } set { int old = _scale; Changed(() => _scale = old); _scale = value; } }
        public virtual Level GenLevel { get { return Document.GetElement(LevelIdValue) as Level; } }

        /// <summary>What a view-scoped collector keeps.</summary>
        internal bool Shows(Element element) { return Shows(element, null); }

        /// <summary>What a view-scoped collector keeps; toHost places a linked model's element.</summary>
        internal virtual bool Shows(Element element, Transform toHost)
        {
            if (element is ViewSpecificElement) return element.OwnerViewId == Id;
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
            XYZ cropMin = XYZ.Parse((string)node.Attribute("cropMin"));
            if (cropMin != null) _crop = new BoundingBoxXYZ { Min = cropMin, Max = XYZ.Parse((string)node.Attribute("cropMax")) };
            _cropActive = (bool?)node.Attribute("cropActive") ?? _crop != null;
        }

        internal override void Write(XElement node)
        {
            node.SetAttributeValue("viewType", TypeOfView.ToString());
            node.SetAttributeValue("right", Right.ToText());
            node.SetAttributeValue("up", Up.ToText());
            node.SetAttributeValue("direction", Direction.ToText());
            node.SetAttributeValue("scale", _scale);
            if (Hidden.Count > 0) node.SetAttributeValue("hidden", string.Join(" ", Hidden));
            if (_crop != null) { node.SetAttributeValue("cropMin", _crop.Min.ToText()); node.SetAttributeValue("cropMax", _crop.Max.ToText()); node.SetAttributeValue("cropActive", _cropActive); }
        }

        internal virtual ViewType DefaultType { get { return ViewType.Undefined; } }
    }

    public class ViewPlan : View
    {
        internal override ViewType DefaultType { get { return ViewType.FloorPlan; } }

        /// <summary>An element with extents shows only when they meet the crop box in plan and the
        /// height band from the view's level up to the next level above.</summary>
        internal override bool Shows(Element element, Transform toHost)
        {
            if (!base.Shows(element, toHost)) return false;
            BoundingBoxXYZ box = element is ViewSpecificElement ? null : element.get_BoundingBox(null);
            if (box == null) return true;
            if (toHost != null) box = box.Transformed(toHost);
            BoundingBoxXYZ crop = CropBoxActive && CropBox != null ? BoundingBoxXYZ.Of(CropBox.Corners()) : null;
            if (crop != null && (box.Max.X < crop.Min.X || box.Min.X > crop.Max.X || box.Max.Y < crop.Min.Y || box.Min.Y > crop.Max.Y)) return false;
            // The height band from this level up to the next level above stands in for Revit's
            // view range, which cuts by the plan's own cut plane, top, bottom and view depth
            // settings and not by the next level.
            Level level = GenLevel;
            if (level == null) return true;
            double? top = Document.AllElements.OfType<Level>().Where(l => l.Elevation > level.Elevation).Select(l => (double?)l.Elevation).Min();
            return box.Max.Z >= level.Elevation && (top == null || box.Min.Z < top);
        }
    }

    public class View3D : View
    {
        public static View3D CreateIsometric(Document document, ElementId viewFamilyTypeId)
        {
            ViewFamilyType type = document.GetElement(viewFamilyTypeId) as ViewFamilyType;
            if (type == null || type.ViewFamily != ViewFamily.ThreeDimensional) throw new Autodesk.Revit.Exceptions.ArgumentException("The view family type is not a 3D type.");
            View3D view = document.Add(new View3D { TypeOfView = ViewType.ThreeD, TypeIdValue = viewFamilyTypeId, Right = new XYZ(1, -1, 0).Normalize(), Up = new XYZ(-1, -1, 2).Normalize(), Direction = new XYZ(-1, -1, -1).Normalize() });
            view.Name = "{3D}";
            return view;
        }

        private BoundingBoxXYZ _section;
        private bool _sectionActive;
        internal override ViewType DefaultType { get { return ViewType.ThreeD; } }
        public bool IsSectionBoxActive { get { return _sectionActive; } set { bool old = _sectionActive; Changed(() => _sectionActive = old); _sectionActive = value; } }
        public BoundingBoxXYZ GetSectionBox() { return _section == null ? null : new BoundingBoxXYZ { Min = _section.Min, Max = _section.Max }; }
        internal override void Read(XElement node, ModelReader reader)
        {
            base.Read(node, reader);
            XYZ min = XYZ.Parse((string)node.Attribute("sectionMin"));
            if (min != null) { _section = new BoundingBoxXYZ { Min = min, Max = XYZ.Parse((string)node.Attribute("sectionMax")) }; _sectionActive = true; }
        }
    }

    public class TransformWithBoundary
    {
        private readonly Transform _transform;
        internal TransformWithBoundary(Transform transform) { _transform = transform; }
        public Transform GetModelToProjectionTransform() { return new Transform(_transform); }
    }

    public class ViewCropRegionShapeManager
    {
        private readonly View _view;
        internal ViewCropRegionShapeManager(View view) { _view = view; }
        public IList<CurveLoop> GetCropShape() { CurveLoop loop = GetAnnotationCropShape(); return loop == null ? new List<CurveLoop>() : new List<CurveLoop> { loop }; }

        /// <summary>Sets the crop box to the loop's extent in the view's frame.</summary>
        public void SetCropShape(CurveLoop loop)
        {
            // Only the loop's bounding rectangle in the view frame is kept, so a non-rectangular
            // shape becomes a rectangle here, unlike Revit, which keeps the shape itself as the
            // crop region.
            Transform toView = _view.Frame().Inverse;
            BoundingBoxXYZ box = BoundingBoxXYZ.Of(loop.Polygon().Select(toView.OfPoint));
            BoundingBoxXYZ old = _view.CropBox;
            _view.CropBox = new BoundingBoxXYZ { Min = new XYZ(box.Min.X, box.Min.Y, old == null ? 0 : old.Min.Z), Max = new XYZ(box.Max.X, box.Max.Y, old == null ? 0 : old.Max.Z) };
        }

        /// <summary>The annotation crop: the crop box's rectangle, in model coordinates.</summary>
        public CurveLoop GetAnnotationCropShape()
        {
            BoundingBoxXYZ box = _view.CropBox;
            if (box == null) return null;
            return CurveLoop.FromPolygon(new[] { new XYZ(box.Min.X, box.Min.Y, 0), new XYZ(box.Max.X, box.Min.Y, 0), new XYZ(box.Max.X, box.Max.Y, 0), new XYZ(box.Min.X, box.Max.Y, 0) }
                .Select(box.Transform.OfPoint).ToList());
        }
    }

    public class ViewSheet : View
    {
        public string SheetNumber { get; set; }
        public bool IsPlaceholder { get; internal set; }
        internal override ViewType DefaultType { get { return ViewType.DrawingSheet; } }
        public ISet<ElementId> GetAllViewports()
        {
            return new HashSet<ElementId>(new FilteredElementCollector(Document).OfClass(typeof(Viewport)).Cast<Viewport>().Where(v => v.SheetId == Id).Select(v => v.Id));
        }
        /// <summary>
        /// A sheet-scoped collector keeps only viewports here; in Revit it also finds title blocks,
        /// annotations and other elements drawn on the sheet.
        /// </summary>
        internal override bool Shows(Element element, Transform toHost) { Viewport v = element as Viewport; return v != null && v.SheetId == Id; }
        internal override void Read(XElement node, ModelReader reader)
        {
            base.Read(node, reader);
            SheetNumber = (string)node.Attribute("number");
            IsPlaceholder = (bool?)node.Attribute("placeholder") ?? false;
        }
        internal override void Write(XElement node) { base.Write(node); node.SetAttributeValue("number", SheetNumber); }
    }

    /// <summary>
    /// A view placed on a sheet. Projection to sheet is 1/Scale about the box centre: the centre of
    /// the view's crop lands on the box centre, so moving the box centre moves the view.
    /// </summary>
    public class Viewport : Element
    {
        private XYZ _boxCenter = XYZ.Zero;
        public ElementId ViewId { get; private set; }
        public ElementId SheetId { get; private set; }
        private View View { get { return (View)Document.GetElement(ViewId); } }
        public XYZ GetBoxCenter() { return _boxCenter; }
        public void SetBoxCenter(XYZ point) { XYZ old = _boxCenter; Changed(() => _boxCenter = old); _boxCenter = point; }
        public bool HasViewportTransforms() { return View.HasViewTransforms() && View.CropBox != null; }
        public Outline GetBoxOutline()
        {
            BoundingBoxXYZ crop = View.CropBox;
            XYZ half = new XYZ((crop.Max.X - crop.Min.X) / 2 / View.Scale, (crop.Max.Y - crop.Min.Y) / 2 / View.Scale, 0);
            return new Outline(_boxCenter - half, _boxCenter + half);
        }
        public Transform GetProjectionToSheetTransform()
        {
            BoundingBoxXYZ crop = View.CropBox;
            double k = 1.0 / View.Scale;
            XYZ centre = new XYZ((crop.Min.X + crop.Max.X) / 2, (crop.Min.Y + crop.Max.Y) / 2, 0);
            return new Transform(_boxCenter - centre * k, new XYZ(k, 0, 0), new XYZ(0, k, 0), new XYZ(0, 0, 0));
        }
        public static bool CanAddViewToSheet(Document document, ElementId sheetId, ElementId viewId)
        {
            // Any view already on a sheet is refused here, legends included, whereas Revit lets
            // one legend be placed on many sheets.
            return document.GetElement(sheetId) is ViewSheet && document.GetElement(viewId) is View
                && !new FilteredElementCollector(document).OfClass(typeof(Viewport)).Cast<Viewport>().Any(v => v.ViewId == viewId);
        }
        public static Viewport Create(Document document, ElementId sheetId, ElementId viewId, XYZ point)
        {
            if (!CanAddViewToSheet(document, sheetId, viewId)) throw new Autodesk.Revit.Exceptions.ArgumentException("The view cannot be added to the sheet.");
            Viewport viewport = document.Add(new Viewport { ViewId = viewId, SheetId = sheetId, _boxCenter = point });
            viewport.Category = new Category(BuiltInCategory.OST_Viewports);
            return viewport;
        }
        internal override IEnumerable<ElementId> Dependencies() { return new[] { ViewId, SheetId }; }
        internal override void Read(XElement node, ModelReader reader)
        {
            ViewId = ModelReader.Id((string)node.Attribute("view"));
            SheetId = ModelReader.Id((string)node.Attribute("sheet"));
            _boxCenter = XYZ.Parse((string)node.Attribute("boxCenter")) ?? XYZ.Zero;
        }
        internal override void Write(XElement node)
        {
            node.SetAttributeValue("view", ViewId.ToString());
            node.SetAttributeValue("sheet", SheetId.ToString());
            node.SetAttributeValue("boxCenter", _boxCenter.ToText());
            if (HasViewportTransforms())
                node.SetAttributeValue("modelOriginOnSheet", GetProjectionToSheetTransform().Multiply(View.GetModelToProjectionTransforms()[0].GetModelToProjectionTransform()).OfPoint(XYZ.Zero).ToText());
        }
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
