// Part of the plain stand-in for Revit's API: walls with their types and compound structures,
// a wall's solid (its length x width x height box cut by the doors and windows it hosts, as
// Revit cuts them), side faces, and DirectShape elements.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Xml.Linq;

namespace Autodesk.Revit.DB
{
    /// <summary>
    /// WallType reads its layers into a CompoundStructure, marking the run of core layers by First
    /// and Last, and a Wall with no width of its own takes the sum of those layers' widths. A
    /// straight wall's solid is its elevation profile drawn along the location line at the level's
    /// elevation plus the base offset. Openings that reach the base are cut as notches in the outer
    /// loop and the others as holes, and the profile is then extruded by the width along
    /// Orientation. An arc wall is its tessellated footprint extruded to its height. DirectShape
    /// keeps only the solids given to SetShape.
    /// </summary>
    public enum WallKind { Unknown = -1, Basic = 0, Curtain = 1, Stacked = 2 }
    public enum ShellLayerType { Exterior = 0, Interior = 1 }
    public enum MaterialFunctionAssignment { None = 0, Structure = 1, Substrate = 2, Insulation = 3, Finish1 = 4, Finish2 = 5, Membrane = 100, StructuralDeck = 200 }

    public class CompoundStructureLayer
    {
        public double Width { get; set; }
        public ElementId MaterialId { get; set; }
        public MaterialFunctionAssignment Function { get; set; }
    }

    /// <summary>Layers from the exterior face inward, with the core's first and last index.</summary>
    public class CompoundStructure : IDisposable
    {
        internal List<CompoundStructureLayer> Layers = new List<CompoundStructureLayer>();
        internal int First, Last;
        public IList<CompoundStructureLayer> GetLayers() { return Layers.ToList(); }
        public int GetFirstCoreLayerIndex() { return First; }
        public int GetLastCoreLayerIndex() { return Last; }
        public bool IsVerticallyCompound { get; internal set; }
        public double GetWidth() { return Layers.Sum(l => l.Width); }
        /// <summary>
        /// Both arguments are ignored and the same structure comes back, whereas Revit hands back a
        /// separate simple structure taken at the given height of a vertically compound one.
        /// </summary>
        public CompoundStructure GetSimpleCompoundStructure(double wallHeight, double distAboveBase) { return this; }
        public void Dispose() { }
    }

    public class HostObjAttributes : ElementType
    {
        internal CompoundStructure Structure;
        public CompoundStructure GetCompoundStructure() { return Structure; }
    }

    public class WallType : HostObjAttributes
    {
        public WallKind Kind { get; internal set; }
        public double Width { get { return Structure == null ? 0 : Structure.GetWidth(); } }
        internal override void Read(XElement node, ModelReader reader)
        {
            Kind = (WallKind)Enum.Parse(typeof(WallKind), (string)node.Attribute("kind") ?? "Basic");
            List<XElement> layers = node.Elements("Layer").ToList();
            if (layers.Count == 0) return;
            Structure = new CompoundStructure { IsVerticallyCompound = (bool?)node.Attribute("verticallyCompound") ?? false };
            foreach (XElement l in layers)
            {
                if ((bool?)l.Attribute("core") ?? false) { if (Structure.First == 0 && !Structure.Layers.Any(x => x.Function == MaterialFunctionAssignment.Structure)) Structure.First = Structure.Layers.Count; Structure.Last = Structure.Layers.Count; }
                Structure.Layers.Add(new CompoundStructureLayer
                {
                    Width = (double)l.Attribute("width"),
                    MaterialId = ModelReader.Id((string)l.Attribute("material")),
                    Function = (bool?)l.Attribute("core") ?? false ? MaterialFunctionAssignment.Structure : MaterialFunctionAssignment.Finish1
                });
            }
        }
        internal override void Write(XElement node)
        {
            node.SetAttributeValue("kind", Kind);
            if (Structure == null) return;
            if (Structure.IsVerticallyCompound) node.SetAttributeValue("verticallyCompound", true);
            for (int i = 0; i < Structure.Layers.Count; i++)
                node.Add(new XElement("Layer", new XAttribute("width", XYZ.R(Structure.Layers[i].Width)), new XAttribute("material", Structure.Layers[i].MaterialId.ToString()),
                    new XAttribute("core", i >= Structure.First && i <= Structure.Last)));
        }
    }

