// Part of the plain stand-in for Revit's API: points, transforms, curves, boxes and locations,
// with their full math.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;

namespace Autodesk.Revit.DB
{
    public class XYZ
    {
        public static readonly XYZ Zero = new XYZ(0, 0, 0);
        public static readonly XYZ BasisX = new XYZ(1, 0, 0);
        public static readonly XYZ BasisY = new XYZ(0, 1, 0);
        public static readonly XYZ BasisZ = new XYZ(0, 0, 1);
        public XYZ() { }
        public XYZ(double x, double y, double z) { X = x; Y = y; Z = z; }
        public double X { get; private set; }
        public double Y { get; private set; }
        public double Z { get; private set; }
        public double this[int index] { get { return index == 0 ? X : index == 1 ? Y : Z; } }
        public static XYZ operator +(XYZ a, XYZ b) { return new XYZ(a.X + b.X, a.Y + b.Y, a.Z + b.Z); }
        public static XYZ operator -(XYZ a, XYZ b) { return new XYZ(a.X - b.X, a.Y - b.Y, a.Z - b.Z); }
        public static XYZ operator -(XYZ a) { return new XYZ(-a.X, -a.Y, -a.Z); }
        public static XYZ operator *(XYZ a, double k) { return new XYZ(a.X * k, a.Y * k, a.Z * k); }
        public static XYZ operator *(double k, XYZ a) { return a * k; }
        public static XYZ operator /(XYZ a, double k) { return new XYZ(a.X / k, a.Y / k, a.Z / k); }
        public XYZ Add(XYZ other) { return this + other; }
        public XYZ Subtract(XYZ other) { return this - other; }
        public XYZ Multiply(double k) { return this * k; }
        public XYZ Negate() { return -this; }
        public double DotProduct(XYZ o) { return X * o.X + Y * o.Y + Z * o.Z; }
        public XYZ CrossProduct(XYZ o) { return new XYZ(Y * o.Z - Z * o.Y, Z * o.X - X * o.Z, X * o.Y - Y * o.X); }
        public double TripleProduct(XYZ b, XYZ c) { return DotProduct(b.CrossProduct(c)); }
        public double GetLength() { return Math.Sqrt(DotProduct(this)); }
        public double DistanceTo(XYZ o) { return (this - o).GetLength(); }
        public XYZ Normalize() { double l = GetLength(); return l < 1e-12 ? new XYZ(0, 0, 0) : this / l; }
        public bool IsZeroLength() { return GetLength() < 1e-9; }
        public bool IsAlmostEqualTo(XYZ o) { return IsAlmostEqualTo(o, 1e-9); }
        public bool IsAlmostEqualTo(XYZ o, double tolerance) { return DistanceTo(o) <= tolerance; }
        public override string ToString() { return "(" + F(X) + ", " + F(Y) + ", " + F(Z) + ")"; }
        private static string F(double v) { return v.ToString("0.000000000", CultureInfo.InvariantCulture); }

        internal string ToText() { return R(X) + "," + R(Y) + "," + R(Z); }
        internal static string R(double v) { double r = Math.Round(v, 6); return (r == 0 ? 0 : r).ToString("0.######", CultureInfo.InvariantCulture); }
        internal static XYZ Parse(string text)
        {
            if (string.IsNullOrEmpty(text)) return null;
            double[] v = text.Split(',').Select(s => double.Parse(s.Trim(), CultureInfo.InvariantCulture)).ToArray();
            return new XYZ(v[0], v[1], v.Length > 2 ? v[2] : 0);
        }
    }

    public class UV
    {
        public UV() { }
        public UV(double u, double v) { U = u; V = v; }
        public double U { get; private set; }
        public double V { get; private set; }
    }

