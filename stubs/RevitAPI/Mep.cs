// Part of the plain stand-in for Revit's API: ducts, fittings and their connectors. Regenerate
// keeps connected elements joined as Revit does: a fitting follows a moved connector, a duct
// connected to a moved connector has that end moved (or moves whole when its other end is free),
// and a transition's small end sits at its large end's centre plus OffsetHeight.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Xml.Linq;

namespace Autodesk.Revit.DB
{
    public enum ConnectorType { Invalid = 0, End = 1, Curve = 2, Physical = 19, Logical = 64 }
    public enum Domain { Undefined, DomainHvac, DomainElectrical, DomainPiping, DomainCableTrayConduit }
    public enum ConnectorProfileType { Invalid = -1, Round = 0, Rectangular = 1, Oval = 2 }
    public enum PartType { Undefined, Normal, DuctMounted, JunctionBox, AttachesTo, BreaksInto, Elbow, Tee, Transition, Cross, Cap, TapPerpendicular, TapAdjustable, Offset, Union, SpudPerpendicular, SpudAdjustable, Damper, Wye, LateralTee, LateralCross, Pants, MultiPort, ValveBreaksInto, ValveNormal, PipeFlange }

    public class Connector
    {
        private XYZ _origin;
        internal XYZ Direction;
        internal readonly List<Connector> Links = new List<Connector>();
        internal Connector(Element owner, int id) { Owner = owner; Id = id; }
        public int Id { get; private set; }
        public Element Owner { get; private set; }
        /// <summary>
        /// Every connector reports End in this stub, whereas Revit also reports Curve, Physical or
        /// Logical for connectors of those kinds.
        /// </summary>
        public ConnectorType ConnectorType { get { return ConnectorType.End; } }
        public Domain Domain { get; internal set; }
        public ConnectorProfileType Shape { get; internal set; }
        public double Width { get; internal set; }
        public double Height { get; internal set; }
        public double Radius { get; internal set; }
        public XYZ Origin { get { return _origin; } }
        public bool IsConnected { get { return Links.Count > 0; } }
        public ConnectorSet AllRefs { get { return new ConnectorSet(Links); } }
        public bool IsConnectedTo(Connector other) { return Links.Contains(other); }

        /// <summary>Z along the connector's outward direction, Y up (X for a vertical connector).</summary>
        public Transform CoordinateSystem
        {
            get
            {
                XYZ z = Direction.Normalize(), y = Math.Abs(z.Z) < 0.9 ? XYZ.BasisZ : XYZ.BasisX;
                y = (y - z * y.DotProduct(z)).Normalize();
                return new Transform(_origin, y.CrossProduct(z), y, z);
            }
        }

        internal void SetOrigin(XYZ origin, bool tracked = true)
        {
            XYZ old = _origin;
            if (tracked) Owner.Changed(() => _origin = old);
            _origin = origin;
        }

        internal void ConnectTo(Connector other) { if (!Links.Contains(other)) { Links.Add(other); other.Links.Add(this); } }
    }

    public class ConnectorSet : IEnumerable
    {
        private readonly List<Connector> _items;
        internal ConnectorSet(IEnumerable<Connector> items) { _items = items.ToList(); }
        public int Size { get { return _items.Count; } }
        public bool IsEmpty { get { return _items.Count == 0; } }
        public IEnumerator GetEnumerator() { return _items.GetEnumerator(); }
    }

    public class ConnectorManager
    {
        internal ConnectorManager(IEnumerable<Connector> connectors) { Connectors = new ConnectorSet(connectors); }
        public ConnectorSet Connectors { get; private set; }
    }

    public class MEPModel
    {
        internal FamilyInstance Owner;
        public ConnectorManager ConnectorManager { get { return new ConnectorManager(Owner.Connectors); } }
    }

    public class MechanicalFitting : MEPModel
    {
        public PartType PartType { get; internal set; }
    }

