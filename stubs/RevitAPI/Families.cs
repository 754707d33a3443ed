// Part of the plain stand-in for Revit's API: families, family types and instances, host
// objects and their faces, ceilings, materials with fill patterns, dimensions between hatch
// references, and the creation document.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Xml.Linq;
using Autodesk.Revit.DB.Structure;

namespace Autodesk.Revit.DB.Structure
{
    public enum StructuralType { NonStructural, Beam, Brace, Column, Footing, UnknownFraming }
}

namespace Autodesk.Revit.DB
{
    public enum FamilyPlacementType { Invalid, OneLevelBased, OneLevelBasedHosted, TwoLevelsBased, ViewBased, WorkPlaneBased, CurveBased, CurveBasedDetail, CurveDrivenStructural, Adaptive }

    public class Family : Element
    {
        public FamilyPlacementType FamilyPlacementType { get; internal set; }
        /// <summary>The category of the family's instances; a family element itself has none, as in Revit.</summary>
        public Category FamilyCategory { get; private set; }
        internal override void Read(XElement node, ModelReader reader)
        {
            FamilyCategory = Category;
            Category = null;
            FamilyPlacementType = (FamilyPlacementType)Enum.Parse(typeof(FamilyPlacementType), (string)node.Attribute("placement") ?? "OneLevelBased");
        }
        internal override void Write(XElement node)
        {
            node.SetAttributeValue("placement", FamilyPlacementType);
            if (FamilyCategory != null) node.SetAttributeValue("category", FamilyCategory.BuiltInCategory.ToString());
        }
    }

    public class FamilySymbol : ElementType
    {
        private bool _active;
        internal ElementId FamilyId = ElementId.InvalidElementId;
        public Family Family { get { return Document.GetElement(FamilyId) as Family; } }
        public new string FamilyName { get { Family f = Family; return f == null ? "" : f.Name; } }
        public bool IsActive { get { return _active; } }
        public void Activate() { bool old = _active; Changed(() => _active = old); _active = true; }
        internal override void Read(XElement node, ModelReader reader)
        {
            FamilyId = ModelReader.Id((string)node.Attribute("family"));
            _active = (bool?)node.Attribute("active") ?? false;
        }
        internal override void Write(XElement node) { node.SetAttributeValue("family", FamilyId.ToString()); node.SetAttributeValue("active", _active); }
    }

    /// <summary>An instance of a family: placed at a point (with a hand direction) or along a curve.</summary>
    public class FamilyInstance : Instance
    {
        private Location _location;
        internal ElementId HostId = ElementId.InvalidElementId;
        public FamilySymbol Symbol { get { return Document.GetElement(TypeIdValue) as FamilySymbol; } }
        public Element Host { get { return Document.GetElement(HostId); } }
        public StructuralType StructuralType { get; internal set; }
        public override Location Location { get { return _location; } }
        public XYZ HandOrientation { get { return Placement.BasisX; } }

        internal override IEnumerable<ElementId> Dependencies() { return new[] { HostId }; }

        internal readonly List<Connector> Connectors = new List<Connector>();
        private MEPModel _mepModel;
        public MEPModel MEPModel { get { return _mepModel; } }

        /// <summary>A transition's small end sits at the large end's centre plus OffsetHeight.</summary>
        internal override void OnParameterChanged(Parameter parameter)
        {
            MechanicalFitting fitting = _mepModel as MechanicalFitting;
            if (parameter.Definition.Name != "OffsetHeight" || fitting == null || fitting.PartType != PartType.Transition || Connectors.Count != 2) return;
            Connector large = Connectors[0].Height >= Connectors[1].Height ? Connectors[0] : Connectors[1], small = large == Connectors[0] ? Connectors[1] : Connectors[0];
            small.SetOrigin(new XYZ(small.Origin.X, small.Origin.Y, large.Origin.Z + parameter.AsDouble()));
            Document.Dirty.Add(this);
        }