    public class Transform
    {
        public Transform(Transform other) { Origin = other.Origin; BasisX = other.BasisX; BasisY = other.BasisY; BasisZ = other.BasisZ; }
        internal Transform(XYZ origin, XYZ x, XYZ y, XYZ z) { Origin = origin; BasisX = x; BasisY = y; BasisZ = z; }
        public static Transform Identity { get { return new Transform(XYZ.Zero, XYZ.BasisX, XYZ.BasisY, XYZ.BasisZ); } }
        public XYZ Origin { get; set; }
        public XYZ BasisX { get; set; }
        public XYZ BasisY { get; set; }
        public XYZ BasisZ { get; set; }
        public bool IsIdentity { get { return Origin.IsZeroLength() && BasisX.IsAlmostEqualTo(XYZ.BasisX) && BasisY.IsAlmostEqualTo(XYZ.BasisY) && BasisZ.IsAlmostEqualTo(XYZ.BasisZ); } }
        public double Scale { get { return BasisX.GetLength(); } }
        public static Transform CreateTranslation(XYZ vector) { Transform t = Identity; t.Origin = vector; return t; }
        public static Transform CreateRotation(XYZ axis, double angle) { return CreateRotationAtPoint(axis, angle, XYZ.Zero); }
        public static Transform CreateRotationAtPoint(XYZ axis, double angle, XYZ origin)
        {
            XYZ k = axis.Normalize();
            Func<XYZ, XYZ> rot = v => v * Math.Cos(angle) + k.CrossProduct(v) * Math.Sin(angle) + k * (k.DotProduct(v) * (1 - Math.Cos(angle)));
            Transform t = new Transform(XYZ.Zero, rot(XYZ.BasisX), rot(XYZ.BasisY), rot(XYZ.BasisZ));
            t.Origin = origin - t.OfVector(origin);
            return t;
        }
        public XYZ OfPoint(XYZ p) { return Origin + OfVector(p); }
        public XYZ OfVector(XYZ v) { return BasisX * v.X + BasisY * v.Y + BasisZ * v.Z; }
        public Transform Multiply(Transform right)
        {
            return new Transform(OfPoint(right.Origin), OfVector(right.BasisX), OfVector(right.BasisY), OfVector(right.BasisZ));
        }
        public static Transform operator *(Transform a, Transform b) { return a.Multiply(b); }
        public Transform Inverse
        {
            get
            {
                // Inverse of the 3x3 part by the adjugate, then the translation.
                XYZ a = BasisX, b = BasisY, c = BasisZ;
                double det = a.TripleProduct(b, c);
                XYZ r0 = b.CrossProduct(c) / det, r1 = c.CrossProduct(a) / det, r2 = a.CrossProduct(b) / det;
                Transform t = new Transform(XYZ.Zero, new XYZ(r0.X, r1.X, r2.X), new XYZ(r0.Y, r1.Y, r2.Y), new XYZ(r0.Z, r1.Z, r2.Z));
                t.Origin = -t.OfVector(Origin);
                return t;
            }
        }
    }

    public class BoundingBoxXYZ
    {
        public BoundingBoxXYZ() { Transform = Transform.Identity; Enabled = true; }
        public XYZ Min { get; set; }
        public XYZ Max { get; set; }
        public Transform Transform { get; set; }
        public bool Enabled { get; set; }
        internal static BoundingBoxXYZ Of(IEnumerable<XYZ> points)
        {
            List<XYZ> list = points.ToList();
            if (list.Count == 0) return null;
            return new BoundingBoxXYZ
            {
                Min = new XYZ(list.Min(p => p.X), list.Min(p => p.Y), list.Min(p => p.Z)),
                Max = new XYZ(list.Max(p => p.X), list.Max(p => p.Y), list.Max(p => p.Z))
            };
        }
        /// <summary>The eight corners, in model coordinates.</summary>
        internal IEnumerable<XYZ> Corners()
        {
            for (int i = 0; i < 8; i++)
                yield return Transform.OfPoint(new XYZ((i & 1) == 0 ? Min.X : Max.X, (i & 2) == 0 ? Min.Y : Max.Y, (i & 4) == 0 ? Min.Z : Max.Z));
        }
        internal static BoundingBoxXYZ Union(BoundingBoxXYZ a, BoundingBoxXYZ b)
        {
            if (a == null) return b;
            if (b == null) return a;
            return Of(a.Corners().Concat(b.Corners()));
        }
        internal BoundingBoxXYZ Transformed(Transform t) { return Of(Corners().Select(t.OfPoint)); }
    }