    /// <summary>
    /// A straight (or arc) wall: location line, width, base and height; exterior toward
    /// Z x direction unless flipped.
    /// </summary>
    public class Wall : HostObject
    {
        private LocationCurve _location;
        private double _width, _height, _baseOffset;
        private bool _flipped;
        private string _locationLine;
        public override Location Location { get { return _location; } }
        public WallType WallType { get { return Document.GetElement(TypeIdValue) as WallType; } }
        public double Width { get { ResolveWidth(); return _width; } }
        public Curve LocationLine { get { return _location.Curve; } }
        public XYZ Orientation
        {
            get
            {
                XYZ d = _location.Curve.GetEndPoint(1) - _location.Curve.GetEndPoint(0);
                XYZ o = XYZ.BasisZ.CrossProduct(new XYZ(d.X, d.Y, 0)).Normalize();
                return _flipped ? -o : o;
            }
        }
        internal double BaseZ { get { Level l = Document.GetElement(LevelIdValue) as Level; return (l == null ? 0 : l.Elevation) + _baseOffset; } }
        internal double Height { get { return _height; } }
        /// <summary>From the location line to the middle of the thickness, along Orientation: the location line is the centre or a finish face.</summary>
        internal double CenterShift { get { return _locationLine == "FinishFaceExterior" ? -Width / 2 : _locationLine == "FinishFaceInterior" ? Width / 2 : 0; } }

        internal override Parameter BuiltInParameterValue(BuiltInParameter parameter)
        {
            if (parameter == BuiltInParameter.WALL_USER_HEIGHT_PARAM) return new Parameter(this, "Unconnected Height", StorageType.Double, _height, true);
            if (parameter == BuiltInParameter.WALL_BASE_OFFSET) return new Parameter(this, "Base Offset", StorageType.Double, _baseOffset, true);
            return null;
        }

        internal override void Read(XElement node, ModelReader reader)
        {
            XYZ from = XYZ.Parse((string)node.Attribute("from")), to = XYZ.Parse((string)node.Attribute("to"));
            XYZ through = XYZ.Parse((string)node.Attribute("through"));
            _location = new LocationCurve(this, through == null ? (Curve)Line.CreateBound(from, to) : Arc.Create(from, to, through));
            _height = (double?)node.Attribute("height") ?? 10;
            _baseOffset = (double?)node.Attribute("baseOffset") ?? 0;
            _flipped = (bool?)node.Attribute("flipped") ?? false;
            _width = (double?)node.Attribute("width") ?? 0;
            _locationLine = (string)node.Attribute("locationLine");
        }

        internal override void Write(XElement node)
        {
            node.SetAttributeValue("from", _location.Curve.GetEndPoint(0).ToText());
            node.SetAttributeValue("to", _location.Curve.GetEndPoint(1).ToText());
            if (_location.Curve is Arc) node.SetAttributeValue("through", _location.Curve.Evaluate(0.5, true).ToText());
            node.SetAttributeValue("width", XYZ.R(Width));
            node.SetAttributeValue("height", XYZ.R(_height));
            if (_baseOffset != 0) node.SetAttributeValue("baseOffset", XYZ.R(_baseOffset));
            if (_flipped) node.SetAttributeValue("flipped", true);
            node.SetAttributeValue("locationLine", _locationLine);
        }

        internal void ResolveWidth() { if (_width <= 0 && WallType != null) _width = WallType.Width; }

        /// <summary>The openings of the doors and windows this wall hosts: (from, to) along the wall, (sill, head) above its base.</summary>
        internal IEnumerable<double[]> Openings()
        {
            Line line = _location.Curve as Line;
            // Arc walls yield no openings in this stub, so their solids stay uncut, though Revit
            // cuts hosted doors and windows into curved walls too.
            if (line == null) yield break;
            foreach (FamilyInstance fi in Document.AllElements.OfType<FamilyInstance>().Where(f => f.HostId == Id))
            {
                double[] o = fi.OpeningIn(this);
                if (o != null) yield return o;
            }
        }

