// Part of the plain stand-in for Revit's API: a Solid is a planar polyhedron (faces as polygon
// loops, outer loop first, holes after it; arcs tessellated) with its real volume, area,
// centroid, box, faces, edges and line intersection.
using System;
using System.Collections.Generic;
using System.Linq;

namespace Autodesk.Revit.DB
{
    public abstract class Face : GeometryObject
    {
        public abstract double Area { get; }
        public ElementId MaterialElementId { get; internal set; }
        public Reference Reference { get; internal set; }
        /// <summary>
        /// Every face kind except PlanarFace throws here, whereas Revit triangulates any face.
        /// </summary>
        public virtual Mesh Triangulate(double levelOfDetail) { throw new Autodesk.Revit.Exceptions.InvalidOperationException("The face cannot be triangulated."); }
        /// <summary>
        /// Faces other than PlanarFace give no loops here, whereas Revit returns the edge loops of
        /// every face.
        /// </summary>
        public virtual IList<CurveLoop> GetEdgesAsCurveLoops() { return new List<CurveLoop>(); }
    }

    public class PlanarFace : Face
    {
        internal readonly List<List<XYZ>> Loops;
        internal PlanarFace(List<List<XYZ>> loops) { Loops = loops; MaterialElementId = ElementId.InvalidElementId; }
        public XYZ FaceNormal { get { return Newell(Loops[0]).Normalize(); } }
        /// <summary>
        /// Always true here. In Revit it is false when the face's normal runs against the normal of
        /// its surface.
        /// </summary>
        public bool OrientationMatchesSurfaceOrientation { get { return true; } }
        public XYZ Origin { get { return Loops[0][0]; } }
        public override double Area { get { return Newell(Loops[0]).GetLength() / 2 - Loops.Skip(1).Sum(l => Newell(l).GetLength() / 2); } }
        public override IList<CurveLoop> GetEdgesAsCurveLoops() { return Loops.Select(CurveLoop.FromPolygon).ToList(); }
        public Mesh Triangulate() { return new Mesh(this); }
        public override Mesh Triangulate(double levelOfDetail) { return new Mesh(this); }

        internal static XYZ Newell(IList<XYZ> loop)
        {
            double x = 0, y = 0, z = 0;
            for (int i = 0; i < loop.Count; i++)
            {
                XYZ a = loop[i], b = loop[(i + 1) % loop.Count];
                x += (a.Y - b.Y) * (a.Z + b.Z); y += (a.Z - b.Z) * (a.X + b.X); z += (a.X - b.X) * (a.Y + b.Y);
            }
            return new XYZ(x, y, z);
        }

        /// <summary>Whether a point on the face's plane lies inside the outer loop and outside the holes.</summary>
        internal bool Contains(XYZ point)
        {
            XYZ n = FaceNormal;
            XYZ u = (Math.Abs(n.Z) < 0.9 ? XYZ.BasisZ : XYZ.BasisX).CrossProduct(n).Normalize(), v = n.CrossProduct(u);
            Func<List<XYZ>, bool> inside = loop =>
            {
                bool c = false;
                for (int i = 0, j = loop.Count - 1; i < loop.Count; j = i++)
                {
                    double xi = (loop[i] - point).DotProduct(u), yi = (loop[i] - point).DotProduct(v);
                    double xj = (loop[j] - point).DotProduct(u), yj = (loop[j] - point).DotProduct(v);
                    if ((yi > 0) != (yj > 0) && 0 < (xj - xi) * (0 - yi) / (yj - yi) + xi) c = !c;
                }
                return c;
            };
            return inside(Loops[0]) && !Loops.Skip(1).Any(inside);
        }

        internal IEnumerable<KeyValuePair<XYZ, XYZ>> Segments()
        {
            return Loops.SelectMany(l => l.Select((p, i) => new KeyValuePair<XYZ, XYZ>(p, l[(i + 1) % l.Count])));
        }

        /// <summary>Whether a point lies on the face's plane, inside the face or on its edges.</summary>
        internal bool Touches(XYZ point)
        {
            if (Math.Abs(FaceNormal.DotProduct(point - Loops[0][0])) >= 1e-9) return false;
            return Contains(point) || Segments().Any(s =>
            {
                XYZ e = s.Value - s.Key;
                double k = Math.Max(0, Math.Min(1, (point - s.Key).DotProduct(e) / e.DotProduct(e)));
                return point.DistanceTo(s.Key + e * k) < 1e-9;
            });
        }