    /// <summary>A duct or pipe: a straight line with a connector at each end.</summary>
    public class MEPCurve : Element
    {
        internal LocationCurve Line_;
        internal readonly List<Connector> Connectors = new List<Connector>();
        public override Location Location { get { return Line_; } }
        public ConnectorManager ConnectorManager { get { return new ConnectorManager(Connectors); } }
        public Level ReferenceLevel { get { return Document.GetElement(LevelIdValue) as Level; } }
        public double Diameter { get { return Connectors.Count > 0 ? Connectors[0].Radius * 2 : 0; } }
        public double Width { get { return Connectors.Count > 0 ? Connectors[0].Width : 0; } }
        public double Height { get { return Connectors.Count > 0 ? Connectors[0].Height : 0; } }

        /// <summary>The centreline's height above the reference level; setting it moves the line and its connectors.</summary>
        public double LevelOffset
        {
            get { return Line_.Curve.GetEndPoint(0).Z - (ReferenceLevel == null ? 0 : ReferenceLevel.Elevation); }
            set { Mep.Translate(this, new XYZ(0, 0, value - LevelOffset)); }
        }

        internal void SetEnds(XYZ a, XYZ b)
        {
            Line_.Curve = Autodesk.Revit.DB.Line.CreateBound(a, b);
            Connectors[0].SetOrigin(a);
            Connectors[1].SetOrigin(b);
            Connectors[0].Direction = (a - b).Normalize();
            Connectors[1].Direction = (b - a).Normalize();
            Document.Dirty.Add(this);
        }

        internal void Init(XYZ a, XYZ b, ConnectorProfileType shape, double width, double height, double radius, Domain domain)
        {
            Line_ = new LocationCurve(this, Autodesk.Revit.DB.Line.CreateBound(a, b));
            foreach (XYZ p in new[] { a, b })
            {
                Connector c = new Connector(this, Connectors.Count) { Shape = shape, Width = width, Height = height, Radius = radius, Domain = domain, Direction = (p == a ? a - b : b - a).Normalize() };
                c.SetOrigin(p, false);
                Connectors.Add(c);
            }
        }

        internal override void Read(XElement node, ModelReader reader)
        {
            double d = (double?)node.Attribute("diameter") ?? 0;
            Init(XYZ.Parse((string)node.Attribute("from")), XYZ.Parse((string)node.Attribute("to")), d > 0 ? ConnectorProfileType.Round : ConnectorProfileType.Rectangular,
                (double?)node.Attribute("width") ?? 0, (double?)node.Attribute("height") ?? 0, d / 2, this is Plumbing.Pipe ? Domain.DomainPiping : Domain.DomainHvac);
        }

        internal override void Write(XElement node)
        {
            node.SetAttributeValue("from", Line_.Curve.GetEndPoint(0).ToText());
            node.SetAttributeValue("to", Line_.Curve.GetEndPoint(1).ToText());
            if (Connectors[0].Shape == ConnectorProfileType.Round) node.SetAttributeValue("diameter", XYZ.R(Diameter));
            else { node.SetAttributeValue("width", XYZ.R(Width)); node.SetAttributeValue("height", XYZ.R(Height)); }
            Mep.WriteLinks(node, Connectors);
        }

        internal override void Move(XYZ vector) { Mep.Translate(this, vector); }
    }

    /// <summary>Connections and the regeneration that keeps them joined.</summary>
    internal static class Mep
    {
        internal static void Translate(Element element, XYZ delta)
        {
            MEPCurve curve = element as MEPCurve;
            if (curve != null) { curve.SetEnds(curve.Line_.Curve.GetEndPoint(0) + delta, curve.Line_.Curve.GetEndPoint(1) + delta); return; }
            FamilyInstance fitting = (FamilyInstance)element;
            fitting.SetPlacement(Transform.CreateTranslation(delta) * fitting.Placement);
            LocationPoint lp = fitting.Location as LocationPoint;
            if (lp != null) { XYZ old = lp.Point; fitting.Changed(() => lp.Point = old); lp.Point = lp.Point + delta; }
            foreach (Connector c in fitting.Connectors) c.SetOrigin(c.Origin + delta);
            element.Document.Dirty.Add(element);
        }