        internal override IEnumerable<Solid> Solids()
        {
            ResolveWidth();
            Line line = _location.Curve as Line;
            if (line == null)
            {
                // An arc wall: its footprint (arc tessellated) extruded to its height.
                IList<XYZ> pts = _location.Curve.Tessellate();
                Arc arc = (Arc)_location.Curve;
                Func<XYZ, double, XYZ> off = (p, k) => new XYZ(p.X, p.Y, BaseZ) + (new XYZ(p.X, p.Y, 0) - new XYZ(arc.Center.X, arc.Center.Y, 0)).Normalize() * k;
                List<XYZ> loop = pts.Select(p => off(p, _width / 2)).Concat(pts.Reverse().Select(p => off(p, -_width / 2))).ToList();
                return new[] { GeometryCreationUtilities.Prism(loop, new List<List<XYZ>>(), XYZ.BasisZ, _height) };
            }
            XYZ dir = line.Direction, n = Orientation;
            XYZ origin = new XYZ(line.GetEndPoint(0).X, line.GetEndPoint(0).Y, BaseZ) + n * (CenterShift - _width / 2);
            double length = line.Length;
            Func<double, double, XYZ> at = (u, v) => origin + dir * u + XYZ.BasisZ * v;
            List<double[]> openings = Openings().Select(o => new[] { Math.Max(0, o[0]), Math.Min(length, o[1]), Math.Max(0, o[2]), Math.Min(_height, o[3]) })
                .Where(o => o[1] > o[0] && o[3] > o[2]).OrderBy(o => o[0]).ToList();
            // The elevation profile: openings at the base notch the outer loop, the others are holes.
            List<XYZ> outer = new List<XYZ> { at(0, 0) };
            foreach (double[] o in openings.Where(o => o[2] <= 1e-9))
            {
                outer.Add(at(o[0], 0)); outer.Add(at(o[0], o[3])); outer.Add(at(o[1], o[3])); outer.Add(at(o[1], 0));
            }
            outer.Add(at(length, 0)); outer.Add(at(length, _height)); outer.Add(at(0, _height));
            outer = outer.Where((p, i) => i == 0 || !p.IsAlmostEqualTo(outer[i - 1])).ToList();
            List<List<XYZ>> holes = openings.Where(o => o[2] > 1e-9)
                .Select(o => new List<XYZ> { at(o[0], o[2]), at(o[1], o[2]), at(o[1], o[3]), at(o[0], o[3]) }).ToList();
            Solid solid = GeometryCreationUtilities.Prism(outer, holes, n, _width);
            for (int i = 0; i < solid.FaceList.Count; i++) solid.FaceList[i].Reference = FaceReference(i);
            return new[] { solid };
        }
    }

    /// <summary>Freely shaped model geometry, kept with the application that made it.</summary>
    public class DirectShape : Element
    {
        private List<GeometryObject> _shape = new List<GeometryObject>();
        private string _applicationId, _applicationDataId;
        public string ApplicationId { get { return _applicationId; } set { string old = _applicationId; Changed(() => _applicationId = old); _applicationId = value; } }
        public string ApplicationDataId { get { return _applicationDataId; } set { string old = _applicationDataId; Changed(() => _applicationDataId = old); _applicationDataId = value; } }

        public static DirectShape CreateElement(Document document, ElementId categoryId)
        {
            BuiltInCategory category = (BuiltInCategory)categoryId.Value;
            // Only these three categories are taken, whereas Revit accepts any category that
            // DirectShape.IsValidCategoryId allows, walls and floors among them.
            if (category != BuiltInCategory.OST_GenericModel && category != BuiltInCategory.OST_StructuralFraming && category != BuiltInCategory.OST_StructuralColumns)
                throw new Autodesk.Revit.Exceptions.ArgumentException("The category is not valid for a DirectShape.");
            DirectShape shape = document.Add(new DirectShape { Category = new Category(category) });
            shape.AddParameter("Comments", StorageType.String, "");
            shape.AddParameter("Mark", StorageType.String, "");
            return shape;
        }

        public void SetShape(IList<GeometryObject> shape)
        {
            // Meshes, curves and points are refused here, though Revit's SetShape takes them
            // besides solids.
            if (shape.Any(g => !(g is Solid))) throw new Autodesk.Revit.Exceptions.ArgumentException("Only solids are supported.");
            List<GeometryObject> old = _shape;
            Changed(() => _shape = old);
            _shape = shape.ToList();
        }


        internal override IEnumerable<Solid> Solids() { return _shape.OfType<Solid>(); }
        internal override IEnumerable<Solid> SavedSolids() { return Solids(); }

        internal override void Read(XElement node, ModelReader reader)
        {
            _applicationId = (string)node.Attribute("applicationId");
            _applicationDataId = (string)node.Attribute("applicationDataId");
            foreach (XElement b in node.Elements("SolidBox"))
                _shape.Add(Solid.Box(XYZ.Parse((string)b.Attribute("min")), XYZ.Parse((string)b.Attribute("max"))));
        }

        internal override void Write(XElement node)
        {
            node.SetAttributeValue("applicationId", _applicationId);
            node.SetAttributeValue("applicationDataId", _applicationDataId);
        }
    }

    public class GeometryInstance : GeometryObject
    {
        private readonly GeometryElement _geometry;
        internal GeometryInstance(GeometryElement geometry) { _geometry = geometry; }
        public GeometryElement GetInstanceGeometry() { return _geometry; }
    }
}