        internal void Init(XYZ origin, PartType kind, BuiltInCategory category)
        {
            Placement = Transform.CreateTranslation(origin);
            _location = new LocationPoint(origin, 0);
            _mepModel = new MechanicalFitting { Owner = this, PartType = kind };
            Category = new Category(category);
        }

        private void ReadConnectors(XElement node)
        {
            foreach (XElement c in node.Elements("Connector"))
            {
                double d = (double?)c.Attribute("diameter") ?? 0;
                Connector connector = new Connector(this, Connectors.Count)
                {
                    Shape = d > 0 ? ConnectorProfileType.Round : ConnectorProfileType.Rectangular, Width = (double?)c.Attribute("width") ?? 0, Height = (double?)c.Attribute("height") ?? 0,
                    Radius = d / 2, Domain = (Domain)Enum.Parse(typeof(Domain), (string)c.Attribute("domain") ?? "DomainHvac"), Direction = XYZ.Parse((string)c.Attribute("dir")) ?? XYZ.BasisX
                };
                connector.SetOrigin(XYZ.Parse((string)c.Attribute("at")), false);
                Connectors.Add(connector);
            }
            string part = (string)node.Attribute("partType");
            if (part != null) _mepModel = new MechanicalFitting { Owner = this, PartType = (PartType)Enum.Parse(typeof(PartType), part) };
        }

        /// <summary>A door's or window's opening in its host wall: along-wall range and sill/head above the wall base.</summary>
        internal double[] OpeningIn(Wall wall)
        {
            if (Category == null || (Category.BuiltInCategory != BuiltInCategory.OST_Doors && Category.BuiltInCategory != BuiltInCategory.OST_Windows)) return null;
            double width = Size("Width"), height = Size("Height");
            LocationPoint lp = Location as LocationPoint;
            Line line = wall.LocationLine as Line;
            if (width <= 0 || height <= 0 || lp == null || line == null) return null;
            double u = (lp.Point - line.GetEndPoint(0)).DotProduct(line.Direction);
            Level level = Document.GetElement(LevelIdValue) as Level;
            double sill = (level == null ? wall.BaseZ : level.Elevation) - wall.BaseZ + Size("Sill Height");
            return new[] { u - width / 2, u + width / 2, sill, sill + height };
        }

        /// <summary>A dimension from the instance, else from its type.</summary>
        internal double Size(string name)
        {
            Parameter p = LookupParameter(name) ?? (Symbol == null ? null : Symbol.LookupParameter(name));
            return p == null ? 0 : p.AsDouble();
        }

        internal override IEnumerable<Solid> Solids()
        {
            if (Boxes.Count > 0) return base.Solids();
            Wall wall = Host as Wall;
            double[] o = wall == null ? null : OpeningIn(wall);
            if (o == null) return Enumerable.Empty<Solid>();
            Line line = (Line)wall.LocationLine;
            XYZ dir = line.Direction, n = wall.Orientation, start = new XYZ(line.GetEndPoint(0).X, line.GetEndPoint(0).Y, wall.BaseZ) + n * wall.CenterShift;
            List<XYZ> loop = new List<XYZ> { start + dir * o[0] - n * (wall.Width / 2), start + dir * o[1] - n * (wall.Width / 2), start + dir * o[1] + n * (wall.Width / 2), start + dir * o[0] + n * (wall.Width / 2) }
                .Select(p => p + XYZ.BasisZ * o[2]).ToList();
            return new[] { GeometryCreationUtilities.Prism(loop, new List<List<XYZ>>(), XYZ.BasisZ, o[3] - o[2]) };
        }