        /// <summary>The parameters along a + d t of a line in the face's plane where it meets the
        /// face's edges (both ends of an edge it runs along).</summary>
        internal IEnumerable<double> EdgeCrossings(XYZ a, XYZ d)
        {
            foreach (KeyValuePair<XYZ, XYZ> s in Segments())
            {
                XYZ e = s.Value - s.Key, w = s.Key - a, de = d.CrossProduct(e);
                double dd = de.DotProduct(de);
                if (dd < 1e-18 * d.DotProduct(d) * e.DotProduct(e))
                {
                    if (w.CrossProduct(d).GetLength() < 1e-9 * d.GetLength())
                    {
                        yield return w.DotProduct(d) / d.DotProduct(d);
                        yield return (s.Value - a).DotProduct(d) / d.DotProduct(d);
                    }
                    continue;
                }
                double u = w.CrossProduct(d).DotProduct(de) / dd;
                if (u > -1e-9 && u < 1 + 1e-9) yield return w.CrossProduct(e).DotProduct(de) / dd;
            }
        }
    }

    public class Mesh : GeometryObject
    {
        private readonly List<XYZ[]> _triangles = new List<XYZ[]>();
        internal Mesh(PlanarFace face)
        {
            // Fan triangulation of the outer loop (the faces the code triangulates are convex).
            List<XYZ> loop = face.Loops[0];
            // Hole loops are left out, so a face with holes meshes as if it were filled. Revit's
            // triangulation leaves the holes open.
            for (int i = 1; i + 1 < loop.Count; i++) _triangles.Add(new[] { loop[0], loop[i], loop[i + 1] });
        }
        public IList<XYZ> Vertices { get { return _triangles.SelectMany(t => t).Distinct().ToList(); } }
    }


    public class Edge : GeometryObject
    {
        private readonly XYZ _a, _b;
        internal Edge(XYZ a, XYZ b) { _a = a; _b = b; }
        public Curve AsCurve() { return Line.CreateBound(_a, _b); }
        public IList<XYZ> Tessellate() { return new List<XYZ> { _a, _b }; }
    }

    public class EdgeArray : IEnumerable<Edge>
    {
        private readonly List<Edge> _edges;
        internal EdgeArray(List<Edge> edges) { _edges = edges; }
        public int Size { get { return _edges.Count; } }
        public IEnumerator<Edge> GetEnumerator() { return _edges.GetEnumerator(); }
        System.Collections.IEnumerator System.Collections.IEnumerable.GetEnumerator() { return GetEnumerator(); }
    }


    public class FaceArray : IEnumerable<Face>
    {
        private readonly List<Face> _faces;
        internal FaceArray(List<Face> faces) { _faces = faces; }
        public int Size { get { return _faces.Count; } }
        public bool IsEmpty { get { return _faces.Count == 0; } }
        public Face get_Item(int index) { return _faces[index]; }
        public IEnumerator<Face> GetEnumerator() { return _faces.GetEnumerator(); }
        System.Collections.IEnumerator System.Collections.IEnumerable.GetEnumerator() { return GetEnumerator(); }
    }

    public class Solid : GeometryObject
    {
        internal readonly List<PlanarFace> FaceList;
        internal Solid(List<PlanarFace> faces) { FaceList = faces; }
        public FaceArray Faces { get { return new FaceArray(FaceList.Cast<Face>().ToList()); } }
        /// <summary>
        /// Each face adds its own segments, so an edge shared by two faces is listed twice. Revit
        /// lists each edge of a solid once.
        /// </summary>
        public EdgeArray Edges { get { return new EdgeArray(FaceList.SelectMany(f => f.Segments()).Select(s => new Edge(s.Key, s.Value)).ToList()); } }
        public double SurfaceArea { get { return FaceList.Sum(f => f.Area); } }

        /// <summary>Volume by the divergence theorem over the planar faces.</summary>
        public double Volume
        {
            get
            {
                double v = 0;
                foreach (PlanarFace f in FaceList)
                    foreach (List<XYZ> loop in f.Loops)
                        v += loop[0].DotProduct(PlanarFace.Newell(loop)) / 2;
                return Math.Abs(v / 3) < 1e-12 ? 0 : v / 3;
            }
        }

