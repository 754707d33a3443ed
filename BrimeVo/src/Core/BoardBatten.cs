using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using Autodesk.Revit.DB;

namespace BrimeVo.Core
{
    public sealed class BoardBattenOptions
    {
        public double WidthFeet = 1.5 / 12.0;
        public double DepthFeet = 0.75 / 12.0;
        public double SpacingFeet = 16.0 / 12.0;
        public double BottomOffsetFeet;
        public double TopOffsetFeet;
        public BattenLayout Layout;
        public ShellLayerType Side = ShellLayerType.Exterior;
        public ElementId MaterialId = ElementId.InvalidElementId;
        public bool ReplacePrevious = true;
        public bool PreviewOnly;
        public bool PickWalls;
        public bool AlignAcrossWalls = true;
    }

    public sealed class BoardBattenResult
    {
        public int Walls, Battens, Segments, Skipped, Replaced;
        public bool Changed;
        public string Report;
    }

    /// <summary>
    /// Vertical battens on the finish face of straight host walls: stations along the run (or one
    /// shared facade run for parallel walls), a vertical probe through the wall solid at each
    /// station that splits at openings, one DirectShape per wall, prior battens replaced by
    /// ApplicationId.
    /// </summary>
    public static class BoardBattenService
    {
        public const string ApplicationId = "BrimeVo.BoardBatten";
        private const double Epsilon = 1e-5, MinimumSegment = 0.03;

        // A wall's finish face, its run along the facade axis, and its own solids.
        private sealed class Facade
        {
            public Wall Wall;
            public XYZ Direction, Normal, Start;
            public double FaceOffset, Low, High;
            public List<Solid> Solids;
        }

        public static BoardBattenResult Run(Document host, IList<Wall> walls, BoardBattenOptions options)
        {
            if (host == null || walls == null || options == null) throw new ArgumentNullException("board and batten inputs");
            if (options.WidthFeet <= 0 || options.DepthFeet <= 0 || options.SpacingFeet <= options.WidthFeet
                || options.BottomOffsetFeet < 0 || options.TopOffsetFeet < 0)
                throw new ArgumentException("Batten dimensions and trims are invalid.");
            var result = new BoardBattenResult();
            var report = new StringBuilder();
            report.AppendLine("Walls in scope: " + walls.Count + "; side: " + options.Side + "; layout: " + options.Layout
                + (options.AlignAcrossWalls ? "; one grid per facade" : "; one grid per wall"));
            report.AppendLine();

            var facades = new List<Facade>();
            foreach (Wall wall in walls)
            {
                if (wall == null) continue;
                result.Walls++;
                try { facades.Add(Describe(wall, options)); }
                catch (Exception exception)
                {
                    result.Skipped++;
                    report.AppendLine("Wall " + wall.Id + " (" + wall.Name + "): skipped - " + exception.Message);
                }
            }

            var prior = CmuRebarService.FindPrior(host, ApplicationId);
            foreach (Facade facade in facades)
            {
                // With AlignAcrossWalls, every wall facing the same way shares one run, so parallel
                // upper, lower and projecting walls get one grid.
                List<Facade> group = options.AlignAcrossWalls
                    ? facades.Where(f => f.Normal.DotProduct(facade.Normal) > 0.9999).ToList()
                    : new List<Facade> { facade };
                double runStart = group.Min(f => Along(f, facade, 0)), runEnd = group.Max(f => Along(f, facade, 1));
                double ownStart = Along(facade, facade, 0), ownEnd = Along(facade, facade, 1);

                SubTransaction sub = null;
                try
                {
                    int count = 0;
                    var solids = new List<Solid>();
                    double half = options.WidthFeet / 2;
                    foreach (double s in StationPositions(runStart, runEnd, options))
                    {
                        if (s < ownStart + half - Epsilon || s > ownEnd - half + Epsilon) continue;
                        XYZ station = facade.Start + facade.Direction.Multiply(s - ownStart);
                        List<CmuRebarService.Span> spans = null;
                        foreach (double off in new[] { -half, 0.0, half })
                        {
                            var probe = CmuRebarService.Probe(facade.Solids, station + facade.Direction.Multiply(off), facade.Low, facade.High, new SolidCurveIntersectionOptions());
                            spans = spans == null ? probe : CmuRebarService.Intersect(spans, probe);
                            if (spans.Count == 0) break;
                        }
                        if (spans == null || spans.Count == 0) continue;
                        foreach (CmuRebarService.Span span in spans)
                            solids.Add(Batten(facade, station, span.Low, span.High, options));
                        count++;
                    }
                    if (solids.Count == 0) throw new InvalidOperationException("no batten fits the wall at this spacing");
                    string key = facade.Wall.UniqueId;
                    int replaced = 0;
                    if (!options.PreviewOnly)
                    {
                        sub = new SubTransaction(host);
                        sub.Start();
                        DirectShape ds = DirectShape.CreateElement(host, new ElementId(BuiltInCategory.OST_GenericModel));
                        ds.ApplicationId = ApplicationId;
                        ds.ApplicationDataId = key;
                        ds.SetShape(solids.Cast<GeometryObject>().ToList());
                        try { ds.Name = "BrimeVo Board & Batten | " + facade.Wall.Name; } catch { }
                        List<ElementId> old;
                        if (options.ReplacePrevious && prior.TryGetValue(key, out old))
                        {
                            foreach (ElementId id in old) host.Delete(id);
                            replaced = old.Count;
                        }
                        sub.Commit();
                        result.Changed = true;
                        result.Replaced += replaced;
                    }
                    result.Battens += count;
                    result.Segments += solids.Count;
                    report.AppendLine("Wall " + facade.Wall.Id + " (" + facade.Wall.Name + "): " + count + " battens, " + solids.Count + " segments"
                        + (replaced > 0 ? "; replaced " + replaced : ""));
                }
                catch (Exception exception)
                {
                    if (sub != null && sub.GetStatus() == TransactionStatus.Started) sub.RollBack();
                    result.Skipped++;
                    report.AppendLine("Wall " + facade.Wall.Id + " (" + facade.Wall.Name + "): skipped - " + exception.Message);
                }
            }
            report.AppendLine();
            report.AppendLine(options.PreviewOnly ? "Preview only; model unchanged." : "Only prior BrimeVo battens of successfully modeled walls were replaced.");
            result.Report = report.ToString();
            return result;
        }