        internal override void Read(XElement node, ModelReader reader)
        {
            base.Read(node, reader);
            HostId = ModelReader.Id((string)node.Attribute("host"));
            StructuralType = (StructuralType)Enum.Parse(typeof(StructuralType), (string)node.Attribute("structural") ?? "NonStructural");
            XYZ from = XYZ.Parse((string)node.Attribute("from"));
            if (from != null) _location = new LocationCurve(this, Line.CreateBound(from, XYZ.Parse((string)node.Attribute("to"))));
            else _location = new LocationPoint(Placement.Origin, Math.Atan2(Placement.BasisX.Y, Placement.BasisX.X));
            ReadConnectors(node);
        }

        internal override void Write(XElement node)
        {
            base.Write(node);
            if (HostId != ElementId.InvalidElementId) node.SetAttributeValue("host", HostId.ToString());
            if (StructuralType != StructuralType.NonStructural) node.SetAttributeValue("structural", StructuralType);
            LocationCurve lc = _location as LocationCurve;
            if (lc != null) { node.SetAttributeValue("from", lc.Curve.GetEndPoint(0).ToText()); node.SetAttributeValue("to", lc.Curve.GetEndPoint(1).ToText()); }
            MechanicalFitting fitting = _mepModel as MechanicalFitting;
            if (fitting != null) node.SetAttributeValue("partType", fitting.PartType);
            Mep.WriteLinks(node, Connectors);
        }

        internal static FamilyInstance OnCurve(Document document, Curve curve, FamilySymbol symbol, Level level, StructuralType type)
        {
            FamilyInstance instance = document.Add(new FamilyInstance { TypeIdValue = symbol.Id, StructuralType = type });
            instance.Category = symbol.Family == null ? symbol.Category : symbol.Family.FamilyCategory;
            instance.LevelIdValue = level == null ? ElementId.InvalidElementId : level.Id;
            instance._location = new LocationCurve(instance, curve);
            XYZ d = (curve.GetEndPoint(1) - curve.GetEndPoint(0)).Normalize();
            instance.Placement = new Transform(curve.GetEndPoint(0), d, XYZ.BasisZ.CrossProduct(d), XYZ.BasisZ);
            instance.AddParameter("Mark", StorageType.String, "");
            instance.AddParameter("Comments", StorageType.String, "");
            return instance;
        }

        internal override void Move(XYZ vector)
        {
            if (Connectors.Count > 0) { Mep.Translate(this, vector); return; }
            base.Move(vector); MoveLocation(Transform.CreateTranslation(vector));
        }
        internal override void Rotate(Transform rotation) { base.Rotate(rotation); MoveLocation(rotation); }
        private void MoveLocation(Transform t)
        {
            LocationCurve lc = _location as LocationCurve;
            if (lc != null) { lc.Curve = lc.Curve.CreateTransformed(t); return; }
            LocationPoint lp = _location as LocationPoint;
            if (lp != null) { XYZ old = lp.Point; Changed(() => lp.Point = old); lp.Point = t.OfPoint(lp.Point); }
        }
    }

    public class HostObject : Element
    {
        /// <summary>The face of the element's first solid at a reference's face index.</summary>
        internal PlanarFace FaceAt(int index)
        {
            Solid solid = Solids().FirstOrDefault();
            return solid == null || index < 0 || index >= solid.FaceList.Count ? null : solid.FaceList[index];
        }

        internal Reference FaceReference(int index)
        {
            return new Reference(Id, null) { Stable = UniqueId + ":" + index + ":SURFACE", FaceIndex = index };
        }
    }

    public static class HostObjectUtils
    {
        /// <summary>The downward-facing planar faces.</summary>
        public static IList<Reference> GetBottomFaces(HostObject host) { return Faces(host, f => f.FaceNormal.Z < -0.999); }

        /// <summary>A wall's exterior or interior side face.</summary>
        public static IList<Reference> GetSideFaces(HostObject host, ShellLayerType side)
        {
            Wall wall = host as Wall;
            if (wall == null || !(wall.LocationLine is Line)) return new List<Reference>();
            XYZ toward = side == ShellLayerType.Exterior ? wall.Orientation : -wall.Orientation;
            return Faces(host, f => f.FaceNormal.DotProduct(toward) > 0.999);
        }