        public XYZ ComputeCentroid()
        {
            // Sum of signed tetrahedra from the origin over the faces' fan triangles.
            double vol = 0; XYZ c = XYZ.Zero;
            foreach (PlanarFace f in FaceList)
                foreach (List<XYZ> loop in f.Loops)
                    for (int i = 1; i + 1 < loop.Count; i++)
                    {
                        double v = loop[0].TripleProduct(loop[i], loop[i + 1]) / 6;
                        vol += v; c = c + (loop[0] + loop[i] + loop[i + 1]) * (v / 4);
                    }
            return Math.Abs(vol) < 1e-12 ? XYZ.Zero : c / vol;
        }

        public BoundingBoxXYZ GetBoundingBox() { return BoundingBoxXYZ.Of(FaceList.SelectMany(f => f.Loops[0])); }

        /// <summary>The parts of a line inside the solid, in order along the line.</summary>
        public SolidCurveIntersection IntersectWithCurve(Curve curve, SolidCurveIntersectionOptions options)
        {
            // Only the curve's end points are used, so an arc is cut along its chord, and the
            // options are ignored. Revit follows the curve itself.
            XYZ a = curve.GetEndPoint(0), b = curve.GetEndPoint(1), d = b - a;
            List<double> hits = new List<double>();
            foreach (PlanarFace f in FaceList)
            {
                XYZ n = f.FaceNormal;
                double den = n.DotProduct(d);
                if (Math.Abs(den) < 1e-12)
                {
                    // A line in the face's plane is cut where it meets the face's edges.
                    if (Math.Abs(n.DotProduct(a - f.Loops[0][0])) < 1e-9) hits.AddRange(f.EdgeCrossings(a, d));
                    continue;
                }
                double t = n.DotProduct(f.Loops[0][0] - a) / den;
                if (t < -1e-9 || t > 1 + 1e-9) continue;
                if (f.Touches(a + d * t)) hits.Add(t);
            }
            hits = hits.OrderBy(t => t).ToList();
            List<double> unique = new List<double>();
            foreach (double t in hits) if (unique.Count == 0 || Math.Abs(t - unique[unique.Count - 1]) > 1e-7) unique.Add(t);
            // Walk the crossings; a segment is inside when its midpoint lies on a face (the boundary
            // belongs to the solid) or inside it.
            List<double> cuts = new List<double> { 0 };
            cuts.AddRange(unique.Where(t => t > 1e-9 && t < 1 - 1e-9));
            cuts.Add(1);
            List<Curve> inside = new List<Curve>();
            for (int i = 0; i + 1 < cuts.Count; i++)
            {
                if ((cuts[i + 1] - cuts[i]) * d.GetLength() < 1e-6) continue;
                XYZ mid = a + d * ((cuts[i] + cuts[i + 1]) / 2);
                if (FaceList.Any(f => f.Touches(mid)) || IsInside(mid))
                {
                    if (inside.Count > 0 && inside[inside.Count - 1].GetEndPoint(1).IsAlmostEqualTo(a + d * cuts[i], 1e-9))
                    {
                        XYZ start = inside[inside.Count - 1].GetEndPoint(0);
                        inside[inside.Count - 1] = Line.CreateBound(start, a + d * cuts[i + 1]);
                    }
                    else inside.Add(Line.CreateBound(a + d * cuts[i], a + d * cuts[i + 1]));
                }
            }
            return new SolidCurveIntersection(inside);
        }

        /// <summary>Ray parity test along an oblique direction.</summary>
        internal bool IsInside(XYZ p)
        {
            XYZ dir = new XYZ(0.5773, 0.5774, 0.5775).Normalize();
            int count = 0;
            foreach (PlanarFace f in FaceList)
            {
                XYZ n = f.FaceNormal;
                double den = n.DotProduct(dir);
                if (Math.Abs(den) < 1e-12) continue;
                double t = n.DotProduct(f.Loops[0][0] - p) / den;
                if (t > 1e-9 && f.Contains(p + dir * t)) count++;
            }
            return count % 2 == 1;
        }

        internal Solid Transformed(Transform t)
        {
            return new Solid(FaceList.Select(f => new PlanarFace(f.Loops.Select(l => l.Select(t.OfPoint).ToList()).ToList())
            { MaterialElementId = f.MaterialElementId, Reference = f.Reference }).ToList());
        }

