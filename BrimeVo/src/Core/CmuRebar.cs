/*
 * Models vertical reinforcing bars in straight basic CMU walls as solid cylinders. The walls can
 * come from the host model or from a loaded link. CollectSources lists the places walls can come
 * from. Run takes a chosen source, its walls and the options, and handles each wall on its own.
 * BuildWall places the bar centreline through the CMU layer (LayerOffset), spaces stations along
 * the wall (StationPositions), and keeps only the vertical spans that lie inside the cut wall
 * solids (Probe, Intersect). Run then stores each wall's bars as one host DirectShape, keyed by
 * source and wall, so FindPrior can find and replace the shapes from earlier runs.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using Autodesk.Revit.DB;

namespace BrimeVo.Core
{
    /// <summary>
    /// One place walls can be read from: the host document or one loaded link instance, with the
    /// transform that maps its coordinates into the host.
    /// </summary>
    public sealed class CmuRebarSource
    {
        public Document Document;
        public RevitLinkInstance Link;
        public string Label;
        /// <summary>
        /// Stays Identity for the host; for a link it holds the link's total transform, which Run
        /// applies to every solid before placing it.
        /// </summary>
        public Transform ToHost = Transform.Identity;
        /// <summary>
        /// Prefixes every DirectShape key, so the same wall reached through two link instances
        /// gives two distinct keys.
        /// </summary>
        public string Key = "HOST";
        public bool IsHost { get { return Link == null; } }
        public override string ToString() { return Label; }
    }

    public sealed class CmuRebarOptions
    {
        public CmuRebarSource Source;
        public CmuRebarScope Scope;
        public CmuRebarLayout Layout;
        public HashSet<string> IncludedTypeIds = new HashSet<string>();
        public HashSet<string> IncludedWallIds = new HashSet<string>();
        /// <summary>
        /// Lengths are in feet, Revit's internal unit, so 4.0 is a 48 in spacing and 5/96 is a
        /// 0.625 in bar diameter.
        /// </summary>
        public double Spacing = 4.0;
        public double Diameter = 5.0 / 96.0;
        public double StartOffset = 0.667;
        public double EndClearance = 0.333;
        public double BottomTrim;
        public double TopTrim;
        /// <summary>
        /// When true, a wall with no CMU-named material layer and no CMU-named type is skipped;
        /// when false it falls back to the wall centre.
        /// </summary>
        public bool DetectedOnly = true;
        /// <summary>
        /// Preview runs every geometry step and counts the results, but opens no subtransaction and
        /// creates or deletes nothing.
        /// </summary>
        public bool PreviewOnly;
        public bool ReplacePrevious = true;
    }

    /// <summary>
    /// Walls counts every non-null wall attempted, including skipped ones; Bars counts stations
    /// that produced at least one segment.
    /// </summary>
    public sealed class CmuRebarResult
    {
        public int Walls, Bars, Segments, Skipped, Replaced;
        public bool Changed;
        public string Report;
    }

    public static class CmuRebarService
    {
        public const String ApplicationId = "BrimeVo.CmuRebar";
        /// <summary>
        /// Epsilon is the comparison tolerance in feet. MinimumSegment (0.03 ft, about 0.36 in) is
        /// the shortest vertical span kept anywhere.
        /// </summary>
        private const double Epsilon = 1e-5, MinimumSegment = 0.03;
        /// <summary>
        /// Matches "cmu" or "masonry" only as whole tokens, so "acmux" fails but "CMU-8" passes; it
        /// also matches "concrete masonry", "concrete block" and "cinder block" with optional
        /// space, underscore or hyphen separators.
        /// </summary>
        private static readonly Regex CmuName = new Regex(@"(?:^|[^a-z0-9])cmu(?:$|[^a-z0-9])|concrete[\s_-]*masonry|(?:^|[^a-z0-9])masonry(?:$|[^a-z0-9])|concrete[\s_-]*block|cinder[\s_-]*block", RegexOptions.IgnoreCase | RegexOptions.Compiled);
        /// <summary>
        /// A vertical interval of elevations, Low to High, in the same coordinates as the probed
        /// solids.
        /// </summary>
        internal sealed class Span
        {
            public double Low, High;
            public Span(double low, double high) { Low = low; High = high; }
        }

        /// <summary>
        /// A basic wall type counts as CMU if its own name matches, or if any layer's material name
        /// matches; a structure that cannot be read counts as no match.
        /// </summary>
        public static bool IsRecognizedCmuType(WallType type)
        {
            if (type == null || type.Kind != WallKind.Basic) return false;
            if (CmuName.IsMatch(type.Name)) return true;
            CompoundStructure s = null;
            try { s = type.GetCompoundStructure(); } catch { return false; }
            if (s == null) return false;
            foreach (CompoundStructureLayer layer in s.GetLayers())
            {
                Material material = type.Document.GetElement(layer.MaterialId) as Material;
                if (material != null && CmuName.IsMatch(material.Name)) return true;
            }
            return false;
        }

        /// <summary>
        /// The host always comes first. Each link whose document is loaded follows, sorted by label
        /// without regard to case; unloaded links are left out.
        /// </summary>
        public static List<CmuRebarSource> CollectSources(Document host)
        {
            var sources = new List<CmuRebarSource>();
            sources.Add(new CmuRebarSource { Document = host, Label = "Host model - " + host.Title });
            foreach (RevitLinkInstance link in new FilteredElementCollector(host).OfClass(typeof(RevitLinkInstance)))
            {
                Document doc = null;
                try { doc = link.GetLinkDocument(); } catch { }
                if (doc == null) continue;
                string name = link.Name ?? doc.Title;
                // Tagged IFC when ".ifc" appears in either the instance name or the linked
                // document title, otherwise RVT.
                bool ifc = name.IndexOf(".ifc", StringComparison.OrdinalIgnoreCase) >= 0 || doc.Title.IndexOf(".ifc", StringComparison.OrdinalIgnoreCase) >= 0;
                sources.Add(new CmuRebarSource { Document = doc, Link = link, ToHost = link.GetTotalTransform(),
                    Key = "LINK:" + link.UniqueId, Label = "[" + (ifc ? "IFC" : "RVT") + "] " + name + " (instance " + link.Id + ")" });
            }
            sources.Sort(delegate(CmuRebarSource a, CmuRebarSource b) { return a.IsHost ? (b.IsHost ? 0 : -1) : (b.IsHost ? 1 : string.Compare(a.Label, b.Label, StringComparison.OrdinalIgnoreCase)); });
            return sources;
        }

        /// <summary>
        /// Without PreviewOnly, the host must already have an open Transaction, because each wall
        /// gets its own SubTransaction. A failure on one wall rolls back only that wall's changes
        /// and is logged as skipped.
        /// </summary>
        public static CmuRebarResult Run(Document host, IList<Wall> walls, CmuRebarOptions options)
        {
            if (host == null || walls == null || options == null || options.Source == null) throw new ArgumentNullException("CMU rebar inputs");
            if (options.Spacing <= 0 || options.Diameter <= 0 || options.StartOffset < 0
                || options.EndClearance < 0 || options.BottomTrim < 0 || options.TopTrim < 0)
                throw new ArgumentException("Bar dimensions and offsets are invalid.");
            var result = new CmuRebarResult();
            var report = new StringBuilder();
            report.AppendLine("Source: " + options.Source.Label);
            report.AppendLine("Scope: " + options.Scope + "; walls in scope: " + walls.Count);
            report.AppendLine("Station layout: " + options.Layout);
            report.AppendLine("Schematic cylinders only; not native Rebar or fabrication detailing.");
            report.AppendLine("Openings: wall-solid cut geometry; bars split at actual voids.");
            report.AppendLine();
            // Gathered once, before any shape is created, so shapes made during this run never
            // appear in it.
            var prior = FindPrior(host);
            foreach (Wall wall in walls)
            {
                if (wall == null) continue;
                result.Walls++;
                SubTransaction sub = null;
                try
                {
                    // In preview, sub stays null, so the catch and finally blocks have nothing to
                    // roll back or dispose.
                    if (!options.PreviewOnly) { sub = new SubTransaction(host); sub.Start(); }
                    int count; string placement;
                    List<Solid> segments = BuildWall(wall, options, out count, out placement);
                    if (segments.Count == 0) throw new InvalidOperationException("no bar segments inside wall geometry");
                    if (segments.Count > 1200) throw new InvalidOperationException("over 1,200 segments; select shorter walls");
                    // Example key: "LINK:<link unique id>|<wall unique id>", or "HOST|<wall unique
                    // id>" for host walls.
                    string key = options.Source.Key + "|" + wall.UniqueId;
                    int replaced = 0;
                    if (!options.PreviewOnly)
                    {
                        DirectShape ds = DirectShape.CreateElement(host, new ElementId(BuiltInCategory.OST_GenericModel));
                        ds.ApplicationId = ApplicationId;
                        ds.ApplicationDataId = key;
                        var shape = new List<GeometryObject>();
                        // BuildWall works in the source document's coordinates, so linked solids
                        // are moved into host coordinates here.
                        foreach (Solid solid in segments) shape.Add(options.Source.IsHost ? solid : SolidUtils.CreateTransformed(solid, options.Source.ToHost));
                        ds.SetShape(shape);
                        // Naming can fail in some cases; the shape is kept either way.
                        try { ds.Name = "BrimeVo CMU Rebar | " + wall.Name; } catch { }
                        try { Parameter comment = ds.get_Parameter(BuiltInParameter.ALL_MODEL_INSTANCE_COMMENTS); if (comment != null && !comment.IsReadOnly) comment.Set("BrimeVo CMU Rebar | " + key); } catch { }
                        List<ElementId> old;
                        // The new shape is created before the old ones are deleted, so if anything
                        // throws, the rollback leaves the previous bars in place.
                        if (options.ReplacePrevious && prior.TryGetValue(key, out old))
                        {
                            foreach (ElementId id in old) host.Delete(id);
                            replaced = old.Count;
                        }
                        sub.Commit();
                        result.Changed = true;
                        result.Replaced += replaced;
                    }
                    result.Bars += count;
                    result.Segments += segments.Count;
                    report.AppendLine("Wall " + wall.Id + " (" + wall.Name + "): " + count + " stations, " + segments.Count + " visible segments; " + placement + (replaced > 0 ? "; replaced " + replaced : ""));
                }
                catch (Exception exception)
                {
                    if (sub != null && sub.GetStatus() == TransactionStatus.Started) sub.RollBack();
                    result.Skipped++;
                    report.AppendLine("Wall " + wall.Id + " (" + wall.Name + "): skipped - " + exception.Message);
                }
                finally { if (sub != null) sub.Dispose(); }
            }
            report.AppendLine();
            report.AppendLine(options.PreviewOnly ? "Preview only; model unchanged." : "Only prior BrimeVo CMU rebar for successfully modeled walls was replaced.");
            result.Report = report.ToString();
            return result;
        }

        /// <summary>
        /// Works entirely in the wall's own document coordinates. It returns one cylinder per
        /// vertical span of solid wall at each station; an opening splits a station into several
        /// segments.
        /// </summary>
        private static List<Solid> BuildWall(Wall wall, CmuRebarOptions options, out int barCount, out string placement)
        {
            barCount = 0;
            LocationCurve location = wall.Location as LocationCurve;
            Line line = location == null ? null : location.Curve as Line;
            if (line == null) throw new InvalidOperationException("straight basic walls only");
            XYZ start = line.GetEndPoint(0);
            XYZ vector = line.GetEndPoint(1) - start;
            // The location line must be level, because stations are laid out as horizontal
            // distances along it.
            if (Math.Abs(vector.Z) > Epsilon) throw new InvalidOperationException("slanted walls are unsupported");
            double length = vector.GetLength();
            XYZ direction = vector.Normalize();
            XYZ orientation = wall.Orientation.Normalize();
            if (Math.Abs(orientation.Z) > 1e-3) throw new InvalidOperationException("nonvertical wall orientation");
            BoundingBoxXYZ box = wall.get_BoundingBox(null);
            if (box == null) throw new InvalidOperationException("no wall bounds");
            // The bar height range comes from the wall's bounding box, with the optional trims
            // taken off the bottom and top.
            double low = box.Min.Z + options.BottomTrim, high = box.Max.Z - options.TopTrim;
            if (high - low < MinimumSegment) throw new InvalidOperationException("top/bottom trim consumes wall height");
            double offset = LayerOffset(wall, options.DetectedOnly, box.Max.Z - box.Min.Z, out placement);
            // The offset is signed along wall.Orientation, so a negative value moves the baseline
            // toward the opposite face.
            XYZ baseline = start + orientation.Multiply(offset);
            List<Solid> walls = WallSolids(wall);
            if (walls.Count == 0) throw new InvalidOperationException("wall has no cuttable solid geometry");
            var result = new List<Solid>();
            var intersectionOptions = new SolidCurveIntersectionOptions();
            double half = options.Diameter / 2;
            List<double> positions = StationPositions(length, options);
            if (positions.Count == 0) throw new InvalidOperationException("no stations fit the wall at these offsets and spacing");
            foreach (double s in positions)
            {
                // Keeps the side probes at plus and minus a radius on the wall's own length.
                if (s < half || s > length - half) continue;
                XYZ station = baseline + direction.Multiply(s);
                List<Span> spans = null;
                // Probes at the bar centre and at both edges along the wall, and keeps only
                // elevations solid at all three. A bar that grazes an opening jamb is therefore
                // cut at the opening rather than drawn through it.
                foreach (double off in new[] { -half, 0.0, half })
                {
                    List<Span> probe = Probe(walls, station + direction.Multiply(off), low, high, intersectionOptions);
                    spans = spans == null ? probe : Intersect(spans, probe);
                    if (spans.Count == 0) break;
                }
                if (spans == null || spans.Count == 0) continue;
                bool any = false;
                foreach (Span span in spans)
                {
                    if (span.High - span.Low < MinimumSegment) continue;
                    // Each cylinder starts at the span's bottom elevation and is extruded straight
                    // up by the span height.
                    XYZ center = new XYZ(station.X, station.Y, span.Low);
                    CurveLoop loop = new CurveLoop();
                    // a runs along the wall and b across it, so the loop lies in a horizontal
                    // plane. The two arcs each go between the ends of a, one through +b and one
                    // through -b, closing a full circle of radius half.
                    XYZ a = direction.Multiply(half), b = orientation.Multiply(half);
                    loop.Append(Arc.Create(center + a, center - a, center + b));
                    loop.Append(Arc.Create(center - a, center + a, center - b));
                    result.Add(GeometryCreationUtilities.CreateExtrusionGeometry(new List<CurveLoop> { loop }, XYZ.BasisZ, span.High - span.Low));
                    any = true;
                }
                if (any) barCount++;
            }
            return result;
        }

        /// <summary>
        /// Positions are distances from the location-line start. Example for FromStart with length
        /// 20, spacing 4, start offset 0.667, clearance 0.333: 0.667, 4.667, 8.667, 12.667, 16.667.
        /// </summary>
        internal static List<double> StationPositions(double length, CmuRebarOptions options)
        {
            // Three layouts. FromStart steps from StartOffset. CenterOut mirrors stations outward
            // from the midpoint. Any other layout spreads the largest whole count evenly so both
            // end gaps are equal.
            var positions = new List<double>();
            // The 1,200 station limit is checked before any looping, so a tiny spacing cannot
            // build a huge list.
            if (options.Spacing <= 0 || length / options.Spacing > 1200) throw new InvalidOperationException("over 1,200 bar stations; use larger spacing or select shorter walls");
            double radius = options.Diameter / 2;
            // A station is never closer to an end than the bar radius, even if EndClearance is
            // smaller.
            double clearance = Math.Max(options.EndClearance, radius);
            if (length < 2 * clearance - Epsilon) return positions;
            if (options.Layout == CmuRebarLayout.FromStart)
            {
                if (options.StartOffset + clearance > length + Epsilon) return positions;
                for (double s = options.StartOffset; s <= length - clearance + Epsilon; s += options.Spacing)
                    if (s >= radius - Epsilon) positions.Add(s);
            }
            else if (options.Layout == CmuRebarLayout.CenterOut)
            {
                double center = length / 2;
                // For length 20, spacing 4 and clearance 0.333: 10 goes in first, then pairs
                // (6,14) and (2,18); -2 and 22 fail the clearance tests, giving 2, 6, 10, 14, 18.
                for (int step = 0; step <= (int)(length / options.Spacing) + 1; step++)
                {
                    double low = center - step * options.Spacing;
                    double high = center + step * options.Spacing;
                    if (step == 0) positions.Add(center);
                    else
                    {
                        if (low >= clearance - Epsilon) positions.Add(low);
                        if (high <= length - clearance + Epsilon) positions.Add(high);
                    }
                }
                positions.Sort();
            }
            else
            {
                double span = length - 2 * clearance;
                // For length 21, spacing 4 and clearance 0.333: span 20.333 gives count 6 and
                // first (21-20)/2 = 0.5, so 0.5, 4.5, ..., 20.5. Since (count-1)*spacing never
                // exceeds span, first is never less than the clearance.
                int count = 1 + (int)Math.Floor((span + Epsilon) / options.Spacing);
                double first = (length - (count - 1) * options.Spacing) / 2;
                for (int i = 0; i < count; i++) positions.Add(first + i * options.Spacing);
            }
            return positions;
        }

        /// <summary>
        /// Returns the signed distance from the location line to the bar centreline along
        /// wall.Orientation. Layers are summed from index 0, Revit's exterior side. Worked example:
        /// exterior face 0.333 from the line, layers 0.083 then a 0.667 CMU layer gives center
        /// 0.417 and offset -0.083.
        /// </summary>
        private static double LayerOffset(Wall wall, bool detectedOnly, double wallHeight, out string placement)
        {
            WallType type = wall.WallType;
            if (type == null || type.Kind != WallKind.Basic) throw new InvalidOperationException("wall is not a basic wall");
            CompoundStructure structure = type.GetCompoundStructure();
            IList<CompoundStructureLayer> layers = structure == null ? null : structure.GetLayers();
            if (structure != null && structure.IsVerticallyCompound)
                return VerticallyCompoundOffset(wall, structure, detectedOnly, wallHeight, out placement);
            int index = -1;
            double thickness = -1;
            if (layers != null)
                for (int i = 0; i < layers.Count; i++)
                {
                    Material material = wall.Document.GetElement(layers[i].MaterialId) as Material;
                    // The thickest CMU-named material layer wins; with strict > the first of
                    // equally thick layers is kept.
                    if (material != null && CmuName.IsMatch(material.Name) && layers[i].Width > thickness)
                    {
                        index = i;
                        thickness = layers[i].Width;
                    }
                }
            bool recognized = CmuName.IsMatch(type.Name);
            if (index < 0 && detectedOnly && !recognized)
                throw new InvalidOperationException("no CMU material layer or CMU wall-type name; switch off CMU-only filtering only after review");
            double exterior = ExteriorFaceDistance(wall);
            if (index >= 0)
            {
                double center = 0;
                for (int i = 0; i < index; i++) center += layers[i].Width;
                center += layers[index].Width / 2;
                placement = "center of CMU material layer " + (index + 1);
                return exterior - center;
            }
            if (recognized && layers != null && layers.Count > 0)
            {
                // A CMU-named type with no matching material uses the centre of the core layers;
                // an invalid core index range falls through to the wall centre.
                int first = structure.GetFirstCoreLayerIndex(), last = structure.GetLastCoreLayerIndex();
                if (first >= 0 && last >= first && last < layers.Count)
                {
                    double before = 0, core = 0;
                    for (int i = 0; i < first; i++) before += layers[i].Width;
                    for (int i = first; i <= last; i++) core += layers[i].Width;
                    placement = "CMU-named type, core center (no CMU material match)";
                    return exterior - before - core / 2;
                }
            }
            placement = recognized ? "CMU-named type, wall center" : "manual override, wall center (CMU layer unverified)";
            return exterior - wall.Width / 2;
        }

        /// <summary>
        /// Samples the layer makeup at many heights and accepts one offset only if every sample
        /// gives the same CMU centre within 1/32 in. Otherwise it uses the wall centre when
        /// DetectedOnly is off, or throws.
        /// </summary>
        private static double VerticallyCompoundOffset(Wall wall, CompoundStructure structure,
                                                       bool detectedOnly, double wallHeight, out string placement)
        {
            if (wallHeight <= MinimumSegment)
                throw new InvalidOperationException("wall height is too small to inspect");
            // Roughly one sample per 2 inches of height, clamped to 3..400; a 10 ft wall gives
            // ceil(60) = 60 samples.
            int samples = Math.Max(3, Math.Min(400, (int)Math.Ceiling(wallHeight * 12.0 / 2.0)));
            bool recognizedType = IsRecognizedCmuType(wall.WallType);
            double offset = 0.0;
            bool found = false;
            string method = null;
            string failure = null;
            for (int i = 0; i < samples; i++)
            {
                // Samples sit at the middle of equal height bands, so the very top and bottom
                // edges are never sampled.
                double height = wallHeight * (i + 0.5) / samples;
                try
                {
                    using (CompoundStructure section = structure.GetSimpleCompoundStructure(wallHeight, height))
                    {
                        double candidate;
                        string candidateMethod;
                        if (!TrySectionOffset(wall, section, recognizedType,
                                              out candidate, out candidateMethod))
                        {
                            failure = "CMU layer/core cannot be identified at all heights";
                            break;
                        }
                        if (!found)
                        {
                            offset = candidate;
                            method = candidateMethod;
                            found = true;
                        }
                        else if (Math.Abs(offset - candidate) > 1.0 / 384)   // 1/32 in
                        {
                            failure = "CMU center shifts across the wall height";
                            break;
                        }
                    }
                }
                catch (Exception exception)
                {
                    failure = "wall sections could not be read: " + exception.Message;
                    break;
                }
            }
            if (failure == null && found)
            {
                placement = method + " (checked through vertically compound height)";
                // The section offset is measured from the wall centre, which lies this far from
                // the location line.
                return ExteriorFaceDistance(wall) - wall.Width / 2 + offset;
            }
            if (!detectedOnly)
            {
                placement = "reviewed wall-center override for vertically compound wall"
                            + (failure == null ? "" : " (" + failure + ")");
                // The override puts the bars on the wall centre, wherever the location line is.
                return ExteriorFaceDistance(wall) - wall.Width / 2;
            }
            throw new InvalidOperationException((failure ?? "no stable CMU center found")
                                                + "; use the reviewed wall-center override only if appropriate");
        }

        /// <summary>
        /// Offset here is measured from the wall centre toward the exterior face. Width/2 - before
        /// - layer/2 is positive when the chosen layer sits on the exterior side of centre.
        /// </summary>
        private static bool TrySectionOffset(Wall wall, CompoundStructure section, bool recognizedType,
                                             out double offset, out string method)
        {
            offset = 0.0;
            method = null;
            if (section == null) return false;
            IList<CompoundStructureLayer> layers = section.GetLayers();
            if (layers == null || layers.Count == 0) return false;
            double total = 0.0;
            foreach (CompoundStructureLayer layer in layers) total += layer.Width;
            // The section geometry must represent the same wall we are modeling.
            if (Math.Abs(total - wall.Width) > 1.0 / 192) return false;   // 1/16 in
            int index = -1;
            double thickness = -1;
            for (int i = 0; i < layers.Count; i++)
            {
                Material material = wall.Document.GetElement(layers[i].MaterialId) as Material;
                if (material != null && CmuName.IsMatch(material.Name) && layers[i].Width > thickness)
                {
                    index = i; thickness = layers[i].Width;
                }
            }
            if (index >= 0)
            {
                double before = 0.0;
                for (int i = 0; i < index; i++) before += layers[i].Width;
                // Example: wall 0.667 wide, CMU layer 0.5 after 0.083 of finish gives 0.333 -
                // 0.083 - 0.25 = 0.
                offset = wall.Width / 2 - before - layers[index].Width / 2;
                method = "CMU material-layer center";
                return true;
            }
            // Without a CMU material, a section counts only when the type itself is recognized,
            // and then uses its core centre.
            if (!recognizedType) return false;
            int first = section.GetFirstCoreLayerIndex(), last = section.GetLastCoreLayerIndex();
            if (first < 0 || last < first || last >= layers.Count) return false;
            double low = 0.0, core = 0.0;
            for (int i = 0; i < first; i++) low += layers[i].Width;
            for (int i = first; i <= last; i++) core += layers[i].Width;
            if (core <= Epsilon) return false;
            offset = wall.Width / 2 - low - core / 2;
            method = "recognized CMU wall core center";
            return true;
        }

        /// <summary>
        /// Picks the largest exterior planar side face whose normal is within about 26 degrees (dot
        /// 0.9) of the wall orientation. It measures that face's distance from the location line's
        /// start along the orientation.
        /// </summary>
        private static double ExteriorFaceDistance(Wall wall)
        {
            LocationCurve location = wall.Location as LocationCurve;
            XYZ origin = location.Curve.GetEndPoint(0);
            XYZ normal = wall.Orientation.Normalize();
            IList<Reference> faces = HostObjectUtils.GetSideFaces(wall, ShellLayerType.Exterior);
            double best = -1, distance = 0;
            foreach (Reference reference in faces)
            {
                PlanarFace face = wall.GetGeometryObjectFromReference(reference) as PlanarFace;
                if (face == null || face.FaceNormal.DotProduct(normal) < 0.9 || face.Area <= best) continue;
                best = face.Area;
                distance = (face.Origin - origin).DotProduct(normal);
            }
            if (best < 0) throw new InvalidOperationException("no reliable exterior planar face for layer positioning");
            return distance;
        }

        internal static List<Solid> WallSolids(Wall wall)
        {
            var solids = new List<Solid>();
            // Fine detail level is used so the solids carry the layers and cuts that Probe
            // intersects against.
            Options options = new Options { DetailLevel = ViewDetailLevel.Fine, IncludeNonVisibleObjects = false };
            AddSolids(wall.get_Geometry(options), solids);
            return solids;
        }

        /// <summary>
        /// Recurses into geometry instances and collects every solid with volume above Epsilon.
        /// Solids of zero or near-zero volume are dropped.
        /// </summary>
        private static void AddSolids(GeometryElement geometry, List<Solid> result)
        {
            if (geometry == null) return;
            foreach (GeometryObject gobject in geometry)
            {
                Solid solid = gobject as Solid;
                if (solid != null && solid.Volume > Epsilon) result.Add(solid);
                GeometryInstance instance = gobject as GeometryInstance;
                if (instance != null) AddSolids(instance.GetInstanceGeometry(), result);
            }
        }

        internal static List<Span> Probe(List<Solid> solids, XYZ point, double low, double high,
                                        SolidCurveIntersectionOptions options)
        {
            var spans = new List<Span>();
            // The probe line runs 1 ft past both limits so it crosses the solid's top and bottom
            // faces; each hit is then clipped back to low..high.
            Line probe = Line.CreateBound(new XYZ(point.X, point.Y, low - 1), new XYZ(point.X, point.Y, high + 1));
            foreach (Solid solid in solids)
            {
                SolidCurveIntersection intersection = solid.IntersectWithCurve(probe, options);
                for (int i = 0; i < intersection.SegmentCount; i++)
                {
                    Curve curve = intersection.GetCurveSegment(i);
                    double s = Math.Max(low, curve.GetEndPoint(0).Z), e = Math.Min(high, curve.GetEndPoint(1).Z);
                    if (e - s > MinimumSegment) spans.Add(new Span(s, e));
                }
            }
            return Merge(spans);
        }

        /// <summary>
        /// Sorts the given list in place, then joins spans that overlap or touch within Epsilon:
        /// [0,2], [1.5,3] and [5,6] become [0,3] and [5,6].
        /// </summary>
        private static List<Span> Merge(List<Span> spans)
        {
            spans.Sort(delegate(Span a, Span b) { return a.Low.CompareTo(b.Low); });
            var merged = new List<Span>();
            foreach (Span span in spans)
            {
                if (merged.Count > 0 && span.Low <= merged[merged.Count - 1].High + Epsilon)
                    merged[merged.Count - 1].High = Math.Max(merged[merged.Count - 1].High, span.High);
                else merged.Add(new Span(span.Low, span.High));
            }
            return merged;
        }

        /// <summary>
        /// Keeps each pairwise overlap longer than MinimumSegment: [0,3],[4,9] with [0,5] yields
        /// [0,3],[4,5].
        /// </summary>
        internal static List<Span> Intersect(List<Span> a, List<Span> b)
        {
            var result = new List<Span>();
            foreach (Span x in a) foreach (Span y in b)
            {
                double low = Math.Max(x.Low, y.Low), high = Math.Min(x.High, y.High);
                if (high - low > MinimumSegment) result.Add(new Span(low, high));
            }
            return Merge(result);
        }

        /// <summary>
        /// Groups this application's DirectShapes by their ApplicationDataId key; shapes with an
        /// empty key are ignored. Several ids can share one key.
        /// </summary>
        internal static Dictionary<string, List<ElementId>> FindPrior(Document host, string applicationId = ApplicationId)
        {
            var result = new Dictionary<string, List<ElementId>>();
            foreach (DirectShape shape in new FilteredElementCollector(host).OfClass(typeof(DirectShape)).WhereElementIsNotElementType())
            {
                if (shape.ApplicationId != applicationId) continue;
                string key = shape.ApplicationDataId;
                if (string.IsNullOrEmpty(key)) continue;
                List<ElementId> ids;
                if (!result.TryGetValue(key, out ids)) result[key] = ids = new List<ElementId>();
                ids.Add(shape.Id);
            }
            return result;
        }
    }
}