        internal static IList<Reference> Faces(HostObject host, Func<PlanarFace, bool> keep)
        {
            Solid solid = host.Solids().FirstOrDefault();
            List<Reference> refs = new List<Reference>();
            if (solid == null) return refs;
            for (int i = 0; i < solid.FaceList.Count; i++) if (keep(solid.FaceList[i])) refs.Add(host.FaceReference(i));
            return refs;
        }
    }

    /// <summary>A slab: boundary loops at an elevation, a thickness above (ceiling) or below (floor), its face material.</summary>
    public abstract class SlabElement : HostObject
    {
        private List<List<XYZ>> _loops = new List<List<XYZ>>();
        private double _elevation, _thickness = 0.1;
        private ElementId _material = ElementId.InvalidElementId;
        internal abstract bool Below { get; }

        internal override IEnumerable<Solid> Solids()
        {
            if (_loops.Count == 0) return Enumerable.Empty<Solid>();
            double baseZ = Below ? _elevation - _thickness : _elevation;
            Func<XYZ, XYZ> at = p => new XYZ(p.X, p.Y, baseZ);
            Solid solid = GeometryCreationUtilities.Prism(_loops[0].Select(at).ToList(), _loops.Skip(1).Select(l => l.Select(at).ToList()).ToList(), XYZ.BasisZ, _thickness);
            for (int i = 0; i < solid.FaceList.Count; i++) { solid.FaceList[i].MaterialElementId = _material; solid.FaceList[i].Reference = FaceReference(i); }
            return new[] { solid };
        }

        internal override void Read(XElement node, ModelReader reader)
        {
            _elevation = (double?)node.Attribute("elevation") ?? 0;
            _thickness = (double?)node.Attribute("thickness") ?? (Below ? 1 : 0.1);
            _material = ModelReader.Id((string)node.Attribute("material"));
            _loops = node.Elements("Loop").Select(l => ((string)l.Attribute("points")).Split(' ').Select(p => XYZ.Parse(p)).ToList()).ToList();
        }

        internal override void Write(XElement node)
        {
            node.SetAttributeValue("elevation", XYZ.R(_elevation));
            node.SetAttributeValue("thickness", XYZ.R(_thickness));
            node.SetAttributeValue("material", _material.ToString());
            foreach (List<XYZ> loop in _loops)
                node.Add(new XElement("Loop", new XAttribute("points", string.Join(" ", loop.Select(p => XYZ.R(p.X) + "," + XYZ.R(p.Y))))));
        }
    }

    public class Ceiling : SlabElement { internal override bool Below { get { return false; } } }

    public class Floor : SlabElement { internal override bool Below { get { return true; } } }

    public class Material : Element
    {
        public ElementId SurfaceForegroundPatternId { get; internal set; }
        internal override void Read(XElement node, ModelReader reader)
        {
            SurfaceForegroundPatternId = ModelReader.Id((string)node.Attribute("surfacePattern"));
        }
        internal override void Write(XElement node) { node.SetAttributeValue("surfacePattern", SurfaceForegroundPatternId.ToString()); }
    }

    public enum FillPatternTarget { Drafting, Model }

    /// <summary>One family of parallel hatch lines: angle, origin and spacing (offset).</summary>
    public class FillGrid
    {
        public double Angle { get; set; }
        public UV Origin { get; set; }
        public double Offset { get; set; }
    }

    public class FillPattern
    {
        internal readonly List<FillGrid> Grids = new List<FillGrid>();
        public bool IsSolidFill { get; internal set; }
        public FillPatternTarget Target { get; internal set; }
        public int GridCount { get { return Grids.Count; } }
        public FillGrid GetFillGrid(int index) { return Grids[index]; }
    }