        /// <summary>Moves neighbours until every connected pair shares its origin again.</summary>
        internal static void Regenerate(Document document)
        {
            HashSet<Element> moved = new HashSet<Element>(document.Dirty);
            Queue<Element> queue = new Queue<Element>(document.Dirty);
            document.Dirty.Clear();
            while (queue.Count > 0)
            {
                Element element = queue.Dequeue();
                foreach (Connector c in Connectors(element))
                    foreach (Connector d in c.Links)
                    {
                        if (d.Origin.IsAlmostEqualTo(c.Origin, 1e-9) || moved.Contains(d.Owner)) continue;
                        Element neighbour = d.Owner;
                        moved.Add(neighbour);
                        MEPCurve curve = neighbour as MEPCurve;
                        if (curve != null && curve.Connectors.Any(o => o != d && o.IsConnected))
                        {
                            int i = curve.Connectors.IndexOf(d);
                            curve.SetEnds(i == 0 ? c.Origin : curve.Connectors[0].Origin, i == 1 ? c.Origin : curve.Connectors[1].Origin);
                        }
                        else Translate(neighbour, c.Origin - d.Origin);
                        queue.Enqueue(neighbour);
                    }
            }
            document.Dirty.Clear();
        }

        internal static IEnumerable<Connector> Connectors(Element element)
        {
            MEPCurve curve = element as MEPCurve;
            if (curve != null) return curve.Connectors;
            FamilyInstance fi = element as FamilyInstance;
            if (fi != null) return fi.Connectors;
            FabricationPart part = element as FabricationPart;
            return part == null ? Enumerable.Empty<Connector>() : part.Connectors;
        }

        internal static void WriteLinks(XElement node, IList<Connector> connectors)
        {
            foreach (Connector c in connectors)
            {
                XElement x = new XElement("Connector", new XAttribute("at", c.Origin.ToText()), new XAttribute("dir", c.Direction.ToText()), new XAttribute("domain", c.Domain),
                    new XAttribute("links", string.Join(" ", c.Links.Select(l => l.Owner.Id + ":" + l.Id))));
                if (c.Shape == ConnectorProfileType.Round) x.SetAttributeValue("diameter", XYZ.R(c.Radius * 2));
                else { x.SetAttributeValue("width", XYZ.R(c.Width)); x.SetAttributeValue("height", XYZ.R(c.Height)); }
                node.Add(x);
            }
        }

        /// <summary>Links read as "elementId:connectorIndex", joined once every element is read.</summary>
        internal static void Link(Document document)
        {
            foreach (Element element in document.AllElements)
                foreach (var pair in element.PendingLinks)
                {
                    string[] parts = pair.Value.Split(':');
                    Element other = document.GetElement(new ElementId(long.Parse(parts[0])));
                    Connector target = Connectors(other).ElementAt(int.Parse(parts[1]));
                    Connectors(element).ElementAt(pair.Key).ConnectTo(target);
                }
        }
    }
}

namespace Autodesk.Revit.DB.Mechanical
{
    public class Duct : MEPCurve { }
}

namespace Autodesk.Revit.DB
{
    /// <summary>A fabrication part: its connectors, and whether it is a straight.</summary>
    public class FabricationPart : Element
    {
        internal readonly List<Connector> Connectors = new List<Connector>();
        private bool _straight;
        public ConnectorManager ConnectorManager { get { return new ConnectorManager(Connectors); } }
        public bool IsAStraight() { return _straight; }
        internal override void Read(XElement node, ModelReader reader)
        {
            _straight = (bool?)node.Attribute("straight") ?? false;
            foreach (XElement c in node.Elements("Connector"))
            {
                double d = (double?)c.Attribute("diameter") ?? 0;
                // Every fabrication connector gets the piping domain in this stub, even on
                // ductwork parts, for which Revit reports the HVAC domain.
                Connector connector = new Connector(this, Connectors.Count)
                {
                    Shape = d > 0 ? ConnectorProfileType.Round : ConnectorProfileType.Rectangular, Radius = d / 2, Width = (double?)c.Attribute("width") ?? 0,
                    Height = (double?)c.Attribute("height") ?? 0, Domain = Domain.DomainPiping, Direction = XYZ.Parse((string)c.Attribute("dir")) ?? XYZ.BasisX
                };
                connector.SetOrigin(XYZ.Parse((string)c.Attribute("at")), false);
                Connectors.Add(connector);
            }
        }
        internal override void Write(XElement node) { if (_straight) node.SetAttributeValue("straight", true); Mep.WriteLinks(node, Connectors); }
    }
}