    public class Outline
    {
        public Outline(XYZ min, XYZ max) { MinimumPoint = min; MaximumPoint = max; }
        public XYZ MinimumPoint { get; set; }
        public XYZ MaximumPoint { get; set; }
    }

    public abstract class GeometryObject
    {
        /// <summary>
        /// Every geometry object here reports InvalidElementId. In Revit the value is the id of the
        /// graphics style the object was drawn with, where it has one.
        /// </summary>
        public ElementId GraphicsStyleId { get { return ElementId.InvalidElementId; } }
    }

    public class GeometryElement : GeometryObject, IEnumerable<GeometryObject>
    {
        private readonly List<GeometryObject> _items;
        internal GeometryElement(List<GeometryObject> items) { _items = items; }
        public IEnumerator<GeometryObject> GetEnumerator() { return _items.GetEnumerator(); }
        System.Collections.IEnumerator System.Collections.IEnumerable.GetEnumerator() { return GetEnumerator(); }
    }

    public enum ViewDetailLevel { Undefined, Coarse, Medium, Fine }

    public class Options
    {
        public bool ComputeReferences { get; set; }
        public bool IncludeNonVisibleObjects { get; set; }
        public ViewDetailLevel DetailLevel { get; set; }
        public View View { get; set; }
    }


    public abstract class Curve : GeometryObject
    {
        public abstract XYZ GetEndPoint(int index);
        public abstract double Length { get; }
        public abstract XYZ Evaluate(double parameter, bool normalized);
        public abstract Curve CreateTransformed(Transform transform);
        public abstract IList<XYZ> Tessellate();
        /// <summary>
        /// Gives a numerical first derivative in BasisX and zero vectors for BasisY and BasisZ.
        /// Revit's result carries the second derivative in BasisY, which is not zero on an arc (the
        /// one curve here that uses this version).
        /// </summary>
        public virtual Transform ComputeDerivatives(double parameter, bool normalized)
        {
            double h = 1e-6;
            double a = Math.Max(0, parameter - h), b = Math.Min(1, parameter + h);
            if (!normalized) { a = parameter - h; b = parameter + h; }
            XYZ d = (Evaluate(b, normalized) - Evaluate(a, normalized)) / (b - a);
            return new Transform(Evaluate(parameter, normalized), d, XYZ.Zero, XYZ.Zero);
        }
        /// <summary>
        /// The parameter returned is the distance walked along the tessellated polyline. For an arc
        /// it is therefore an approximate arc length, not the angle in radians that Revit returns
        /// as an arc's raw parameter.
        /// </summary>
        public IntersectionResult Project(XYZ point)
        {
            IList<XYZ> pts = Tessellate();
            XYZ best = null; double bestD = double.MaxValue, bestParam = 0, run = 0;
            for (int i = 0; i + 1 < pts.Count; i++)
            {
                XYZ a = pts[i], d = pts[i + 1] - a; double len = d.GetLength();
                double t = len < 1e-12 ? 0 : Math.Max(0, Math.Min(1, (point - a).DotProduct(d) / (len * len)));
                XYZ q = a + d * t; double dist = q.DistanceTo(point);
                if (dist < bestD) { bestD = dist; best = q; bestParam = run + t * len; }
                run += len;
            }
            return new IntersectionResult { XYZPoint = best, Distance = bestD, Parameter = bestParam };
        }
        /// <summary>
        /// Returns 0 and the length for every curve. Revit returns a curve's own raw end
        /// parameters, which for an arc are its start and end angles in radians.
        /// </summary>
        public double GetEndParameter(int index) { return index == 0 ? 0 : Length; }
    }

    public class IntersectionResult
    {
        public XYZ XYZPoint { get; set; }
        public double Distance { get; set; }
        public double Parameter { get; set; }
    }

