/*
 * Draws line-based family instances along the pattern grid of ceilings, either in the host model
 * or in one selected link. Run creates a Runner that gathers the ceilings into jobs. For each
 * ceiling it finds the planar bottom face and gets grid lines from the reflected native call, or
 * else measures hatch references with temporary dimensions that are rolled back. It then flattens
 * the lines to the face elevation, rejoins breaks along opening edges and places the instances
 * inside one SubTransaction. The Runner keeps state for the whole run: the strategy order, a
 * cached index from Mark to instance ids, the sorted levels and a flag for a one-time failure
 * dump. All writes use SubTransactions, so a Transaction must already be open on the document when
 * Run is called.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Structure;

namespace BrimeVo.Core
{
    /// <summary>
    /// Places line-based family instances along the grid lines of each
    /// ceiling's bottom surface pattern.
    ///
    /// Where the running Revit build exposes the ceiling's own grid
    /// generator, its lines are used directly. Otherwise each pattern grid
    /// is measured: a temporary aligned dimension between two hatch
    /// references of the face reports the spacing, and its curve gives the
    /// direction and a point on the grid. Those dimensions live in a
    /// SubTransaction that is always rolled back.
    ///
    ///   - Every instance carries a key in its Mark:
    ///     <b>BRIMEVO_CEILING_GRID:&lt;ceiling id&gt;</b> (with the link id for
    ///     linked ceilings). When replacing, the instances stamped with that
    ///     key are deleted before the new grid is placed.
    ///   - Linked ceilings come only from the selected link. When the run is
    ///     limited to the active view and the link cannot be filtered by that
    ///     view, the link is skipped instead of widening the scope.
    /// </summary>
    public static class CeilingGridService
    {
        /// <summary>
        /// Prefix of every Mark value written here; StampIndex indexes only Marks that start with
        /// this prefix or with LegacyTag.
        /// </summary>
        public const string Tag = "BRIMEVO_CEILING_GRID";
        /// <summary>
        /// Older prefix; DeletePrevious builds a second key with it so that instances stamped under
        /// either prefix are replaced.
        /// </summary>
        public const string LegacyTag = "DYN_CEILING_GRID";

        /// <summary>
        /// Lengths are in feet, Revit's internal unit: native lines, probe segments and opening
        /// edges shorter than 0.1 ft are dropped.
        /// </summary>
        private const double MinLength = 0.1;
        /// <summary>
        /// Probe lines sit 0.05 ft above the face, inside the 0.5 ft extrusion of the face loops,
        /// so they pass through the solid rather than along its bottom boundary.
        /// </summary>
        private const double ZLift = 0.05;
        /// <summary>
        /// A placed instance whose first end point differs from its target Z by more than this is
        /// moved vertically by the difference.
        /// </summary>
        private const double ZTolerance = 0.003;

        // The ceiling's own grid generator, looked up by name at runtime so
        // builds without it still load; null where the method is absent.
        private static readonly MethodInfo NativeGridMethod =
            typeof(Ceiling).GetMethod("GetCeilingGridLines", new Type[] { typeof(bool) });

        /// <summary>True when the native grid API exists on this Revit build.</summary>
        public static bool NativeGridAvailable { get { return NativeGridMethod != null; } }

        // The view-filtered collector for linked elements:
        // (Document, ElementId viewId, ElementId linkInstanceId), looked up
        // the same way.
        private static readonly ConstructorInfo LinkViewCollectorCtor =
            typeof(FilteredElementCollector).GetConstructor(
                new Type[] { typeof(Document), typeof(ElementId), typeof(ElementId) });

        /// <summary>True when linked elements can be filtered by a host view.</summary>
        public static bool LinkedViewFilteringAvailable { get { return LinkViewCollectorCtor != null; } }

        /// <summary>
        /// Family symbols that can be placed on a line: curve-based,
        /// curve-based detail and curve-driven structural families. With
        /// allFamilies every symbol is returned. Sorted by family, then type.
        /// </summary>
        public static List<FamilySymbol> GetLineBasedSymbols(Document doc, bool allFamilies)
        {
            // The symbol is added in the try, so a symbol whose family or placement type throws is
            // dropped by the empty catch and the listing goes on.
            List<FamilySymbol> result = new List<FamilySymbol>();
            foreach (FamilySymbol symbol
                in new FilteredElementCollector(doc).OfClass(typeof(FamilySymbol)).Cast<FamilySymbol>())
            {
                try
                {
                    // Only three placement types pass; a symbol whose Family is null is skipped.
                    if (!allFamilies)
                    {
                        Family family = symbol.Family;
                        if (family == null) continue;
                        FamilyPlacementType placement = family.FamilyPlacementType;
                        if (placement != FamilyPlacementType.CurveBased
                            && placement != FamilyPlacementType.CurveBasedDetail
                            && placement != FamilyPlacementType.CurveDrivenStructural)
                            continue;
                    }
                    result.Add(symbol);
                }
                catch
                {
                }
            }
            // Both keys compare case-insensitively, so "Beam" and "beam" tie on family and are
            // then ordered by type name; a family name that cannot be read sorts as an empty
            // string, ahead of all named families.
            result.Sort(delegate(FamilySymbol a, FamilySymbol b)
            {
                int byFamily = string.Compare(SafeFamilyName(a), SafeFamilyName(b), StringComparison.OrdinalIgnoreCase);
                if (byFamily != 0) return byFamily;
                return string.Compare(SafeName(a), SafeName(b), StringComparison.OrdinalIgnoreCase);
            });
            return result;
        }

        /// <summary>
        /// Each call builds a fresh Runner, so the strategy order, stamp index, level cache and
        /// failure-dump flag start over on every run.
        /// </summary>
        public static CeilingGridResult Run(Document doc, View activeView, CeilingGridOptions options)
        {
            Runner runner = new Runner(doc, activeView, options);
            return runner.Execute();
        }

        /// <summary>
        /// Used only for report text: a null element gives an empty string, a blank name gives "Id
        /// " plus the element id, and a getter that throws gives "(unnamed)".
        /// </summary>
        internal static string SafeName(Element element)
        {
            try
            {
                if (element == null) return string.Empty;
                return string.IsNullOrEmpty(element.Name) ? ("Id " + element.Id) : element.Name;
            }
            catch { return "(unnamed)"; }
        }
        internal static string SafeFamilyName(FamilySymbol symbol)
        {
            try { return symbol.FamilyName ?? string.Empty; } catch { return string.Empty; }
        }

        // One ceiling to process: the element, the document its geometry
        // lives in, the link instance it came through (null for host), and
        // the transform onto host coordinates.
        private class CeilingJob
        {
            public readonly Element Ceiling;
            public readonly Document SourceDoc;
            public readonly RevitLinkInstance Link;
            public readonly Transform Transform;

            public CeilingJob(Element ceiling, Document sourceDoc, RevitLinkInstance link, Transform transform)
            {
                Ceiling = ceiling;
                SourceDoc = sourceDoc;
                Link = link;
                Transform = transform;
            }
        }

        // Ways of building hatch references for a linked face, tried in
        // this order.
        private static readonly string[] LinkStrategies =
            new string[] { "linkref", "fair59", "colon", "surface", "fullstable" };

        /// <summary>
        /// Reading of one temporary dimension: Spacing is its value in feet, Direction its
        /// normalized curve direction and Origin its origin point, all in the host document.
        /// </summary>
        private class HatchMeasurement
        {
            public readonly double Spacing;
            public readonly XYZ Direction;
            public readonly XYZ Origin;

            public HatchMeasurement(double spacing, XYZ direction, XYZ origin)
            {
                Spacing = spacing;
                Direction = direction;
                Origin = origin;
            }
        }

        /// <summary>
        /// Holds the options, the accumulating result and the caches of one run; it is never
        /// reused, and every write it makes goes through SubTransactions on _doc.
        /// </summary>
        private class Runner
        {
            private readonly Document _doc;
            private readonly View _view;
            private readonly CeilingGridOptions _options;
            /// <summary>
            /// Counters and report lines from every ceiling build up here, and Execute returns this
            /// same object.
            /// </summary>
            private readonly CeilingGridResult _result = new CeilingGridResult();

            // Link strategies for this run; a strategy that measures is
            // moved to the front so later grids try it first.
            private readonly List<string> _strategies =
                new List<string>(LinkStrategies);

            public Runner(Document doc, View view, CeilingGridOptions options)
            {
                _doc = doc;
                _view = view;
                _options = options;
            }

            /// <summary>
            /// Every diagnostic line is appended to the result's report in call order.
            /// </summary>
            private void Say(string line) { _result.Report.Add(line); }

            public CeilingGridResult Execute()
            {
                // With no jobs the result comes back before the symbol is touched, so an empty
                // scope makes no change to the document.
                List<CeilingJob> jobs = GatherWork();
                _result.CeilingsFound = jobs.Count;
                if (jobs.Count == 0) return _result;

                // An inactive symbol is activated once for the whole run, and the document is
                // regenerated before any NewFamilyInstance call uses it.
                if (!_options.Symbol.IsActive) { _options.Symbol.Activate(); _doc.Regenerate(); }

                // A ceiling that throws is reported and the loop continues; ProcessCeiling has
                // already rolled back its own SubTransaction, so ceilings done earlier keep their
                // instances.
                foreach (CeilingJob job in jobs)
                {
                    try { ProcessCeiling(job); }
                    catch (Exception ex)
                    {
                        Say("Ceiling " + job.Ceiling.Id + ": ERROR " + ex.GetType().Name + ": " + ex.Message + " - skipped, run continued");
                    }
                }
                return _result;
            }

            private List<CeilingJob> GatherWork()
            {
                List<CeilingJob> jobs = new List<CeilingJob>();

                // Host-only scope: host geometry already uses host coordinates, hence the identity
                // transform.
                if (!_options.IncludeLinks)
                {
                    foreach (Element candidate in CollectHostCeilings())
                        jobs.Add(new CeilingJob(candidate, _doc, null, Transform.Identity));
                    return jobs;
                }

                // Selected link only, matched by its UniqueId.
                bool linkFound = false;
                // The break below means only the first instance with the selected UniqueId is
                // used.
                foreach (RevitLinkInstance link in new FilteredElementCollector(_doc).OfClass(typeof(RevitLinkInstance)).Cast<RevitLinkInstance>())
                {
                    if (!LinkMatchesSelection(link)) continue;
                    linkFound = true;
                    Document linkDoc = link.GetLinkDocument();
                    // An unloaded link still sets linkFound, so only this per-link message is
                    // reported and not the "no longer loaded" line.
                    if (linkDoc == null) { Say("Link '" + SafeName(link) + "' not loaded - skipped"); continue; }
                    // The total transform maps link coordinates into the host; the same transform
                    // is shared by every ceiling of this link for lines, loops and the face
                    // origin.
                    Transform transform = link.GetTotalTransform();
                    IList<Element> candidates = CollectLinkCeilings(link, linkDoc);
                    foreach (Element candidate in candidates)
                        jobs.Add(new CeilingJob(candidate, linkDoc, link, transform));
                    break;
                }
                // Also reached when no link is selected, because LinkMatchesSelection rejects an
                // empty id.
                if (!linkFound)
                    Say("The selected linked model is no longer loaded - nothing was processed.");
                return jobs;
            }

            private IList<Element> CollectHostCeilings()
            {
                // The active-view scope uses the collector filtered by the view, so only ceilings
                // the view shows are gathered.
                FilteredElementCollector fec = _options.ActiveViewOnly
                    ? new FilteredElementCollector(_doc, _view.Id)
                    : new FilteredElementCollector(_doc);
                return fec.OfCategory(BuiltInCategory.OST_Ceilings)
                    .WhereElementIsNotElementType().ToElements();
            }

            // With the active-view scope, linked ceilings are collected only
            // through the view-filtered constructor; without it the link is
            // skipped.
            private IList<Element> CollectLinkCeilings(RevitLinkInstance link, Document linkDoc)
            {
                // The reflected constructor collects the link's elements as the host view shows
                // them; if it throws, the catch reports it and returns an empty list instead of
                // collecting the whole link.
                if (_options.ActiveViewOnly && LinkViewCollectorCtor != null)
                {
                    try
                    {
                        FilteredElementCollector fec = (FilteredElementCollector)LinkViewCollectorCtor.Invoke(new object[] { _doc, _view.Id, link.Id });
                        return fec.OfCategory(BuiltInCategory.OST_Ceilings).WhereElementIsNotElementType().ToElements();
                    }
                    catch { Say("  (could not filter link '" + SafeName(link) + "' by view - skipping that link to preserve the requested scope)"); return new List<Element>(); }
                }
                // Without that constructor, active-view scope yields no linked ceilings rather
                // than a wider set.
                if (_options.ActiveViewOnly)
                {
                    Say("  (Revit 2023: cannot filter a link by view - skipping link '" + SafeName(link) + "' to preserve the requested scope)");
                    return new List<Element>();
                }
                // Whole-model scope: every ceiling instance in the link document.
                return new FilteredElementCollector(linkDoc).OfCategory(BuiltInCategory.OST_Ceilings).WhereElementIsNotElementType().ToElements();
            }

            private bool LinkMatchesSelection(RevitLinkInstance link)
            {
                try
                {
                    // Exact ordinal comparison; a null or empty selection matches nothing, and any
                    // exception counts as no match.
                    return link != null && !string.IsNullOrEmpty(_options.SelectedLinkUniqueId) &&
                        string.Equals(link.UniqueId, _options.SelectedLinkUniqueId, StringComparison.Ordinal);
                }
                catch { return false; }
            }

            // -------------------------------------------------- one ceiling

            private void ProcessCeiling(CeilingJob job)
            {
                // The header is reported before any skip check, so every skip reason below appears
                // under its own ceiling.
                string header = job.Link == null ? "Ceiling " + job.Ceiling.Id + ":" : "Ceiling " + job.Ceiling.Id + " (link '" + SafeName(job.Link) + "'):";
                Say(header);

                // Family-based ceilings belong to the category but not to the Ceiling class, so
                // the cast gives null and they are skipped.
                Ceiling ceiling = job.Ceiling as Ceiling;
                if (ceiling == null) { Say("  SKIP: not a system ceiling (family-based or in-place component - no surface pattern to read)"); return; }

                Reference bottomRef;
                PlanarFace face;
                if (!TryGetBottomFace(ceiling, out bottomRef, out face))
                { Say("  SKIP: no planar bottom face (sloped ceiling?)"); return; }

                // The face origin is mapped through the link transform; every line is flattened to
                // this Z and the host level is chosen from it.
                double hostZ = job.Transform.OfPoint(face.Origin).Z;
                // The same key finds the instances to delete and stamps the new ones.
                string key = TagKey(ceiling, job.Link);

                // Native grid lines first; the measured fallback runs when
                // the API is missing or returns nothing.
                List<Line> lines = NativeGridLines(ceiling, job.Transform, hostZ);
                // A null lines value means the native method is missing or failed, and an empty
                // one means it returned nothing; only the empty case gets the note before the
                // measured fallback runs.
                if (lines == null || lines.Count == 0)
                {
                    if (lines != null) Say("  native API returned no grid - trying reference method");
                    lines = FallbackGridLines(ceiling, bottomRef, face, job, hostZ);
                }
                // Joining needs at least two segments.
                if (lines != null && lines.Count > 1)
                {
                    // The count falls by one for each pair of collinear ranges that merge, whether
                    // they touched, overlapped or met across an opening edge.
                    int before = lines.Count;
                    lines = RepairOpeningEdgeGaps(lines, face, job.Transform, hostZ);
                    if (lines.Count < before) Say("  kept " + (before - lines.Count) + " grid break(s) continuous along opening edges");
                }
                if (lines == null || lines.Count == 0)
                {
                    Say("  no grid lines found");
                    Say("  " + Diagnose(ceiling, face, job.SourceDoc));
                    return;
                }

                // Host level: the highest level at or below the ceiling,
                // else the lowest one.
                Level level = HostLevelForZ(hostZ);

                int removed = 0;
                int made, failed;
                ElementId firstId;
                // Without ReplacePrevious, a partial placement is committed: the placed instances
                // stay and the failures are only counted.
                SubTransaction write = new SubTransaction(_doc);
                try
                {
                    // On any exception the catch rolls back, drops the stamp index and rethrows to
                    // Execute, which logs the ceiling and moves on.
                    write.Start();
                    // DeletePrevious reads and updates the cached stamp index, so replacing grids
                    // on many ceilings needs only one scan of the model.
                    if (_options.ReplacePrevious) removed = DeletePrevious(key);
                    PlaceOnLines(lines, key, level, out made, out failed, out firstId);
                    // Deleting the previous grid and placing the new one
                    // share this SubTransaction: an incomplete replacement
                    // rolls both back, so the previous grid stays.
                    if (_options.ReplacePrevious && (made == 0 || failed > 0))
                    {
                        // The rollback restores instances whose keys DeletePrevious already
                        // removed from the cache, so the cache is dropped and StampIndex rebuilds
                        // it from the document.
                        write.RollBack(); _stamped = null;
                        // Only the failures of the rolled-back attempt reach the totals; its
                        // placed and removed counts are discarded.
                        _result.Failed += failed;
                        Say("  replacement incomplete (" + made + " placed, " + failed + " failed) - rolled back; previous grid kept");
                        return;
                    }
                    write.Commit();
                }
                catch { try { write.RollBack(); } catch { } _stamped = null; throw; }
                _result.Placed += made;
                _result.Failed += failed;
                _result.RemovedPrevious += removed;
                // A ceiling counts as having a grid only when at least one instance was committed.
                if (made > 0) _result.CeilingsWithGrid++;
                if (removed > 0) Say("  removed " + removed + " previous instance(s)");
                // Z is reported in feet rounded to two decimals; the sample id is the first
                // instance created for this ceiling.
                Say("  placed " + made + " instance(s) on host level '" + SafeName(level) + "' at Z=" + Math.Round(hostZ, 2) + " ft" + (failed > 0 ? ", " + failed + " failed" : string.Empty) + (firstId != null ? " | sample id: " + firstId : string.Empty));
            }

            private static bool TryGetBottomFace(Ceiling ceiling, out Reference bottomRef, out PlanarFace face)
            {
                bottomRef = null; face = null;
                // Only the first bottom-face reference is used, even when the ceiling has several.
                IList<Reference> refs = HostObjectUtils.GetBottomFaces(ceiling);
                if (refs == null || refs.Count == 0) return false;
                bottomRef = refs[0];
                // A face that is not planar casts to null and the ceiling is skipped.
                face = ceiling.GetGeometryObjectFromReference(bottomRef) as PlanarFace;
                return face != null;
            }

            // ------------------------------------------------- native grid

            // Returns null when the API is unavailable, the call fails or
            // returns no sequence. Non-line and short curves are skipped
            // with a count; lines are brought to host coordinates and one Z.
            private List<Line> NativeGridLines(Ceiling ceiling, Transform transform, double hostZ)
            {
                if (NativeGridMethod == null) return null;
                object raw;
                // The single bool parameter gets false; any exception from the call, which
                // reflection wraps, returns null so that the measured path runs.
                try { raw = NativeGridMethod.Invoke(ceiling, new object[] { false }); }
                catch { return null; }
                // Any enumerable result is accepted, and its items are filtered by type below.
                IEnumerable segments = raw as IEnumerable;
                if (segments == null) return null;
                List<Line> found = new List<Line>();
                int skipped = 0;
                foreach (object item in segments)
                {
                    Line line = item as Line;
                    // Skipped items are counted here; a transformed curve that is no longer a Line
                    // is dropped without being counted.
                    if (line == null || line.Length < MinLength) { skipped++; continue; }
                    // Link lines are in link coordinates, so each one is mapped into the host.
                    if (!transform.IsIdentity) { line = line.CreateTransformed(transform) as Line; if (line == null) continue; }
                    found.Add(line);
                }
                if (skipped > 0) Say("  note: skipped " + skipped + " non-line/short curve(s)");
                return NormalizeZ(found, hostZ);
            }

            // ---------------------------------------- extraction (fallback)

            private List<Line> FallbackGridLines(Ceiling ceiling, Reference bottomRef, PlanarFace face, CeilingJob job, double hostZ)
            {
                Document sourceDoc = job.SourceDoc;
                // Material and pattern ids come from the source document, which for a linked
                // ceiling is the link and not the host.
                Material material = sourceDoc.GetElement(face.MaterialElementId) as Material;
                if (material == null) { Say("  SKIP: no material on bottom face"); return new List<Line>(); }
                FillPatternElement patternElement = sourceDoc.GetElement(material.SurfaceForegroundPatternId) as FillPatternElement;
                if (patternElement == null) { Say("  SKIP: material has no surface pattern"); return new List<Line>(); }

                FillPattern pattern = patternElement.GetFillPattern();
                // Only model patterns are measured, because a solid fill has no grid lines.
                if (pattern.IsSolidFill || pattern.Target == FillPatternTarget.Drafting)
                { Say("  SKIP: pattern is solid or drafting type (need a model pattern)"); return new List<Line>(); }
                // One measurement per pattern grid; the loop below numbers the grids from 1.
                int gridCount = pattern.GridCount;

                // The face's stable string in its own document; BuildHatchRefs appends "/" and an
                // index to it, directly or inside a link-prefixed string.
                string stable = bottomRef.ConvertToStableRepresentation(sourceDoc);

                // The face's loops, brought to host coordinates, are extruded
                // 0.5 ft up Z; grid probe lines are clipped against that solid.
                IList<CurveLoop> loops = face.GetEdgesAsCurveLoops();
                if (!job.Transform.IsIdentity)
                {
                    List<CurveLoop> transformed = new List<CurveLoop>();
                    foreach (CurveLoop loop in loops) transformed.Add(CurveLoop.CreateViaTransform(loop, job.Transform));
                    loops = transformed;
                }
                // The 0.5 ft height exceeds ZLift, so probes lifted 0.05 ft above the face run
                // through the inside of the solid.
                Solid detection = GeometryCreationUtilities.CreateExtrusionGeometry(loops, XYZ.BasisZ, 0.5);
                BoundingBoxXYZ bb = detection.GetBoundingBox();
                // No chord through the ceiling is longer than the bounding-box diagonal, so probes
                // reaching that far each side of the center cross every edge.
                double diagonal = bb.Max.DistanceTo(bb.Min);
                XYZ center = detection.ComputeCentroid();
                // The centroid's XY at ceiling elevation anchors both the nearest grid index and
                // the probe positions in BuildGridLines.
                XYZ worldCenter = new XYZ(center.X, center.Y, hostZ);

                List<Line> output = new List<Line>();
                for (int grid = 1; grid <= gridCount; grid++)
                {
                    HatchMeasurement measurement = MeasureGrid(grid, gridCount, stable, sourceDoc, job, ceiling);
                    // A grid that cannot be measured adds no lines, and the other grids still run;
                    // the two debug lines are printed only when grid 1 fails.
                    if (measurement == null) { Say("  WARN: no hatch refs resolved for grid " + grid + " (tried: " + string.Join(", ", _strategies.ToArray()) + ")"); if (grid == 1) { Say("  debug: face stable ref in source doc = '" + stable + "'"); Say("  debug: link instance UniqueId = '" + (job.Link != null ? job.Link.UniqueId : "n/a") + "'"); } continue; }
                    // Segments from all grids collect in one output list, which is flattened to
                    // hostZ afterwards.
                    BuildGridLines(measurement, worldCenter, diagonal, hostZ, detection, output);
                }
                return NormalizeZ(output, hostZ);
            }

            // Measures one pattern grid between hatch indices gridIndex and
            // gridIndex + 2*gridCount, then also tries gridIndex + gridCount
            // and takes that reading when it is clearly smaller. Each
            // strategy of the chain is tried until one measures.
            private HatchMeasurement MeasureGrid(int gridIndex, int gridCount, string stable, Document sourceDoc, CeilingJob job, Ceiling ceiling)
            {
                // Host: direct refs, one strategy. Link: the chain.
                List<string> chain = job.Link == null
                    ? new List<string> { "direct" }
                    : _strategies;
                // Failure reason per strategy for this grid; it is printed only when grid 1 of the
                // run fails first.
                Dictionary<string, string> attempts = new Dictionary<string, string>();
                for (int s = 0; s < chain.Count; s++)
                {
                    string strategy = chain[s];
                    ReferenceArray refs;
                    // Indices gridIndex and gridIndex + 2*gridCount; for grid 1 of a two-grid
                    // pattern that is 1 and 5.
                    try { refs = BuildHatchRefs(strategy, sourceDoc, stable, new int[] { gridIndex, gridIndex + gridCount * 2 }, job.Link, ceiling); }
                    catch (Exception ex) { attempts[strategy] = "build: " + ex.GetType().Name + ": " + ex.Message; continue; }
                    // A dimension needs two references; a strategy that yields fewer is recorded
                    // and the next one is tried.
                    if (refs.Size < 2) { attempts[strategy] = "build: fewer than 2 refs"; continue; }
                    // MeasureHatch catches its own exceptions and returns null, so a failed
                    // dimension moves the loop on to the next strategy.
                    HatchMeasurement accepted = MeasureHatch(refs, gridIndex);
                    if (accepted == null) { attempts[strategy] = "parsed OK but the dimension measured nothing"; continue; }
                    // Second reading one grid count further; it replaces
                    // the first only when it is below 75% of it.
                    try {
                        // Second pair gridIndex and gridIndex + gridCount; for grid 1 of two grids
                        // that is 1 and 3. Any exception here keeps the first reading.
                        ReferenceArray fallbackRefs = BuildHatchRefs(strategy, sourceDoc, stable, new int[] { gridIndex, gridIndex + gridCount }, job.Link, ceiling);
                        if (fallbackRefs.Size == 2) {
                            HatchMeasurement candidate = MeasureHatch(fallbackRefs, gridIndex);
                            // Example: a first reading of 2.0 ft and a second of 0.98 ft; 0.98 is
                            // below 1.5, so it wins. A second reading of 1.6 ft would be ignored.
                            if (candidate != null && candidate.Spacing > 0.001 && candidate.Spacing < accepted.Spacing * 0.75)
                                accepted = candidate;
                        }
                    } catch { }
                    // Promote the strategy that worked (link path only).
                    if (s != 0 && job.Link != null) { string won = _strategies[s]; _strategies.RemoveAt(s); _strategies.Insert(0, won); }
                    // Printed once per linked ceiling, on grid 1, with the strategy that measured.
                    if (gridIndex == 1 && job.Link != null) Say("  (hatch refs via '" + strategy + "' strategy)");
                    Say("  grid " + gridIndex + ": spacing " + Math.Round(accepted.Spacing, 3) + " ft");
                    return accepted;
                }
                // Nothing measured: report why each strategy failed, only
                // for the first failing grid of the run.
                if (gridIndex == 1 && !_dumpedFirstFailure)
                {
                    // The flag belongs to the Runner, so at most one grid per run prints this
                    // detail.
                    _dumpedFirstFailure = true;
                    foreach (string strategy in chain)
                    {
                        string why;
                        if (!attempts.TryGetValue(strategy, out why)) why = "not attempted";
                        Say("  detail [" + strategy + "]: " + why);
                    }
                }
                return null;
            }

            private ReferenceArray BuildHatchRefs(string strategy, Document sourceDoc, string stable, int[] indices, RevitLinkInstance link, Ceiling ceiling)
            {
                ReferenceArray refs = new ReferenceArray();
                foreach (int index in indices)
                {
                    // For host faces the strategy is ignored and each index is parsed straight
                    // from the host document.
                    if (link == null)
                    {
                        refs.Append(Reference.ParseFromStableRepresentation(_doc, stable + "/" + index));
                        continue;
                    }
                    switch (strategy)
                    {
                        case "linkref":
                            // "linkref" parses inside the link document and converts the result to
                            // a host reference through the link instance.
                            Reference internalRef = Reference.ParseFromStableRepresentation(sourceDoc, stable + "/" + index);
                            refs.Append(internalRef.CreateLinkReference(link));
                            break;
                        case "fair59":
                            // "fair59" keeps the last ten characters of the stable string, or all
                            // of it when shorter, and appends the index.
                            string fair = stable.Length >= 10 ? stable.Substring(stable.Length - 10) : stable;
                            refs.Append(Reference.ParseFromStableRepresentation(_doc, link.UniqueId + ":0:RVTLINK:" + ceiling.Id + " " + fair + "/" + index));
                            break;
                        case "colon":
                            // "colon" and "surface" both take the second-to-last colon-separated
                            // field of the stable string, or "1" when there is only one field; for
                            // "a:b:c" that is "b".
                            string colon = stable.Split(':').Length >= 2 ? stable.Split(':')[stable.Split(':').Length - 2] : "1";
                            refs.Append(Reference.ParseFromStableRepresentation(_doc, link.UniqueId + ":0:RVTLINK:" + ceiling.Id + ":" + colon + "/" + index));
                            break;
                        case "surface":
                            string field = stable.Split(':').Length >= 2 ? stable.Split(':')[stable.Split(':').Length - 2] : "1";
                            refs.Append(Reference.ParseFromStableRepresentation(_doc, link.UniqueId + ":0:RVTLINK:" + ceiling.Id + ":" + field + ":SURFACE/" + index));
                            break;
                        case "fullstable":
                            // "fullstable" puts the link's UniqueId prefix in front of the whole
                            // source stable string.
                            string full = link.UniqueId + ":0:RVTLINK:" + stable + "/" + index;
                            refs.Append(Reference.ParseFromStableRepresentation(_doc, full));
                            break;
                        default:
                            // The host case continues before the switch, so this throw can come
                            // only from the link path, where MeasureGrid records it as a build
                            // failure.
                            throw new InvalidOperationException("Unknown strategy " + strategy);
                    }
                }
                return refs;
            }

            // Creates a temporary dimension on the references and reads its
            // value, curve direction and origin. Any exception, a missing
            // value or a non-line curve counts as no measurement. The
            // SubTransaction is always rolled back.
            private HatchMeasurement MeasureHatch(ReferenceArray refs, int gridIndex)
            {
                HatchMeasurement result = null;
                // Nested in the caller's transaction; the rollback in finally discards the
                // dimension and its move, so the document is left unchanged after each reading.
                SubTransaction probe = new SubTransaction(_doc);
                probe.Start();
                try
                {
                    // Odd grid numbers get an X-axis dimension line and even ones a Y-axis line;
                    // Direction is then read from the dimension's own curve, not from this line.
                    Line curve = Line.CreateBound(XYZ.Zero, gridIndex % 2 == 1 ? new XYZ(1, 0, 0) : new XYZ(0, 1, 0));
                    Dimension dim = _doc.Create.NewDimension(_view, curve, refs);
                    // The small XY move and the regenerate both happen before Value, Curve and
                    // Origin are read.
                    ElementTransformUtils.MoveElement(_doc, dim.Id, new XYZ(0.013, 0.017, 0));
                    _doc.Regenerate();
                    // A null value, a value of 0.001 ft or less, or a curve that is not a line
                    // gives no measurement.
                    double? value = dim.Value;
                    Line dimLine = dim.Curve as Line;
                    if (value.HasValue && value.Value > 0.001 && dimLine != null)
                        result = new HatchMeasurement(value.Value, dimLine.Direction.Normalize(), dim.Origin);
                }
                catch { result = null; }
                finally { probe.RollBack(); }
                return result;
            }

            private void BuildGridLines(HatchMeasurement measurement, XYZ center, double diagonal, double hostZ, Solid solid, List<Line> output)
            {
                // Flattened to XY so the probes and the perpendicular stay horizontal.
                XYZ direction = new XYZ(measurement.Direction.X, measurement.Direction.Y, 0).Normalize();
                XYZ perpendicular = new XYZ(-direction.Y, direction.X, 0);
                double spacing = measurement.Spacing;

                // Grid lines run along `perpendicular` and are spaced
                // `spacing` apart along `direction`, offset half a spacing
                // from the dimension origin; probes cover the whole
                // diagonal on both sides of the center.
                XYZ flatOrigin = new XYZ(measurement.Origin.X, measurement.Origin.Y, hostZ);
                // Example: origin projects to 10.3 along direction, spacing 2, so gridOffset0 is
                // 9.3. A center projecting to 15.0 gives nearestIndex round(5.7 / 2) = 3 and
                // startOffset 15.3, the grid line nearest the center.
                double gridOffset0 = flatOrigin.DotProduct(direction) - spacing / 2;
                double centerOffset = center.DotProduct(direction);
                int nearestIndex = (int)Math.Round((centerOffset - gridOffset0) / spacing);
                double startOffset = gridOffset0 + nearestIndex * spacing;

                // Example: diagonal 40 ft and spacing 2 ft give halfSpan 22, so 45 probes reach 44
                // ft either side of the nearest line, beyond the 40 ft diagonal.
                int halfSpan = (int)(diagonal / spacing) + 2;
                double length = diagonal;
                SolidCurveIntersectionOptions intersectionOptions = new SolidCurveIntersectionOptions();

                for (int k = -halfSpan; k <= halfSpan; k++)
                {
                    double offset = startOffset + k * spacing;
                    XYZ onLine = center.Add(direction.Multiply(offset - centerOffset));
                    // Segments keep this lifted Z until FallbackGridLines passes them through
                    // NormalizeZ, which returns them to hostZ.
                    onLine = new XYZ(onLine.X, onLine.Y, hostZ + ZLift);
                    try
                    {
                        Line probe = Line.CreateBound(onLine.Subtract(perpendicular.Multiply(length)), onLine.Add(perpendicular.Multiply(length)));
                        // The intersection returns the parts of the probe inside the solid, so an
                        // opening splits one probe into several segments; a probe that fails to
                        // build or intersect is skipped.
                        SolidCurveIntersection intersection = solid.IntersectWithCurve(probe, intersectionOptions);
                        if (intersection == null) continue;
                        for (int i = 0; i < intersection.SegmentCount; i++)
                        {
                            Line segment = intersection.GetCurveSegment(i) as Line;
                            if (segment != null && segment.Length >= MinLength) output.Add(segment);
                        }
                    }
                    catch { }
                }
            }

            private void PlaceOnLines(List<Line> lines, string key, Level level, out int made, out int failed, out ElementId firstId)
            {
                made = 0; failed = 0; firstId = null;
                // Each instance's target Z is kept so its elevation can be checked and corrected
                // after regeneration.
                List<KeyValuePair<FamilyInstance, double>> created = new List<KeyValuePair<FamilyInstance, double>>();
                foreach (Line line in lines)
                {
                    try
                    {
                        // Each line becomes one instance; any exception counts as failed and the
                        // loop goes on.
                        FamilyInstance instance = _doc.Create.NewFamilyInstance(line, _options.Symbol, level, StructuralType.NonStructural);
                        Parameter mark = instance.get_Parameter(BuiltInParameter.ALL_MODEL_MARK);
                        // If Mark is missing or read-only the instance stays unstamped, so a later
                        // replace cannot find it.
                        if (mark != null && !mark.IsReadOnly) mark.Set(key);
                        if (firstId == null) firstId = instance.Id;
                        created.Add(new KeyValuePair<FamilyInstance, double>(instance, line.GetEndPoint(0).Z));
                        made++;
                    }
                    catch { failed++; }
                }

                // With nothing created there is no regenerate, Z check or flip.
                if (created.Count == 0) return;
                // Regeneration comes before reading locations so that ActualZ sees where each
                // instance ended up.
                _doc.Regenerate();
                int misplaced = 0;
                foreach (KeyValuePair<FamilyInstance, double> pair in created)
                {
                    FamilyInstance instance = pair.Key;
                    double targetZ = pair.Value;
                    double? actualZ = ActualZ(instance, level);
                    // An unreadable Z counts as misplaced and is not moved. Example: target 9.0
                    // and actual 9.5 moves the instance by -0.5 ft.
                    if (!actualZ.HasValue) misplaced++;
                    else if (Math.Abs(targetZ - actualZ.Value) > ZTolerance)
                    {
                        try { ElementTransformUtils.MoveElement(_doc, instance.Id, new XYZ(0, 0, targetZ - actualZ.Value)); }
                        catch { misplaced++; }
                    }
                    // The flip comes after the Z correction, so it turns the instance about its
                    // corrected line.
                    if (_options.Flip180) Flip(instance);
                }
                if (misplaced > 0) Say("  WARN: " + misplaced + " instance(s) may not be at ceiling elevation");
            }

            private static double? ActualZ(FamilyInstance instance, Level level)
            {
                // First end point Z for line-located instances, otherwise level elevation plus the
                // offset parameter; a null level throws inside the try and gives null.
                LocationCurve lc = instance.Location as LocationCurve;
                if (lc != null) { try { return lc.Curve.GetEndPoint(0).Z; } catch { } }
                Parameter offset = instance.get_Parameter(BuiltInParameter.SCHEDULE_LEVEL_OFFSET_PARAM);
                if (offset != null) { try { return level.Elevation + offset.AsDouble(); } catch { } }
                return null;
            }

            private void Flip(FamilyInstance instance)
            {
                try
                {
                    LocationCurve lc = instance.Location as LocationCurve;
                    if (lc == null) return;
                    Line curve = lc.Curve as Line;
                    if (curve == null) return;
                    // The axis is the instance's own location line, so it turns half a turn
                    // without moving; instances not located on a line are left alone.
                    ElementTransformUtils.RotateElement(_doc, instance.Id, curve, Math.PI);
                }
                catch { }
            }

            private static string TagKey(Element ceiling, RevitLinkInstance link)
            {
                // Link ceilings include the link instance id. This keeps the same ceiling id from
                // two sources apart, e.g. "BRIMEVO_CEILING_GRID:LINK:5:123" versus
                // "BRIMEVO_CEILING_GRID:123".
                if (link != null) return Tag + ":LINK:" + link.Id + ":" + ceiling.Id;
                return Tag + ":" + ceiling.Id;
            }

            private int DeletePrevious(string key)
            {
                // The legacy key swaps the tag prefix and keeps the rest. Example:
                // "BRIMEVO_CEILING_GRID:123" becomes "DYN_CEILING_GRID:123", so grids stamped
                // with either tag are replaced.
                string legacy = LegacyTag + key.Substring(Tag.Length);
                List<ElementId> ids = new List<ElementId>();
                // Ids are gathered under both keys; a key with no stamped instances adds nothing.
                AddTagged(key, ids);
                AddTagged(legacy, ids);
                int removed = 0;
                foreach (ElementId id in ids)
                {
                    // A delete that throws is neither counted nor allowed to stop the others.
                    try { _doc.Delete(id); removed++; }
                    catch { }
                }
                // Drop the deleted keys from the cached index.
                _stamped.Remove(key); _stamped.Remove(legacy);
                return removed;
            }

            private void AddTagged(string stamp, List<ElementId> into)
            {
                List<ElementId> hits;
                // The index is built on first use and then reused for the rest of the run.
                if (StampIndex().TryGetValue(stamp, out hits)) into.AddRange(hits);
            }

            /// <summary>
            /// Map from full Mark value to instance ids, built lazily; it is set to null after any
            /// rollback so that it is rebuilt from the document.
            /// </summary>
            private Dictionary<string, List<ElementId>> _stamped;
            /// <summary>
            /// Set once the per-strategy failure detail has been printed in this run.
            /// </summary>
            private bool _dumpedFirstFailure;
            /// <summary>
            /// Levels sorted by ascending elevation, loaded on the first HostLevelForZ call.
            /// </summary>
            private List<Level> _levels;

            private Dictionary<string, List<ElementId>> StampIndex()
            {
                // One pass over family instances, cached for the run.
                if (_stamped != null) return _stamped;
                _stamped = new Dictionary<string, List<ElementId>>();
                foreach (FamilyInstance candidate
                    in new FilteredElementCollector(_doc).OfClass(typeof(FamilyInstance)).WhereElementIsNotElementType().Cast<FamilyInstance>())
                {
                    Parameter mark = candidate.get_Parameter(BuiltInParameter.ALL_MODEL_MARK);
                    if (mark == null) continue;
                    string value = mark.AsString();
                    // Only Marks starting with one of the two prefixes are indexed; instances that
                    // share a Mark share one list, and lookups match the whole key exactly.
                    if (string.IsNullOrEmpty(value) || (!value.StartsWith(Tag) && !value.StartsWith(LegacyTag))) continue;
                    List<ElementId> list;
                    if (!_stamped.TryGetValue(value, out list)) { list = new List<ElementId>(); _stamped[value] = list; }
                    list.Add(candidate.Id);
                }
                return _stamped;
            }

            private Level HostLevelForZ(double z)
            {
                if (_levels == null)
                {
                    _levels = new FilteredElementCollector(_doc).OfClass(typeof(Level)).Cast<Level>().ToList();
                    _levels.Sort(delegate(Level a, Level b) { return a.Elevation.CompareTo(b.Elevation); });
                }
                if (_levels.Count == 0) return null;
                Level best = _levels[0];
                foreach (Level candidate in _levels)
                {
                    // Example with levels at 0, 10 and 20 ft: a ceiling at 9 ft gets the 0 ft
                    // level, while one at 9.995 ft gets the 10 ft level through the 0.01 ft
                    // allowance. A ceiling below every level keeps the lowest level.
                    if (candidate.Elevation <= z + 0.01) best = candidate;
                    else break;
                }
                return best;
            }

            // Puts every segment on the ceiling elevation so all instances
            // are placed on one plane.
            private static List<Line> NormalizeZ(List<Line> lines, double z)
            {
                List<Line> result = new List<Line>();
                foreach (Line line in lines)
                {
                    XYZ start = line.GetEndPoint(0);
                    XYZ end = line.GetEndPoint(1);
                    // Lines already within 0.001 ft of z at both ends are reused; the rest are
                    // rebuilt flat, which also removes any slope.
                    if (Math.Abs(start.Z - z) > 0.001 || Math.Abs(end.Z - z) > 0.001)
                        result.Add(Line.CreateBound(new XYZ(start.X, start.Y, z), new XYZ(end.X, end.Y, z)));
                    else result.Add(line);
                }
                return result;
            }

            // Collinear grid segments are joined across a gap only when the
            // gap is fully covered by collinear edges of the face's inner
            // (opening) loops; other gaps stay.
            private static List<Line> RepairOpeningEdgeGaps(List<Line> lines, PlanarFace face, Transform toHost, double hostZ)
            {
                // With no inner loops there is nothing to join against, and the input list is
                // returned as it was.
                List<Line> openings = OpeningBoundaryLines(face, toHost, hostZ);
                if (openings.Count == 0) return lines;
                return MergeOpeningEdgeGaps(lines, openings);
            }

            private static List<Line> OpeningBoundaryLines(PlanarFace face, Transform toHost, double hostZ)
            {
                List<Line> result = new List<Line>();
                if (face == null) return result;
                IList<CurveLoop> loops;
                try { loops = face.GetEdgesAsCurveLoops(); } catch { return result; }
                // A single loop has no openings.
                if (loops == null || loops.Count <= 1) return result;

                List<List<XYZ>> tessellated = new List<List<XYZ>>();
                List<List<Line>> lineParts = new List<List<Line>>();
                List<double> areas = new List<double>();
                foreach (CurveLoop loop in loops)
                {
                    List<XYZ> points = new List<XYZ>();
                    List<Line> lines = new List<Line>();
                    foreach (Curve curve in loop)
                    {
                        IList<XYZ> sampled;
                        try { sampled = curve.Tessellate(); } catch { continue; }
                        foreach (XYZ raw in sampled)
                        {
                            XYZ point = (toHost == null || toHost.IsIdentity) ? raw : toHost.OfPoint(raw);
                            // Consecutive points within 0.0001 ft of each other are merged so the
                            // area sum uses distinct vertices.
                            if (points.Count == 0 || points[points.Count - 1].DistanceTo(point) > 0.0001) points.Add(point);
                        }
                        Line line = curve as Line;
                        // Only straight edges become opening edges, while arcs still contribute to
                        // the tessellated outline used for the area.
                        if (line == null) continue;
                        XYZ start = line.GetEndPoint(0);
                        XYZ end = line.GetEndPoint(1);
                        if (toHost != null && !toHost.IsIdentity)
                        {
                            start = toHost.OfPoint(start);
                            end = toHost.OfPoint(end);
                        }
                        // Edges are placed at hostZ to match the grid lines they are compared
                        // with.
                        start = new XYZ(start.X, start.Y, hostZ);
                        end = new XYZ(end.X, end.Y, hostZ);
                        if (start.DistanceTo(end) >= MinLength) lines.Add(Line.CreateBound(start, end));
                    }
                    tessellated.Add(points);
                    lineParts.Add(lines);
                    areas.Add(Math.Abs(SignedAreaXY(points)));
                }

                // The loop with the largest absolute XY area is taken as the outer boundary, and
                // the edges of every other loop are returned as opening edges.
                int outer = 0;
                for (int i = 1; i < areas.Count; i++) if (areas[i] > areas[outer]) outer = i;
                for (int i = 0; i < lineParts.Count; i++)
                    if (i != outer) result.AddRange(lineParts[i]);
                return result;
            }

            private static double SignedAreaXY(IList<XYZ> points)
            {
                // Shoelace sum over the closed polygon, with the last point wrapping to the first.
                // For (0,0), (2,0), (2,2), (0,2) the terms are 0, 4, 4 and 0, giving 8 and an area
                // of 4; clockwise order is negative, so callers take the absolute value.
                if (points == null || points.Count < 3) return 0;
                double area = 0;
                for (int i = 0; i < points.Count; i++)
                {
                    XYZ p = points[i];
                    XYZ q = points[(i + 1) % points.Count];
                    area += p.X * q.Y - q.X * p.Y;
                }
                return area * 0.5;
            }

            private static List<Line> MergeOpeningEdgeGaps(IList<Line> input, IList<Line> openingEdges)
            {
                List<Line> remaining = new List<Line>(input);
                List<Line> result = new List<Line>();
                const double tolerance = 0.01;

                while (remaining.Count > 0)
                {
                    // Each pass takes the first remaining line as a seed and pulls out every line
                    // parallel to it and within 0.01 ft sideways.
                    Line seed = remaining[0];
                    remaining.RemoveAt(0);
                    XYZ direction = CanonicalXYDirection(seed);
                    // A line with no XY extent passes through unmerged.
                    if (direction == null) { result.Add(seed); continue; }
                    XYZ seedStart = seed.GetEndPoint(0);
                    XYZ perpendicular = new XYZ(-direction.Y, direction.X, 0);
                    List<Line> colinear = new List<Line> { seed };
                    // Iterating backwards lets RemoveAt run without skipping entries.
                    for (int i = remaining.Count - 1; i >= 0; i--)
                    {
                        Line candidate = remaining[i];
                        XYZ candidateDirection = CanonicalXYDirection(candidate);
                        if (candidateDirection == null) continue;
                        // A cosine of 0.9999 allows about 0.8 degrees between directions, in
                        // either sense.
                        if (Math.Abs(candidateDirection.DotProduct(direction)) < 0.9999) continue;
                        double offset = Math.Abs(candidate.GetEndPoint(0).Subtract(seedStart).DotProduct(perpendicular));
                        if (offset > tolerance) continue;
                        colinear.Add(candidate);
                        remaining.RemoveAt(i);
                    }

                    List<Tuple<double, double>> ranges = new List<Tuple<double, double>>();
                    foreach (Line line in colinear)
                    {
                        // Each line becomes a range of positions along direction from seedStart,
                        // whichever end comes first.
                        double a = line.GetEndPoint(0).Subtract(seedStart).DotProduct(direction);
                        double b = line.GetEndPoint(1).Subtract(seedStart).DotProduct(direction);
                        ranges.Add(Tuple.Create(Math.Min(a, b), Math.Max(a, b)));
                    }
                    ranges.Sort(delegate(Tuple<double, double> a, Tuple<double, double> b) { return a.Item1.CompareTo(b.Item1); });
                    double currentStart = ranges[0].Item1;
                    double currentEnd = ranges[0].Item2;

                    for (int i = 1; i < ranges.Count; i++)
                    {
                        double nextStart = ranges[i].Item1;
                        double nextEnd = ranges[i].Item2;
                        // Example with ranges [0,4], [4.005,8] and [10,12]: the second is within
                        // 0.01 and extends the run to 8. The 8 to 10 gap is bridged only when
                        // opening edges on this line cover it; otherwise [0,8] is output and
                        // [10,12] starts a new run.
                        bool contiguous = nextStart <= currentEnd + tolerance;
                        bool openingGap = !contiguous &&
                            GapCoveredByOpeningEdge(seedStart, direction, perpendicular, currentEnd,
                            nextStart, openingEdges, tolerance, 0.9999);
                        if (contiguous || openingGap)
                        {
                            currentEnd = Math.Max(currentEnd, nextEnd);
                            continue;
                        }
                        // Output lines are rebuilt from seedStart, so they carry the seed's Z.
                        result.Add(Line.CreateBound(seedStart.Add(direction.Multiply(currentStart)), seedStart.Add(direction.Multiply(currentEnd))));
                        currentStart = nextStart;
                        currentEnd = nextEnd;
                    }
                    result.Add(Line.CreateBound(seedStart.Add(direction.Multiply(currentStart)), seedStart.Add(direction.Multiply(currentEnd))));
                }
                return result;
            }

            /// <summary>
            /// Walks the sorted edge ranges from gapStart; each must begin within tolerance of the
            /// reach so far, and the result is true once the reach gets within tolerance of gapEnd.
            /// Example gap 8 to 10: edges [7.5,9] and [9,10.2] cover it, while [7.5,9] and
            /// [9.5,10.2] stop at 9.
            /// </summary>
            private static bool GapCoveredByOpeningEdge(XYZ origin, XYZ direction, XYZ perpendicular,
                double gapStart, double gapEnd, IList<Line> openingEdges, double tolerance, double parallel)
            {
                List<Tuple<double, double>> ranges = new List<Tuple<double, double>>();
                foreach (Line edge in openingEdges)
                {
                    XYZ edgeDirection = CanonicalXYDirection(edge);
                    if (edgeDirection == null || Math.Abs(edgeDirection.DotProduct(direction)) < parallel) continue;
                    double offset = Math.Abs(edge.GetEndPoint(0).Subtract(origin).DotProduct(perpendicular));
                    if (offset > tolerance) continue;
                    double a = edge.GetEndPoint(0).Subtract(origin).DotProduct(direction);
                    double b = edge.GetEndPoint(1).Subtract(origin).DotProduct(direction);
                    double lower = Math.Min(a, b);
                    double upper = Math.Max(a, b);
                    // Edges lying wholly outside the gap are ignored.
                    if (upper < gapStart - tolerance || lower > gapEnd + tolerance) continue;
                    ranges.Add(Tuple.Create(lower, upper));
                }
                ranges.Sort(delegate(Tuple<double, double> a, Tuple<double, double> b) { return a.Item1.CompareTo(b.Item1); });
                double reached = gapStart;
                foreach (Tuple<double, double> range in ranges)
                {
                    if (range.Item1 > reached + tolerance) break;
                    reached = Math.Max(reached, range.Item2);
                    if (reached >= gapEnd - tolerance) return true;
                }
                return false;
            }

            private static XYZ CanonicalXYDirection(Line line)
            {
                if (line == null) return null;
                XYZ direction = line.GetEndPoint(1).Subtract(line.GetEndPoint(0));
                XYZ xy = new XYZ(direction.X, direction.Y, 0);
                if (xy.GetLength() <= 0.0001) return null;
                xy = xy.Normalize();
                // The sign is fixed so that lines running opposite ways share one direction: X is
                // made non-negative, and for vertical lines Y is made non-negative. For example,
                // (-1,0) becomes (1,0).
                if (xy.X < -1e-6 || (Math.Abs(xy.X) <= 1e-6 && xy.Y < 0)) xy = xy.Negate();
                return xy;
            }

            private static string Diagnose(Ceiling ceiling, PlanarFace face, Document sourceDoc)
            {
                // Summarises the face, material and pattern of a ceiling
                // that yielded no grid lines.
                List<string> facts = new List<string>();
                try
                {
                    XYZ normal = face.FaceNormal;
                    // The face counts as flat when the absolute normal Z is within 0.001 of 1,
                    // whether it points up or down.
                    facts.Add(Math.Abs(Math.Abs(normal.Z) - 1) > 0.001 ? "SLOPED face (normal Z=" + Math.Round(normal.Z, 3) + ")" : "flat face");
                }
                catch { facts.Add("face normal unreadable"); }
                try
                {
                    Material material = sourceDoc.GetElement(face.MaterialElementId) as Material;
                    if (material == null) facts.Add("NO material on face");
                    else
                    {
                        facts.Add("material '" + SafeName(material) + "'");
                        FillPatternElement pattern = sourceDoc.GetElement(material.SurfaceForegroundPatternId) as FillPatternElement;
                        if (pattern == null) facts.Add("NO surface pattern");
                        else { FillPattern fp = pattern.GetFillPattern(); facts.Add("pattern '" + SafeName(pattern) + "' target=" + fp.Target + " solid=" + fp.IsSolidFill + " grids=" + fp.GridCount); }
                    }
                }
                catch (Exception ex) { facts.Add("material/pattern unreadable: " + ex.Message); }
                // Group membership is added when the ceiling has a valid group id; a read that
                // throws adds nothing.
                try { if (ceiling.GroupId != null && ceiling.GroupId != ElementId.InvalidElementId) facts.Add("in GROUP " + ceiling.GroupId); } catch { }
                return "diag: " + string.Join("; ", facts.ToArray());
            }
        }
    }
}