        private static Facade Describe(Wall wall, BoardBattenOptions options)
        {
            LocationCurve location = wall.Location as LocationCurve;
            Line line = location == null ? null : location.Curve as Line;
            if (line == null) throw new InvalidOperationException("straight walls only");
            WallType type = wall.WallType;
            if (type == null || type.Kind != WallKind.Basic) throw new InvalidOperationException("basic walls only");
            PlanarFace face = null;
            foreach (Reference reference in HostObjectUtils.GetSideFaces(wall, options.Side))
            {
                PlanarFace candidate = wall.GetGeometryObjectFromReference(reference) as PlanarFace;
                if (candidate != null && (face == null || candidate.Area > face.Area)) face = candidate;
            }
            if (face == null) throw new InvalidOperationException("no planar " + options.Side.ToString().ToLowerInvariant() + " face");
            BoundingBoxXYZ box = wall.get_BoundingBox(null);
            if (box == null) throw new InvalidOperationException("no wall bounds");
            double low = box.Min.Z + options.BottomOffsetFeet, high = box.Max.Z - options.TopOffsetFeet;
            if (high - low < MinimumSegment) throw new InvalidOperationException("top/bottom trim consumes wall height");
            List<Solid> solids = CmuRebarService.WallSolids(wall);
            if (solids.Count == 0) throw new InvalidOperationException("wall has no cuttable solid geometry");
            XYZ start = line.GetEndPoint(0), normal = face.FaceNormal.Normalize();
            return new Facade
            {
                Wall = wall, Direction = line.Direction, Normal = normal, Start = start,
                FaceOffset = (face.Origin - start).DotProduct(normal), Low = low, High = high, Solids = solids
            };
        }

        // Where a wall end lies along the facade axis of another wall (its direction, from its start).
        private static double Along(Facade wall, Facade axis, int end)
        {
            double s0 = (wall.Start - axis.Start).DotProduct(axis.Direction);
            double s1 = s0 + ((Line)((LocationCurve)wall.Wall.Location).Curve).Length * wall.Direction.DotProduct(axis.Direction);
            return end == 0 ? Math.Min(s0, s1) : Math.Max(s0, s1);
        }

        /// <summary>Batten centres along a run from start to end, by layout.</summary>
        internal static List<double> StationPositions(double start, double end, BoardBattenOptions options)
        {
            var positions = new List<double>();
            double half = options.WidthFeet / 2, length = end - start;
            if ((end - start) / options.SpacingFeet > 2000) throw new InvalidOperationException("over 2,000 battens; use larger spacing");
            if (length < options.WidthFeet - Epsilon) return positions;
            switch (options.Layout)
            {
                case BattenLayout.CenterOut:
                    double center = (start + end) / 2;
                    for (int k = -(int)(length / options.SpacingFeet) - 1; k <= (int)(length / options.SpacingFeet) + 1; k++)
                    {
                        double s = center + k * options.SpacingFeet;
                        if (s >= start + half - Epsilon && s <= end - half + Epsilon) positions.Add(s);
                    }
                    break;
                case BattenLayout.LeftOut:
                    for (double s = start + half; s <= end - half + Epsilon; s += options.SpacingFeet) positions.Add(s);
                    break;
                case BattenLayout.RightOut:
                    for (double s = end - half; s >= start + half - Epsilon; s -= options.SpacingFeet) positions.Add(s);
                    positions.Reverse();
                    break;
                default:
                    int count = 1 + (int)Math.Floor((length - options.WidthFeet + Epsilon) / options.SpacingFeet);
                    double first = start + (length - (count - 1) * options.SpacingFeet) / 2;
                    for (int i = 0; i < count; i++) positions.Add(first + i * options.SpacingFeet);
                    break;
            }
            return positions;
        }

        // A width x projection box standing out from the finish face, from low to high.
        private static Solid Batten(Facade facade, XYZ station, double low, double high, BoardBattenOptions options)
        {
            XYZ onFace = station + facade.Normal.Multiply(facade.FaceOffset - (station - facade.Start).DotProduct(facade.Normal));
            XYZ a = new XYZ(onFace.X, onFace.Y, low) - facade.Direction.Multiply(options.WidthFeet / 2);
            XYZ b = a + facade.Direction.Multiply(options.WidthFeet);
            XYZ c = b + facade.Normal.Multiply(options.DepthFeet);
            XYZ d = a + facade.Normal.Multiply(options.DepthFeet);
            CurveLoop loop = new CurveLoop();
            loop.Append(Line.CreateBound(a, b));
            loop.Append(Line.CreateBound(b, c));
            loop.Append(Line.CreateBound(c, d));
            loop.Append(Line.CreateBound(d, a));
            return GeometryCreationUtilities.CreateExtrusionGeometry(new List<CurveLoop> { loop }, XYZ.BasisZ, high - low,
                new SolidOptions(options.MaterialId, ElementId.InvalidElementId));
        }
    }
}