namespace Autodesk.Revit.DB.Plumbing
{
    /// <summary>A pipe type and its routing preferences: the fitting kinds it has a rule for.</summary>
    public class PipeType : ElementType
    {
        internal readonly HashSet<string> Rules = new HashSet<string>();
        internal override void Read(XElement node, ModelReader reader) { foreach (XElement r in node.Elements("Rule")) Rules.Add((string)r.Attribute("kind")); }
        internal override void Write(XElement node) { foreach (string r in Rules) node.Add(new XElement("Rule", new XAttribute("kind", r))); }
    }

    public class PipingSystemType : ElementType { }

    public class Pipe : MEPCurve
    {
        public PipeType PipeType { get { return Document.GetElement(TypeIdValue) as PipeType; } }

        public static Pipe Create(Document document, ElementId systemTypeId, ElementId pipeTypeId, ElementId levelId, XYZ startPoint, XYZ endPoint)
        {
            // Only the three ids are checked here; the start and end points are not, whereas Revit
            // also rejects points that are too close together.
            if (!(document.GetElement(pipeTypeId) is PipeType) || !(document.GetElement(systemTypeId) is PipingSystemType) || !(document.GetElement(levelId) is Level))
                throw new Autodesk.Revit.Exceptions.ArgumentException("The pipe type, system type or level is invalid.");
            Pipe pipe = new Pipe { TypeIdValue = pipeTypeId, LevelIdValue = levelId, Category = new Category(BuiltInCategory.OST_PipeCurves) };
            pipe.Init(startPoint, endPoint, ConnectorProfileType.Round, 0, 0, 1.0 / 24, Domain.DomainPiping);
            document.Add(pipe);
            // A new pipe starts at a fixed diameter of 1/12 foot, matching the 1/24 radius given
            // to its connectors above; Revit instead sizes a new pipe from its pipe type's
            // settings.
            pipe.AddParameter("Diameter", StorageType.Double, 1.0 / 12);
            pipe.AddParameter("System Type", StorageType.ElementId, systemTypeId, true);
            return pipe;
        }

        internal override void OnParameterChanged(Parameter parameter)
        {
            if (parameter.Definition.Name == "Diameter") foreach (Connector c in Connectors) c.Radius = parameter.AsDouble() / 2;
        }

        internal override Parameter BuiltInParameterValue(BuiltInParameter parameter) { return null; }

        /// <summary>A fitting joined to these pipe connectors, if the first pipe's type has a rule for its kind.</summary>
        internal static FamilyInstance Fitting(PartType kind, params Connector[] connectors)
        {
            Pipe pipe = connectors[0].Owner as Pipe;
            if (pipe == null || connectors.Any(c => !(c.Owner is Pipe) || c.IsConnected))
                throw new Autodesk.Revit.Exceptions.ArgumentException("The connectors must be free pipe connectors.");
            if (pipe.PipeType == null || !pipe.PipeType.Rules.Contains(kind.ToString()))
                throw new Autodesk.Revit.Exceptions.InvalidOperationException("failed to insert " + kind.ToString().ToLowerInvariant() + ": the pipe type's routing preferences have no rule for it.");
            Document document = pipe.Document;
            XYZ centre = connectors.Aggregate(XYZ.Zero, (a, c) => a + c.Origin) / connectors.Length;
            FamilyInstance fitting = document.Add(new FamilyInstance());
            fitting.Init(centre, kind, BuiltInCategory.OST_PipeFitting);
            foreach (Connector c in connectors)
            {
                Connector own = new Connector(fitting, fitting.Connectors.Count) { Shape = c.Shape, Radius = c.Radius, Domain = c.Domain, Direction = -c.Direction };
                own.SetOrigin(c.Origin, false);
                fitting.Connectors.Add(own);
                own.ConnectTo(c);
                document.Changed(() => { own.Links.Remove(c); c.Links.Remove(own); });
            }
            return fitting;
        }
    }
}