    public class Line : Curve
    {
        private readonly XYZ _a, _b;
        private Line(XYZ a, XYZ b) { _a = a; _b = b; }
        public static Line CreateBound(XYZ a, XYZ b)
        {
            if (a.DistanceTo(b) < 1.0 / 1024) throw new Autodesk.Revit.Exceptions.ArgumentsInconsistentException("Curve length is too small for Revit's tolerance.");
            return new Line(a, b);
        }
        public XYZ Origin { get { return _a; } }
        public XYZ Direction { get { return (_b - _a).Normalize(); } }
        public override XYZ GetEndPoint(int index) { return index == 0 ? _a : _b; }
        public override double Length { get { return _a.DistanceTo(_b); } }
        public override XYZ Evaluate(double parameter, bool normalized) { double t = normalized ? parameter : parameter / Length; return _a + (_b - _a) * t; }
        public override Curve CreateTransformed(Transform t) { return new Line(t.OfPoint(_a), t.OfPoint(_b)); }
        public override IList<XYZ> Tessellate() { return new List<XYZ> { _a, _b }; }
        public override Transform ComputeDerivatives(double parameter, bool normalized)
        {
            return new Transform(Evaluate(parameter, normalized), normalized ? _b - _a : Direction, XYZ.Zero, XYZ.Zero);
        }
    }

    public class Arc : Curve
    {
        private readonly XYZ _center, _x, _y;
        private readonly double _radius, _start, _end;
        private Arc(XYZ center, double radius, double start, double end, XYZ x, XYZ y)
        {
            _center = center; _radius = radius; _start = start; _end = end; _x = x.Normalize(); _y = y.Normalize();
        }
        public static Arc Create(XYZ center, double radius, double startAngle, double endAngle, XYZ xAxis, XYZ yAxis) { return new Arc(center, radius, startAngle, endAngle, xAxis, yAxis); }
        public static Arc Create(XYZ end0, XYZ end1, XYZ pointOnArc)
        {
            // Circumcentre of the three points in their plane.
            XYZ a = end0, b = pointOnArc, c = end1;
            XYZ ab = b - a, ac = c - a, n = ab.CrossProduct(ac);
            XYZ center = a + (n.CrossProduct(ab) * ac.DotProduct(ac) + ac.CrossProduct(n) * ab.DotProduct(ab)) / (2 * n.DotProduct(n));
            XYZ x = (a - center).Normalize(), y = n.Normalize().CrossProduct(x);
            Func<XYZ, double> ang = p => { double t = Math.Atan2((p - center).DotProduct(y), (p - center).DotProduct(x)); return t < 0 ? t + 2 * Math.PI : t; };
            return new Arc(center, a.DistanceTo(center), 0, ang(c), x, y);
        }
        public XYZ Center { get { return _center; } }
        public double Radius { get { return _radius; } }
        public XYZ Normal { get { return _x.CrossProduct(_y); } }
        private XYZ At(double angle) { return _center + _x * (_radius * Math.Cos(angle)) + _y * (_radius * Math.Sin(angle)); }
        public override XYZ GetEndPoint(int index) { return At(index == 0 ? _start : _end); }
        public override double Length { get { return _radius * (_end - _start); } }
        /// <summary>
        /// An unnormalized parameter is read as arc length from the start, with parameter / radius
        /// added to the start angle. Revit's raw arc parameter is the angle itself, so for radius 2
        /// and parameter 1 this stub lands half a radian past the start rather than one radian.
        /// </summary>
        public override XYZ Evaluate(double parameter, bool normalized) { return At(normalized ? _start + (_end - _start) * parameter : _start + parameter / _radius); }
        public override Curve CreateTransformed(Transform t) { return new Arc(t.OfPoint(_center), _radius * t.Scale, _start, _end, t.OfVector(_x), t.OfVector(_y)); }
        public override IList<XYZ> Tessellate()
        {
            int n = Math.Max(2, (int)Math.Ceiling((_end - _start) / (Math.PI / 24)));
            return Enumerable.Range(0, n + 1).Select(i => At(_start + (_end - _start) * i / n)).ToList();
        }
    }