        /// <summary>A box solid from min to max.</summary>
        internal static Solid Box(XYZ min, XYZ max)
        {
            List<XYZ> bottom = new List<XYZ> { min, new XYZ(max.X, min.Y, min.Z), new XYZ(max.X, max.Y, min.Z), new XYZ(min.X, max.Y, min.Z) };
            return GeometryCreationUtilities.Prism(bottom, new List<List<XYZ>>(), XYZ.BasisZ, max.Z - min.Z);
        }
    }

    /// <summary>
    /// This class has no ResultType, so IntersectWithCurve always returns the inside parts. Revit's
    /// options can ask for the outside parts instead.
    /// </summary>
    public class SolidCurveIntersectionOptions
    {
    }

    public class SolidCurveIntersection
    {
        private readonly List<Curve> _segments;
        internal SolidCurveIntersection(List<Curve> segments) { _segments = segments; }
        public int SegmentCount { get { return _segments.Count; } }
        public Curve GetCurveSegment(int index) { return _segments[index]; }
    }

    public class SolidOptions
    {
        public SolidOptions(ElementId materialId, ElementId graphicsStyleId) { MaterialId = materialId; GraphicsStyleId = graphicsStyleId; }
        public ElementId MaterialId { get; set; }
        public ElementId GraphicsStyleId { get; set; }
    }

    public static class GeometryCreationUtilities
    {
        public static Solid CreateExtrusionGeometry(IList<CurveLoop> profile, XYZ direction, double distance)
        {
            return CreateExtrusionGeometry(profile, direction, distance, null);
        }

        public static Solid CreateExtrusionGeometry(IList<CurveLoop> profile, XYZ direction, double distance, SolidOptions options)
        {
            if (profile == null || profile.Count == 0 || distance <= 0) throw new Autodesk.Revit.Exceptions.ArgumentException("The extrusion profile or distance is invalid.");
            List<List<XYZ>> loops = profile.Select(l => l.Polygon()).ToList();
            // The largest loop is the outer boundary; the others are holes.
            loops = loops.OrderByDescending(l => PlanarFace.Newell(l).GetLength()).ToList();
            Solid solid = Prism(loops[0], loops.Skip(1).ToList(), direction.Normalize(), distance);
            // Only MaterialId is applied and GraphicsStyleId is dropped, whereas Revit sets the
            // graphics style on the solid as well.
            if (options != null) foreach (PlanarFace f in solid.FaceList) f.MaterialElementId = options.MaterialId;
            return solid;
        }

        /// <summary>A prism with outward-facing faces: the outer loop, its holes, swept along a direction.</summary>
        internal static Solid Prism(List<XYZ> outer, List<List<XYZ>> holes, XYZ direction, double distance)
        {
            XYZ dir = direction.Normalize();
            Func<List<XYZ>, bool, List<XYZ>> orient = (loop, ccw) =>
            {
                bool isCcw = PlanarFace.Newell(loop).DotProduct(dir) > 0;
                return isCcw == ccw ? loop.ToList() : Enumerable.Reverse(loop).ToList();
            };
            List<XYZ> o = orient(outer, true);
            List<List<XYZ>> h = holes.Select(l => orient(l, false)).ToList();
            XYZ shift = dir * distance;
            List<PlanarFace> faces = new List<PlanarFace>();
            // Bottom faces -dir (reverse orientation), top faces +dir.
            faces.Add(new PlanarFace(new[] { Enumerable.Reverse(o).ToList() }.Concat(h.Select(l => Enumerable.Reverse(l).ToList())).ToList()));
            faces.Add(new PlanarFace(new[] { o.Select(p => p + shift).ToList() }.Concat(h.Select(l => l.Select(p => p + shift).ToList())).ToList()));
            foreach (List<XYZ> loop in new[] { o }.Concat(h))
                for (int i = 0; i < loop.Count; i++)
                {
                    XYZ a = loop[i], b = loop[(i + 1) % loop.Count];
                    faces.Add(new PlanarFace(new List<List<XYZ>> { new List<XYZ> { a, b, b + shift, a + shift } }));
                }
            return new Solid(faces);
        }
    }

    public static class SolidUtils
    {
        public static Solid CreateTransformed(Solid solid, Transform transform) { return solid.Transformed(transform); }
    }
}