    public class FillPatternElement : Element
    {
        private FillPattern _pattern = new FillPattern();
        public FillPattern GetFillPattern() { return _pattern; }
        internal override void Read(XElement node, ModelReader reader)
        {
            _pattern.IsSolidFill = (bool?)node.Attribute("solid") ?? false;
            _pattern.Target = (FillPatternTarget)Enum.Parse(typeof(FillPatternTarget), (string)node.Attribute("target") ?? "Model");
            foreach (XElement g in node.Elements("FillGrid"))
            {
                XYZ o = XYZ.Parse((string)g.Attribute("origin")) ?? XYZ.Zero;
                _pattern.Grids.Add(new FillGrid { Angle = ((double?)g.Attribute("angle") ?? 0) * Math.PI / 180, Origin = new UV(o.X, o.Y), Offset = (double)g.Attribute("offset") });
            }
        }
        internal override void Write(XElement node)
        {
            node.SetAttributeValue("target", _pattern.Target);
            if (_pattern.IsSolidFill) node.SetAttributeValue("solid", true);
            foreach (FillGrid g in _pattern.Grids)
                node.Add(new XElement("FillGrid", new XAttribute("angle", XYZ.R(g.Angle * 180 / Math.PI)), new XAttribute("origin", XYZ.R(g.Origin.U) + "," + XYZ.R(g.Origin.V)), new XAttribute("offset", XYZ.R(g.Offset))));
        }
    }

    public class ReferenceArray : IEnumerable<Reference>
    {
        private readonly List<Reference> _items = new List<Reference>();
        public void Append(Reference reference) { _items.Add(reference); }
        public int Size { get { return _items.Count; } }
        public Reference get_Item(int index) { return _items[index]; }
        public IEnumerator<Reference> GetEnumerator() { return _items.GetEnumerator(); }
        System.Collections.IEnumerator System.Collections.IEnumerable.GetEnumerator() { return GetEnumerator(); }
    }

    /// <summary>
    /// A linear dimension between two hatch lines of one face's model pattern: Value is their
    /// perpendicular distance, Curve runs along the hatch normal (host coordinates), Origin is
    /// the midpoint. Hatch index n is grid (n-1) mod G, line (n-1) div G.
    /// </summary>
    public class Dimension : Element
    {
        public double? Value { get; private set; }
        public Curve Curve { get; private set; }
        public XYZ Origin { get; private set; }

        internal static Dimension Create(Document document, View view, Line line, ReferenceArray references)
        {
            // Exactly two references are required here, whereas Revit's NewDimension takes two or
            // more and builds a dimension with several segments.
            if (references.Size != 2) throw new Autodesk.Revit.Exceptions.ArgumentException("Two references are needed.");
            XYZ[] points = new XYZ[2];
            XYZ normal = null;
            int grid = -1;
            for (int i = 0; i < 2; i++)
            {
                Reference r = references.get_Item(i);
                int hatch;
                PlanarFace face = r.ResolveHatchFace(document, out hatch);
                if (face == null || hatch < 1) throw new Autodesk.Revit.Exceptions.ArgumentException("The reference is not a hatch line of a model pattern.");
                Document source = r.LinkDocument ?? r.SourceDocument ?? document;
                Material material = source.GetElement(face.MaterialElementId) as Material;
                FillPatternElement pattern = material == null ? null : source.GetElement(material.SurfaceForegroundPatternId) as FillPatternElement;
                if (pattern == null) throw new Autodesk.Revit.Exceptions.ArgumentException("The face has no surface pattern.");
                FillPattern fp = pattern.GetFillPattern();
                int g = (hatch - 1) % fp.GridCount, k = (hatch - 1) / fp.GridCount;
                if (grid >= 0 && g != grid) throw new Autodesk.Revit.Exceptions.ArgumentException("The hatch lines are not parallel.");
                grid = g;
                FillGrid fill = fp.GetFillGrid(g);
                XYZ n = new XYZ(-Math.Sin(fill.Angle), Math.Cos(fill.Angle), 0);
                XYZ o = new XYZ(fill.Origin.U, fill.Origin.V, face.Origin.Z);
                XYZ c = face.Loops[0].Aggregate(XYZ.Zero, (a, p) => a + p) / face.Loops[0].Count;
                XYZ p0 = c + n * ((o + n * (k * fill.Offset) - c).DotProduct(n));
                Transform toHost = r.ToHost ?? Transform.Identity;
                points[i] = toHost.OfPoint(p0);
                normal = toHost.OfVector(n);
            }
            if (points[0].DistanceTo(points[1]) < 1e-9) throw new Autodesk.Revit.Exceptions.InvalidOperationException("The references are the same line.");
            // The view and line arguments are never used, so the dimension runs straight between
            // the two resolved hatch points, unlike Revit, which places it along the given line in
            // the given view.
            Dimension dim = document.Add(new Dimension { Value = points[0].DistanceTo(points[1]), Curve = Line.CreateBound(points[0], points[1]), Origin = (points[0] + points[1]) / 2 });
            return dim;
        }