    public class CurveLoop : IEnumerable<Curve>
    {
        private readonly List<Curve> _curves = new List<Curve>();
        public CurveLoop() { }
        public static CurveLoop Create(IList<Curve> curves) { CurveLoop loop = new CurveLoop(); foreach (Curve c in curves) loop.Append(c); return loop; }
        /// <summary>A planar polygon loop offset by a distance, to the right of each edge about the normal.</summary>
        public static CurveLoop CreateViaOffset(CurveLoop loop, double distance, XYZ normal)
        {
            List<XYZ> p = loop.Polygon();
            int n = p.Count;
            if (n < 3) throw new Autodesk.Revit.Exceptions.ArgumentException("The loop is not a closed polygon.");
            XYZ[] shifted = new XYZ[n], dirs = new XYZ[n];
            for (int i = 0; i < n; i++)
            {
                dirs[i] = (p[(i + 1) % n] - p[i]).Normalize();
                shifted[i] = p[i] + dirs[i].CrossProduct(normal).Normalize() * distance;
            }
            List<XYZ> result = new List<XYZ>();
            for (int i = 0; i < n; i++)
            {
                // Corner i: the previous edge's offset line meets this edge's.
                int j = (i + n - 1) % n;
                XYZ a = shifted[j], da = dirs[j], b = shifted[i], db = dirs[i];
                XYZ cross = da.CrossProduct(db);
                if (cross.GetLength() < 1e-9) { result.Add(b); continue; }
                double t = (b - a).CrossProduct(db).DotProduct(cross) / cross.DotProduct(cross);
                result.Add(a + da * t);
            }
            return FromPolygon(result);
        }
        public static CurveLoop CreateViaTransform(CurveLoop loop, Transform t) { return Create(loop.Select(c => c.CreateTransformed(t)).ToList()); }
        /// <summary>
        /// Appends with no check. Revit's CurveLoop throws when the new curve does not start where
        /// the previous one ends.
        /// </summary>
        public void Append(Curve curve) { _curves.Add(curve); }
        public bool IsOpen() { return _curves.Count == 0 || !_curves[0].GetEndPoint(0).IsAlmostEqualTo(_curves[_curves.Count - 1].GetEndPoint(1), 1e-6); }
        public void Transform(Transform t) { for (int i = 0; i < _curves.Count; i++) _curves[i] = _curves[i].CreateTransformed(t); }
        public IEnumerator<Curve> GetEnumerator() { return _curves.GetEnumerator(); }
        System.Collections.IEnumerator System.Collections.IEnumerable.GetEnumerator() { return GetEnumerator(); }
        /// <summary>The loop as one polygon (arcs tessellated), without the closing point.</summary>
        internal List<XYZ> Polygon()
        {
            List<XYZ> points = new List<XYZ>();
            foreach (Curve c in _curves)
            {
                IList<XYZ> t = c.Tessellate();
                for (int i = 0; i < t.Count - 1; i++) points.Add(t[i]);
            }
            return points;
        }
        internal static CurveLoop FromPolygon(IList<XYZ> points)
        {
            CurveLoop loop = new CurveLoop();
            for (int i = 0; i < points.Count; i++) loop.Append(Line.CreateBound(points[i], points[(i + 1) % points.Count]));
            return loop;
        }
    }

    public abstract class Location
    {
    }

    public class LocationPoint : Location
    {
        internal LocationPoint(XYZ point, double rotation) { Point = point; Rotation = rotation; }
        public XYZ Point { get; set; }
        public double Rotation { get; internal set; }
    }

    public class LocationCurve : Location
    {
        private readonly Element _owner;
        private Curve _curve;
        internal LocationCurve(Element owner, Curve curve) { _owner = owner; _curve = curve; }
        public Curve Curve
        {
            get { return _curve; }
            set { Curve old = _curve; _owner.Changed(() => _curve = old); _curve = value; }
        }
        internal void SetQuietly(Curve curve) { _curve = curve; }
    }
}