        /// <summary>A dimension stays on its references: only the part of a move across it shifts the line.</summary>
        internal override void Move(XYZ vector)
        {
            XYZ d = ((Line)Curve).Direction;
            XYZ across = vector - d * vector.DotProduct(d);
            Curve old = Curve; XYZ oldOrigin = Origin;
            Changed(() => { Curve = old; Origin = oldOrigin; });
            Curve = Curve.CreateTransformed(Transform.CreateTranslation(across));
            Origin = Origin + across;
        }
    }
}

namespace Autodesk.Revit.Creation
{
    using Autodesk.Revit.DB;

    public class Document
    {
        private readonly Autodesk.Revit.DB.Document _document;
        internal Document(Autodesk.Revit.DB.Document document) { _document = document; }

        public FamilyInstance NewFamilyInstance(Curve curve, FamilySymbol symbol, Level level, StructuralType structuralType)
        {
            if (!symbol.IsActive) throw new Autodesk.Revit.Exceptions.InvalidOperationException("The symbol is not active.");
            Family family = symbol.Family;
            if (family == null || (family.FamilyPlacementType != FamilyPlacementType.CurveBased && family.FamilyPlacementType != FamilyPlacementType.CurveDrivenStructural))
                throw new Autodesk.Revit.Exceptions.ArgumentException("The family cannot be placed on a curve.");
            return FamilyInstance.OnCurve(_document, curve, symbol, level, structuralType);
        }

        public DetailCurve NewDetailCurve(View view, Curve curve)
        {
            // The view is not checked here, unlike Revit, where NewDetailCurve throws for a view
            // that cannot hold detail curves, such as a 3D view.
            DetailCurve detail = _document.Add(new DetailCurve { GeometryCurve = curve, Category = new Category(BuiltInCategory.OST_Lines) });
            detail.Place(view);
            return detail;
        }

        public FamilyInstance NewElbowFitting(Connector a, Connector b) { return Autodesk.Revit.DB.Plumbing.Pipe.Fitting(PartType.Elbow, a, b); }
        public FamilyInstance NewTransitionFitting(Connector a, Connector b) { return Autodesk.Revit.DB.Plumbing.Pipe.Fitting(PartType.Transition, a, b); }
        public FamilyInstance NewUnionFitting(Connector a, Connector b) { return Autodesk.Revit.DB.Plumbing.Pipe.Fitting(PartType.Union, a, b); }
        public FamilyInstance NewTeeFitting(Connector a, Connector b, Connector c) { return Autodesk.Revit.DB.Plumbing.Pipe.Fitting(PartType.Tee, a, b, c); }
        public FamilyInstance NewCrossFitting(Connector a, Connector b, Connector c, Connector d) { return Autodesk.Revit.DB.Plumbing.Pipe.Fitting(PartType.Cross, a, b, c, d); }

        public Dimension NewDimension(View view, Line line, ReferenceArray references)
        {
            return Dimension.Create(_document, view, line, references);
        }
    }
}
