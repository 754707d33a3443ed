/*
 * Plans preliminary laser-scanner stations in a Revit model and draws them as markup on a
 * duplicated floor plan. A temporary 3D view from CreateAnalysisView is needed before
 * SuggestStations or Analyze, because their ReferenceIntersectors cast rays against it;
 * DeleteAnalysisView removes it afterwards. Analyze turns station points into ScanStation records:
 * eye-height sightline endpoints for a boundary, 6 ft surface cells for matching, colors,
 * best-match connections to earlier stations and a text report. CreatePlanView, UpdatePlanView and
 * AppendStationToPlanView then draw that result in their own transactions. The element unique ids
 * they draw are recorded in ScanPlanState, so later refreshes delete only this service's own
 * markup.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using Color = System.Drawing.Color;
using System.Text;
using Autodesk.Revit.DB;

namespace BrimeVo.Core
{
    public static class ScanPlanService
    {
        /// <summary>
        /// Eight palette entries. A station's ColorIndex selects both its marker color here and the
        /// filled-region type at the same index from CreateCoverageTypes, so the two arrays must
        /// stay the same length.
        /// </summary>
        private static readonly Color[] CoverageColors = new[] {
            Color.FromArgb(0,142,206), Color.FromArgb(230,101,85), Color.FromArgb(73,161,103),
            Color.FromArgb(151,107,195), Color.FromArgb(222,152,49), Color.FromArgb(34,162,168),
            Color.FromArgb(201,92,151), Color.FromArgb(120,148,45)
        };
        /// <summary>
        /// A connection longer than this many feet is flagged Weak in ConnectStations, and the
        /// report text quotes the same 32 ft.
        /// </summary>
        private const double RegistrationSpacingFeet = 32.0;
        /// <summary>
        /// 360 / 144 gives the 2.5 degree step between base horizontal sightlines.
        /// </summary>
        private const int HorizontalRays = 144;
        /// <summary>
        /// Ray count for each tilted ring in Analyze, one every 10 degrees. These rings only add
        /// surface cells and never add boundary points.
        /// </summary>
        private const int ElevatedRays = 36;
        /// <summary>
        /// Upper bound on columns × rows in SuggestStations, which is checked before any ray is
        /// cast.
        /// </summary>
        private const int MaximumSuggestedStations = 60;
        /// <summary>
        /// Percentage passed to SetSurfaceTransparency for every coverage region, so overlapping
        /// station colors stay visible through each other.
        /// </summary>
        private const int CoverageTransparency = 72;
        /// <summary>
        /// Returns only link instances whose linked document is loaded, sorted by name ignoring
        /// case, so unloaded links never reach the ray filters.
        /// </summary>
        public static List<RevitLinkInstance> CollectLoadedLinks(Document document)
        {
            List<RevitLinkInstance> links = new List<RevitLinkInstance>();
            foreach (Element element in new FilteredElementCollector(document).OfClass(typeof(RevitLinkInstance))) {
                RevitLinkInstance link = element as RevitLinkInstance;
                if (link != null && link.GetLinkDocument() != null) { links.Add(link); }
            }
            links.Sort(delegate(RevitLinkInstance a, RevitLinkInstance b) { return String.Compare(a.Name, b.Name, StringComparison.OrdinalIgnoreCase); });
            return links;
        }

        /// <summary>
        /// Uses the first 3D view family type found. It creates and commits an isometric view in
        /// its own transaction, so the caller must not already have a transaction open.
        /// </summary>
        public static View3D CreateAnalysisView(Document document)
        {
            ViewFamilyType type = null;
            foreach (Element element in new FilteredElementCollector(document).OfClass(typeof(ViewFamilyType))) {
                ViewFamilyType candidate = element as ViewFamilyType;
                if (candidate != null && candidate.ViewFamily == ViewFamily.ThreeDimensional) { type = candidate; break; }
            }
            if (type == null) { throw new InvalidOperationException("This model has no 3D view type for visibility analysis."); }
            using (Transaction transaction = new Transaction(document, "Prepare temporary BrimeVo scan analysis view")) {
                transaction.Start();
                View3D view = View3D.CreateIsometric(document, type.Id);
                // Unique naming keeps a second run from failing on a name clash with an earlier
                // analysis view that was left in the model.
                view.Name = UniqueViewName(document, "BrimeVo Scan Analysis (temporary)");
                // With the section box off, rays can reach geometry anywhere in the model rather
                // than only inside a cropped box.
                view.IsSectionBoxActive = false;
                // Regenerating before commit means the new view is ready for ReferenceIntersector
                // queries right away.
                document.Regenerate();
                transaction.Commit();
                return view;
            }
        }

        /// <summary>
        /// Does nothing for a null id or a view that is already gone, so it can be called more than
        /// once.
        /// </summary>
        public static void DeleteAnalysisView(Document document, ElementId id)
        {
            if (id == null || document.GetElement(id) == null) { return; }
            using (Transaction transaction = new Transaction(document, "Remove temporary BrimeVo scan analysis view")) {
                transaction.Start();
                document.Delete(id);
                transaction.Commit();
            }
        }

        /// <summary>
        /// Generates a bounded preliminary set of stations only on modeled floors,
        /// skipping grid positions that sit too close to an obstruction.
        /// </summary>
        public static List<XYZ> SuggestStations(Document document, ViewPlan plan, View3D analysisView, XYZ cornerA, XYZ cornerB, ScanPlanOptions options)
        {
            // The corners may be picked in any order. Min/max normalises them into an axis-aligned
            // rectangle.
            double minX = Math.Min(cornerA.X, cornerB.X), maxX = Math.Max(cornerA.X, cornerB.X);
            double minY = Math.Min(cornerA.Y, cornerB.Y), maxY = Math.Max(cornerA.Y, cornerB.Y);
            double width = maxX - minX, depth = maxY - minY;
            // Each side must be at least 3 ft; a thinner strip throws before any grid is built.
            if (width < 3.0 || depth < 3.0) { throw new InvalidOperationException("Pick a larger scan-planning rectangle."); }
            // Cells per axis round up. Example: width 50 ft at 20 ft spacing gives ceil(2.5) = 3
            // columns, and depth 30 ft gives 2 rows, so 6 candidates.
            int columns = Math.Max(1, (int)Math.Ceiling(width / options.StationSpacingFeet));
            int rows = Math.Max(1, (int)Math.Ceiling(depth / options.StationSpacingFeet));
            // The long multiplication keeps the product from overflowing int before it is compared
            // with the cap.
            if ((long)columns * rows > MaximumSuggestedStations) { throw new InvalidOperationException("The selected area would generate more than 60 preliminary stations. Pick a smaller area or increase station spacing."); }
            // Candidates sit at scanner height above the plan's level elevation, or above the view
            // origin when the plan has no level.
            double elevation = PlanElevation(plan) + options.ScannerHeightFeet;
            List<XYZ> points = new List<XYZ>();
            // This intersector sees only floors and always searches links. The obstruction
            // intersector searches links only when LinkIds is non-empty.
            using (ReferenceIntersector floors = new ReferenceIntersector(new ElementCategoryFilter(BuiltInCategory.OST_Floors), FindReferenceTarget.Face, analysisView))
            using (ReferenceIntersector obstructions = CreateIntersector(analysisView, options)) {
                floors.FindReferencesInRevitLinks = true;
                // Rows run in a serpentine path: even rows go left to right and odd rows right to
                // left. Consecutive points are therefore grid neighbours, and list order later
                // becomes station numbering S01, S02 and so on.
                for (int row = 0; row < rows; row++) for (int positionIndex = 0; positionIndex < columns; positionIndex++) {
                    int column = row % 2 == 0 ? positionIndex : columns - 1 - positionIndex;
                    // Each point is the centre of its cell. With 3 columns over 50 ft, column 1
                    // sits at minX + 1.5 × 50 / 3 = minX + 25.
                    XYZ candidate = new XYZ(minX + (column + 0.5) * width / columns, minY + (row + 0.5) * depth / rows, elevation);
                    // The downward ray reaches 4 ft past the scanner height, so it finds a floor
                    // slightly below the level as well. FirstSelectedHit still applies the host
                    // and link selection.
                    RayHit floor = FirstSelectedHit(floors, document, candidate, -XYZ.BasisZ, options.ScannerHeightFeet + 4.0, options);
                    // A candidate is dropped when there is no selected floor under it or when an
                    // obstruction lies within 1.25 ft in any of eight directions.
                    if (floor == null || TooCloseToObstruction(obstructions, document, candidate, options)) { continue; }
                    points.Add(candidate);
                }
            }
            // An empty result is an error rather than an empty list, so callers never analyse zero
            // stations.
            if (points.Count == 0) { throw new InvalidOperationException("No preliminary stations were found on modeled floors in the selected area. Check the selected host/links and level, or use manual station placement."); }
            return points;
        }

        /// <summary>
        /// Full analysis with nothing carried over: every station is sampled from scratch.
        /// </summary>
        public static ScanPlanResult Analyze(Document document, ViewPlan plan, View3D analysisView, IList<XYZ> points, ScanPlanOptions options)
        {
            return Analyze(document, plan, analysisView, points, options, null);
        }

        /// <summary>
        /// Builds the station model while preserving sampled rays for unchanged positions.
        /// This keeps unrelated stations' computed sightline regions exactly unchanged.
        /// </summary>
        public static ScanPlanResult Analyze(Document document, ViewPlan plan, View3D analysisView, IList<XYZ> points, ScanPlanOptions options, ScanPlanResult previous)
        {
            // Null and empty lists are rejected, so later code can read Stations[0] without
            // checks.
            if (points == null || points.Count == 0) { throw new InvalidOperationException("No scanner stations were supplied."); }
            ScanPlanResult result = new ScanPlanResult();
            // Marks previous stations already matched, so each one can be carried at most once
            // even when duplicate points are supplied.
            bool[] used = previous == null ? null : new bool[previous.Stations.Count];
            using (ReferenceIntersector intersector = CreateIntersector(analysisView, options)) {
                for (int index = 0; index < points.Count; index++) {
                    // Any Z on the supplied point is replaced by plan elevation plus scanner
                    // height. Carry-over matching therefore compares stations at the same height.
                    XYZ position = new XYZ(points[index].X, points[index].Y, PlanElevation(plan) + options.ScannerHeightFeet);
                    ScanStation carried = null;
                    if (previous != null) {
                        for (int previousIndex = 0; previousIndex < previous.Stations.Count; previousIndex++) {
                            if (used[previousIndex]) { continue; }
                            ScanStation candidate = previous.Stations[previousIndex];
                            // A match within 0.0001 ft reuses the earlier ScanStation object with
                            // its boundary and surface cells, and skips all ray casting for that
                            // point.
                            if (candidate.Position.DistanceTo(position) <= 0.0001) { carried = candidate; used[previousIndex] = true; break; }
                        }
                    }
                    if (carried != null) { result.Stations.Add(carried); continue; }
                    ScanStation station = new ScanStation();
                    station.Position = position;
                    // The boundary comes only from horizontal sampling. The two tilted rings below
                    // pass boundary = false and add only surface cells for connection matching.
                    SampleHorizontalRays(intersector, document, options, station);
                    // Rings 20 degrees below and above horizontal let floor-adjacent and overhead
                    // detail add shared cells. Floors, ceilings and roofs are still excluded by
                    // IsRegistrationSurface.
                    SampleRays(intersector, document, options, station, ElevatedRays, -20.0 * Math.PI / 180.0, false);
                    SampleRays(intersector, document, options, station, ElevatedRays, 20.0 * Math.PI / 180.0, false);
                    result.Stations.Add(station);
                }
            }
            // Colors are reassigned for the whole list, including carried stations, because a
            // changed station can change the greedy choice for every station after it.
            AssignStationColors(result.Stations);
            // Connections are recomputed from scratch every time, since inserted or removed
            // stations shift the indices that From and To refer to.
            ConnectStations(result);
            result.Report = BuildReport(options, result);
            return result;
        }

        /// <summary>
        /// The source plan is only duplicated, never edited. All markup goes onto the copy inside
        /// one transaction, which is rolled back if any step throws.
        /// </summary>
        public static void CreatePlanView(Document document, ViewPlan source, ScanPlanOptions options, ScanPlanResult result, ScanPlanState state)
        {
            // Checked before the transaction starts, so an unsupported view fails without opening
            // one.
            if (!source.CanViewBeDuplicated(ViewDuplicateOption.Duplicate)) { throw new InvalidOperationException("The active plan cannot be duplicated for scan markup."); }
            using (Transaction transaction = new Transaction(document, "Create BrimeVo laser scan plan")) {
                transaction.Start();
                try {
                    ElementId duplicateId = source.Duplicate(ViewDuplicateOption.Duplicate);
                    ViewPlan output = document.GetElement(duplicateId) as ViewPlan;
                    if (output == null) { throw new InvalidOperationException("Revit did not return a floor plan view."); }
                    output.Name = UniqueViewName(document, "BrimeVo Scan Plan - " + source.Name);
                    // Auto-crop is recorded only when the source had no active crop. A plan the
                    // user had already cropped keeps that crop through later updates and appends.
                    state.AutoCrop = !source.CropBoxActive;
                    // result.View is set only after Commit, so a failed render never leaves a
                    // reference to a rolled-back view.
                    RenderPlan(document, output, options, result, state);
                    transaction.Commit();
                    result.View = output;
                } catch { transaction.RollBack(); throw; }
            }
        }

        /// <summary>Refresh BrimeVo's own plan markup only, preserving the produced plan view.</summary>
        public static void UpdatePlanView(Document document, ViewPlan output, ScanPlanOptions options, ScanPlanResult result, ScanPlanState state)
        {
            // Markup is replaced rather than edited. Old tracked elements are deleted and
            // RenderPlan redraws everything and resets the tracked id list.
            using (Transaction transaction = new Transaction(document, "Update BrimeVo laser scan plan")) {
                transaction.Start();
                try {
                    List<ElementId> previous = new List<ElementId>();
                    // Unique ids are resolved again because the user may have deleted some markup
                    // by hand. Only elements that still exist and are owned by this view are
                    // deleted.
                    foreach (string uniqueId in state.MarkupUniqueIds) {
                        Element element = document.GetElement(uniqueId);
                        if (element != null && element.OwnerViewId == output.Id) { previous.Add(element.Id); }
                    }
                    // Deleting in one call is skipped when nothing is left, so an empty list never
                    // reaches Delete.
                    if (previous.Count > 0) { document.Delete(previous); }
                    if (state.AutoCrop) {
                        // Clear the cached crop so the refreshed plan gets a fresh station
                        // envelope. Preserve a manually sized plan.
                        try { output.CropBoxActive = false; } catch { }
                    }
                    // TryCropPlanToSightlines inside RenderPlan only crops when the crop box is
                    // off, which is why auto-cropped plans turn it off just above.
                    RenderPlan(document, output, options, result, state);
                    transaction.Commit();
                    result.View = output;
                } catch { transaction.RollBack(); throw; }
            }
        }

        /// <summary>
        /// Incrementally renders one newly appended station. All previously drawn
        /// coverage/numbers are intentionally left untouched.
        /// </summary>
        public static void AppendStationToPlanView(Document document, ViewPlan output, ScanPlanOptions options, ScanPlanResult result, ScanPlanState state)
        {
            // The newly added station is the last one and must have at least one earlier station.
            // Analyze is expected to have run on the extended list before this call.
            if (result.Stations.Count < 2) { throw new InvalidOperationException("A station cannot be appended to an empty scan plan."); }
            using (Transaction transaction = new Transaction(document, "Add BrimeVo laser scan station")) {
                transaction.Start();
                try {
                    // Only this index is drawn; earlier stations' regions and markers are left as
                    // they are.
                    int newIndex = result.Stations.Count - 1;
                    double z = PlanElevation(output);
                    // Grows the crop to cover the new sightlines only for auto-cropped plans, and
                    // only when the current crop does not already contain them.
                    ExpandAutoCropToSightlines(output, result.Stations, z, state.AutoCrop);
                    ElementId textType = FindTextType(document);
                    // Fill types are looked up or created here too, because an append can run on a
                    // document where they were removed after the first render.
                    ElementId[] fills = CreateCoverageTypes(document);
                    ElementId invisible = FindInvisibleRegionLineStyle(document);
                    List<ElementId> markup = new List<ElementId>();
                    ScanStation station = result.Stations[newIndex];
                    Color color = CoverageColors[station.ColorIndex];
                    DrawCoverage(document, output, station, z, options.EffectiveRangeFeet, fills[station.ColorIndex], invisible, markup);
                    DrawStation(document, output, station.Position, z, newIndex + 1, textType, color, markup);
                    // ConnectStations gives each station exactly one incoming link from an earlier
                    // station, so this normally draws a single segment into the new station.
                    foreach (ScanConnection link in result.Connections) if (link.To == newIndex) {
                        DrawSegment(document, output, result.Stations[link.From].Position, station.Position, z,
                            link.Weak ? Color.FromArgb(224,105,51) : Color.FromArgb(11,53,87), markup);
                    }
                    // The header note's station count is rewritten in place rather than redrawing
                    // the plan.
                    UpdateStationCountNote(document, output, state, result.Stations.Count, textType, z, result.Stations[0].Position, markup);
                    // New ids are added to the tracked list without clearing it, so a later
                    // UpdatePlanView still deletes both the old and the appended markup.
                    foreach (ElementId id in markup) { Element added = document.GetElement(id); if (added != null) state.MarkupUniqueIds.Add(added.UniqueId); }
                    // The state is saved inside the transaction, so a rollback also undoes the
                    // saved markup list.
                    state.Save(output);
                    transaction.Commit();
                    result.View = output;
                } catch { transaction.RollBack(); throw; }
            }
        }

        /// <summary>
        /// The header note is found by its fixed text prefix among this view's tracked markup. If
        /// none survives, a new one is created at the offset RenderPlan uses and added to the
        /// caller's markup list.
        /// </summary>
        private static void UpdateStationCountNote(Document document, ViewPlan output, ScanPlanState state, int stationCount, ElementId textTypeId, double drawingZ, XYZ anchor, IList<ElementId> added)
        {
            const string prefix = "BrimeVo preliminary scan plan | ";
            foreach (string uniqueId in state.MarkupUniqueIds) {
                TextNote note = document.GetElement(uniqueId) as TextNote;
                // Notes from another view, or notes whose text was edited so the prefix no longer
                // matches, are skipped.
                if (note == null || note.OwnerViewId != output.Id || !note.Text.StartsWith(prefix, StringComparison.Ordinal)) { continue; }
                note.Text = prefix + stationCount + " stations | mixed colors = shared sightline coverage";
                return;
            }
            XYZ labelAnchor = new XYZ(anchor.X + 3, anchor.Y + 5, drawingZ);
            added.Add(TextNote.Create(document, output.Id, labelAnchor, prefix + stationCount + " stations | mixed colors = shared sightline coverage", textTypeId).Id);
        }

        /// <summary>
        /// Draws the full markup set for every station. It needs an open transaction and replaces
        /// the tracked markup ids in state with exactly what it creates.
        /// </summary>
        private static void RenderPlan(Document document, ViewPlan output, ScanPlanOptions options, ScanPlanResult result, ScanPlanState state)
        {
            double z = PlanElevation(output);
            // Crops to the combined sightline extent only when the view's crop box is currently
            // inactive.
            TryCropPlanToSightlines(output, result.Stations, z);
            ElementId textType = FindTextType(document);
            ElementId[] fills = CreateCoverageTypes(document);
            ElementId invisible = FindInvisibleRegionLineStyle(document);
            List<ElementId> markup = new List<ElementId>();
            // Each station's fill is drawn before its marker, and all connection lines come after
            // every station.
            for (int stationIndex = 0; stationIndex < result.Stations.Count; stationIndex++) {
                ScanStation station = result.Stations[stationIndex];
                Color color = CoverageColors[station.ColorIndex];
                DrawCoverage(document, output, station, z, options.EffectiveRangeFeet, fills[station.ColorIndex], invisible, markup);
                DrawStation(document, output, station.Position, z, stationIndex + 1, textType, color, markup);
            }
            // Weak connections use the first color and the rest the second. The report describes
            // the weak color as orange.
            foreach (ScanConnection link in result.Connections) {
                DrawSegment(document, output, result.Stations[link.From].Position, result.Stations[link.To].Position, z,
                    link.Weak ? Color.FromArgb(224,105,51) : Color.FromArgb(11,53,87), markup);
            }
            // Both notes hang off station 1, offset 3 ft right and 5 ft and 3 ft up, so they stack
            // just above that station.
            XYZ anchor = result.Stations[0].Position;
            markup.Add(TextNote.Create(document, output.Id, new XYZ(anchor.X + 3, anchor.Y + 5, z),
                "BrimeVo preliminary scan plan | " + result.Stations.Count + " stations | mixed colors = shared sightline coverage", textType).Id);
            markup.Add(TextNote.Create(document, output.Id, new XYZ(anchor.X + 3, anchor.Y + 3, z),
                "Range " + options.EffectiveRangeFeet.ToString("0.#") + " ft | height " + options.ScannerHeightFeet.ToString("0.#") + " ft | doors " + (options.DoorsBlock?"closed":"open") + " | eye-height estimate | orange line = review registration", textType).Id);
            // Cleared only after drawing, because UpdatePlanView has already deleted the old
            // elements these ids pointed to.
            state.MarkupUniqueIds.Clear();
            foreach (ElementId id in markup) state.MarkupUniqueIds.Add(document.GetElement(id).UniqueId);
            state.Save(output);
        }

        /// <summary>
        /// Builds the obstruction filter shared by station suggestion and sightline sampling. Doors
        /// are included only when they block sight, and furniture and casework only when requested.
        /// </summary>
        private static ReferenceIntersector CreateIntersector(View3D view, ScanPlanOptions options)
        {
            var categories = new List<BuiltInCategory>();
            categories.Add(BuiltInCategory.OST_Walls); categories.Add(BuiltInCategory.OST_Floors);
            categories.Add(BuiltInCategory.OST_Ceilings); categories.Add(BuiltInCategory.OST_Roofs);
            categories.Add(BuiltInCategory.OST_StructuralColumns); categories.Add(BuiltInCategory.OST_Columns);
            categories.Add(BuiltInCategory.OST_StructuralFraming); categories.Add(BuiltInCategory.OST_CurtainWallPanels);
            categories.Add(BuiltInCategory.OST_GenericModel); categories.Add(BuiltInCategory.OST_MechanicalEquipment);
            categories.Add(BuiltInCategory.OST_Windows);
            if (options.DoorsBlock) { categories.Add(BuiltInCategory.OST_Doors); }
            if (options.IncludeFurniture) { categories.Add(BuiltInCategory.OST_Furniture); categories.Add(BuiltInCategory.OST_Casework); }
            ReferenceIntersector intersector = new ReferenceIntersector(new ElementMulticategoryFilter(categories), FindReferenceTarget.Face, view);
            // Links are searched only when at least one link is selected. FirstSelectedHit then
            // filters hits by link id.
            intersector.FindReferencesInRevitLinks = options.LinkIds.Count > 0;
            return intersector;
        }

        /// <summary>
        /// Casts eight horizontal rays 45 degrees apart, each 1.25 ft long. Any selected hit
        /// rejects the candidate, so stations keep about that much clearance from modelled
        /// obstructions.
        /// </summary>
        private static bool TooCloseToObstruction(ReferenceIntersector intersector, Document document, XYZ origin, ScanPlanOptions options)
        {
            for (int index = 0; index < 8; index++) {
                double angle = Math.PI * 2.0 * index / 8.0;
                XYZ direction = new XYZ(Math.Cos(angle), Math.Sin(angle), 0);
                RayHit hit = FirstSelectedHit(intersector, document, origin, direction, 1.25, options);
                if (hit != null) { return true; }
            }
            return false;
        }

        /// <summary>
        /// Casts rayCount evenly spaced rays tilted by elevation radians. The horizontal component
        /// is scaled by cos(elevation) so the direction stays a unit vector.
        /// </summary>
        private static void SampleRays(ReferenceIntersector intersector, Document document, ScanPlanOptions options, ScanStation station, int rayCount, double elevation, bool boundary)
        {
            double cos = Math.Cos(elevation);
            for (int index = 0; index < rayCount; index++) {
                double angle = index * 2.0 * Math.PI / rayCount;
                XYZ direction = new XYZ(Math.Cos(angle) * cos, Math.Sin(angle) * cos, Math.Sin(elevation));
                RayHit hit = FirstSelectedHit(intersector, document, station.Position, direction, options.EffectiveRangeFeet, options);
                // A ray with no selected hit ends at full range, so open space still yields a
                // boundary point when boundary is true.
                XYZ point = hit == null ? station.Position + direction * options.EffectiveRangeFeet : hit.Point;
                if (boundary) station.Boundary.Add(point);
                if (hit != null && hit.RegistrationSurface) {
                    XYZ p = hit.Point;
                    // Hits are grouped into 6 ft cubes per source element. Example: a hit at
                    // (13.2, -1.0, 4.5) on element key K becomes "K@2:-1:0". Two stations share a
                    // cell when they see the same element within the same cube.
                    station.SurfaceCells.Add(hit.SourceKey + "@" + (int)Math.Floor(p.X / 6.0) + ":" + (int)Math.Floor(p.Y / 6.0) + ":" + (int)Math.Floor(p.Z / 6.0));
                }
            }
        }

        /// <summary>
        /// Traces 144 sightlines, 2.5 degrees apart, around the full station circle.
        /// Where adjacent endpoints are farther apart than the larger of 2.5 ft and 6% of
        /// range, midpoint sightlines are refined up to three levels deep. Each endpoint
        /// is the first intersected geometry or the range limit.
        /// </summary>
        private static void SampleHorizontalRays(ReferenceIntersector intersector, Document document, ScanPlanOptions options, ScanStation station)
        {
            // The first pass of base rays records surface cells. Refined midpoint rays pass
            // recordSurface = false and only add boundary points.
            List<HorizontalSample> samples = new List<HorizontalSample>();
            for (int index = 0; index < HorizontalRays; index++) {
                samples.Add(TraceHorizontalRay(intersector, document, options, station, index * 2.0 * Math.PI / HorizontalRays, true));
            }
            for (int index = 0; index < samples.Count; index++) {
                HorizontalSample first = samples[index];
                HorizontalSample second = samples[(index + 1) % samples.Count];
                // The last interval pairs ray 143 with ray 0 but gives the second sample angle 2π.
                // Otherwise the refinement midpoint would average to the far side of the circle.
                if (index == samples.Count - 1) { second = new HorizontalSample { Angle = Math.PI * 2.0, Endpoint = second.Endpoint }; }
                // Each base endpoint is added before that interval's refined midpoints, so the
                // boundary stays in increasing angle order all the way round.
                station.Boundary.Add(first.Endpoint);
                AddRefinedRays(intersector, document, options, station, first, second, 0);
            }
        }

        /// <summary>
        /// Traces one horizontal ray at the given angle and returns the angle with the first
        /// selected hit, or the point at full range when nothing is hit.
        /// </summary>
        private static HorizontalSample TraceHorizontalRay(ReferenceIntersector intersector, Document document, ScanPlanOptions options, ScanStation station, double angle, bool recordSurface)
        {
            XYZ direction = new XYZ(Math.Cos(angle), Math.Sin(angle), 0);
            RayHit hit = FirstSelectedHit(intersector, document, station.Position, direction, options.EffectiveRangeFeet, options);
            if (recordSurface && hit != null && hit.RegistrationSurface) {
                XYZ p = hit.Point;
                station.SurfaceCells.Add(hit.SourceKey + "@" + (int)Math.Floor(p.X / 6.0) + ":" + (int)Math.Floor(p.Y / 6.0) + ":" + (int)Math.Floor(p.Z / 6.0));
            }
            return new HorizontalSample { Angle = angle, Endpoint = hit == null ? station.Position + direction * options.EffectiveRangeFeet : hit.Point };
        }

        /// <summary>
        /// Recursive bisection with in-order insertion. The left half is added first, then the
        /// midpoint, then the right half, so boundary order stays angular. Depth 0 to 2 can add at
        /// most 1 + 2 + 4 = 7 midpoints per base interval.
        /// </summary>
        private static void AddRefinedRays(ReferenceIntersector intersector, Document document, ScanPlanOptions options, ScanStation station, HorizontalSample first, HorizontalSample second, int depth)
        {
            // Refinement stops at depth 3 or once the pair is close enough. A pair still far apart
            // at depth 3 stays as a gap that DrawCoverage treats as an occlusion edge.
            if (depth >= 3 || AreAdjacentSightlines(first.Endpoint, second.Endpoint, options.EffectiveRangeFeet)) { return; }
            HorizontalSample middle = TraceHorizontalRay(intersector, document, options, station, (first.Angle + second.Angle) / 2.0, false);
            // Endpoint angular order is part of every filled loop. Keep the refined midpoint between its parents.
            AddRefinedRays(intersector, document, options, station, first, middle, depth + 1);
            station.Boundary.Add(middle.Endpoint);
            AddRefinedRays(intersector, document, options, station, middle, second, depth + 1);
        }

        /// <summary>
        /// The threshold is max(2.5 ft, 6% of range). At 100 ft range it is 6 ft; at 30 ft range 6%
        /// is 1.8 ft, so 2.5 ft applies. Suggestion, refinement and coverage drawing all use this
        /// same test.
        /// </summary>
        private static bool AreAdjacentSightlines(XYZ first, XYZ second, double range)
        {
            return first.DistanceTo(second) <= Math.Max(2.5, range * 0.06);
        }

        /// <summary>
        /// Angle is in radians from the +X axis; Endpoint is the hit point or the range-limit
        /// point.
        /// </summary>
        private sealed class HorizontalSample
        {
            public double Angle;
            public XYZ Endpoint;
        }

        /// <summary>
        /// SourceKey combines the hit's host element id and linked element id, or "-" for host
        /// geometry. It names the source used in surface cell keys.
        /// </summary>
        private sealed class RayHit
        {
            public XYZ Point;
            public string SourceKey;
            public bool RegistrationSurface;
        }

        /// <summary>
        /// Returns the nearest hit between 0.02 ft and range that belongs to an enabled source, or
        /// null. The 0.02 ft floor ignores surfaces touching the ray origin.
        /// </summary>
        private static RayHit FirstSelectedHit(ReferenceIntersector intersector, Document document, XYZ origin, XYZ direction, double range, ScanPlanOptions options)
        {
            ReferenceWithContext best = null;
            double bestProximity = range + 0.001;
            // When all loaded sources count, the intersector's own nearest hit is used directly
            // and no per-source filtering happens.
            if (options.AllLoadedSources) { best = intersector.FindNearest(origin, direction); if (best != null) bestProximity = best.Proximity; }
            else foreach (ReferenceWithContext candidate in intersector.Find(origin, direction)) {
                double proximity = candidate.Proximity;
                if (proximity < 0.02 || proximity > range || proximity >= bestProximity) { continue; }
                Reference r = candidate.GetReference();
                Element element = document.GetElement(r.ElementId);
                RevitLinkInstance link = element as RevitLinkInstance;
                // A hit whose element is not a link instance is host geometry, so it is dropped
                // when the host is excluded.
                if (link == null && !options.IncludeHost) continue;
                // Linked hits count only for link instances in the selected LinkIds.
                if (link != null && !options.LinkIds.Contains(link.Id)) continue;
                best = candidate; bestProximity = proximity;
            }
            // Also covers the FindNearest path, whose result has not yet been checked against the
            // 0.02 ft floor or the range.
            if (best == null || bestProximity < 0.02 || bestProximity > range) { return null; }
            Reference reference = best.GetReference();
            // The point is rebuilt from origin, direction and proximity rather than taken from the
            // reference.
            XYZ point = origin + direction * bestProximity;
            Element hostElement = document.GetElement(reference.ElementId);
            RevitLinkInstance linkInstance = hostElement as RevitLinkInstance;
            ElementId linkedId = reference.LinkedElementId;
            // For a linked hit, the owning element is looked up in the link's document, because
            // the host element is the link instance itself. If it cannot be resolved, owner is
            // null and the hit is not a registration surface.
            Element owner = linkInstance == null ? hostElement
                : linkInstance.GetLinkDocument() == null || linkedId == null ? null
                : linkInstance.GetLinkDocument().GetElement(linkedId);
            return new RayHit
            {
                Point = point,
                SourceKey = reference.ElementId + ":" + (linkedId == null ? "-" : linkedId.ToString()),
                RegistrationSurface = IsRegistrationSurface(owner)
            };
        }

        /// <summary>
        /// Any categorised element except floors, ceilings and roofs counts, so walls, columns,
        /// equipment and similar surfaces can tie scans together. Null elements and elements
        /// without a category return false.
        /// </summary>
        private static bool IsRegistrationSurface(Element element)
        {
            if (element == null || element.Category == null) { return false; }
            ElementId category = element.Category.Id;
            return !category.Equals(new ElementId(BuiltInCategory.OST_Floors))
                && !category.Equals(new ElementId(BuiltInCategory.OST_Ceilings))
                && !category.Equals(new ElementId(BuiltInCategory.OST_Roofs));
        }

        /// <summary>
        /// Each station from index 1 onward gets exactly one connection to an earlier station.
        /// Station 0 has none, so a list of n stations yields n − 1 connections.
        /// </summary>
        private static void ConnectStations(ScanPlanResult result)
        {
            // Connect each station to the previous stop with the best balance of
            // shared surface cells against distance.
            for (int index = 1; index < result.Stations.Count; index++) {
                // Every candidate has a finite score, so best is always set once index is at least
                // 1.
                ScanConnection best = null; double bestScore = double.NegativeInfinity;
                for (int previous = 0; previous < index; previous++) {
                    ScanStation a = result.Stations[previous];
                    ScanStation b = result.Stations[index];
                    double distance = a.Position.DistanceTo(b.Position);
                    int shared = 0;
                    HashSet<string> sharedElements = new HashSet<string>();
                    // Iterating the smaller cell set bounds the intersection cost by the smaller
                    // station's cell count.
                    HashSet<string> smaller = a.SurfaceCells.Count <= b.SurfaceCells.Count ? a.SurfaceCells : b.SurfaceCells;
                    HashSet<string> other = Object.ReferenceEquals(smaller, a.SurfaceCells) ? b.SurfaceCells : a.SurfaceCells;
                    foreach (string cell in smaller) {
                        if (other.Contains(cell)) {
                            shared++;
                            int split = cell.IndexOf('@');
                            // The text before '@' is the source element key, so sharedElements
                            // counts distinct elements seen in common, not cubes.
                            if (split > 0) sharedElements.Add(cell.Substring(0, split));
                        }
                    }
                    // Each shared cell is worth 4 and each 4 ft of distance costs 1. Example: 5
                    // shared cells at 20 ft score 20 − 5 = 15, beating 2 cells at 4 ft, which
                    // score 8 − 1 = 7. The strict comparison keeps the earliest station on ties.
                    double score = shared * 4 - distance / 4.0;
                    if (score > bestScore) {
                        bestScore = score;
                        best = new ScanConnection
                        {
                            From = previous, To = index, SharedCells = shared, SharedElements = sharedElements.Count,
                            DistanceFeet = distance, Weak = distance > RegistrationSpacingFeet || shared < 3 || sharedElements.Count < 2
                        };
                    }
                }
                // The weak count is accumulated here and reported by BuildReport.
                if (best != null) { result.Connections.Add(best); if (best.Weak) result.WeakConnections++; }
            }
        }

        /// <summary>
        /// Greedy coloring in list order. Each station takes the palette index with the lowest
        /// penalty from earlier stations of that color, each adding 1 / max(1, d²).
        /// </summary>
        private static void AssignStationColors(IList<ScanStation> stations)
        {
            for (int index = 0; index < stations.Count; index++) {
                // Ties keep the lowest index, so the first eight stations get colors 0 to 7 in
                // order, since an unused color always has zero penalty.
                int bestColor = 0; double bestScore = double.PositiveInfinity;
                for (int color = 0; color < CoverageColors.Length; color++) {
                    double penalty = 0;
                    for (int previous = 0; previous < index; previous++) {
                        if (stations[previous].ColorIndex == color) {
                            double distance = stations[index].Position.DistanceTo(stations[previous].Position);
                            // Distances under 1 ft are clamped so one near duplicate adds at most
                            // 1. Example: a same-colored station 10 ft away adds 0.01 and one 0.5
                            // ft away adds 1.
                            penalty += 1.0 / Math.Max(1.0, distance * distance);
                        }
                    }
                    if (penalty < bestScore) { bestScore = penalty; bestColor = color; }
                }
                stations[index].ColorIndex = bestColor;
            }
        }

        /// <summary>
        /// Builds a plain-text summary: counts, options, one line per connection with REVIEW on
        /// weak ones, then a fixed closing note.
        /// </summary>
        private static string BuildReport(ScanPlanOptions options, ScanPlanResult result)
        {
            StringBuilder report = new StringBuilder();
            report.Append(result.Stations.Count + " preliminary station(s); " + result.WeakConnections + " connection(s) flagged for review.\n");
            report.Append("Effective range: " + options.EffectiveRangeFeet.ToString("0.#") + " ft; scanner height: " + options.ScannerHeightFeet.ToString("0.#") + " ft; grid spacing: " + options.StationSpacingFeet.ToString("0.#") + " ft.\n");
            report.Append("Sources: " + (options.IncludeHost ? "host + " : "") + options.LinkIds.Count + " loaded link(s). Doors assumed " + (options.DoorsBlock ? "closed" : "open") + "; furniture/casework " + (options.IncludeFurniture ? "included" : "ignored") + ".\n");
            // Station numbers are 1-based and two-digit, matching the plan labels. Example: From
            // 0, To 2 prints "S01 -> S03".
            foreach (ScanConnection link in result.Connections) report.Append("S" + (link.From + 1).ToString("00") + " -> S" + (link.To + 1).ToString("00") + ": " + link.DistanceFeet.ToString("0.#") + " ft, " + link.SharedElements + " shared modeled element(s), " + link.SharedCells + " shared surface cell(s)" + (link.Weak ? " - REVIEW" : "") + "\n");
            report.Append("Each station has a colored, 72%-transparent eye-height sightline region. Where colors overlap, multiple stations have estimated visibility. Unfilled wedges at sharp occlusion edges are intentionally conservative. Orange connections have little common modeled vertical/detail surface or exceed 32 ft. This is an estimate, not a guarantee of capture or registration. Recheck doors, temporary obstructions, and surface conditions on site.");
            return report.ToString();
        }

        /// <summary>
        /// Returns one filled-region type id per palette color. It reuses types already named
        /// "BrimeVo Scan Coverage N", ignoring case, and otherwise duplicates the first
        /// filled-region type found, which needs an open transaction.
        /// </summary>
        private static ElementId[] CreateCoverageTypes(Document document)
        {
            FilledRegionType existing = null; ElementId solid = ElementId.InvalidElementId;
            Dictionary<string, FilledRegionType> byName = new Dictionary<string, FilledRegionType>(StringComparer.OrdinalIgnoreCase);
            foreach (Element element in new FilteredElementCollector(document).OfClass(typeof(FilledRegionType))) {
                FilledRegionType fill = element as FilledRegionType; if (fill == null) continue;
                if (existing == null) existing = fill;
                // Keyed by name so the lookup below can find types created by an earlier run.
                byName[fill.Name] = fill;
            }
            foreach (Element element in new FilteredElementCollector(document).OfClass(typeof(FillPatternElement))) {
                FillPatternElement pattern = element as FillPatternElement;
                // A solid drafting pattern is needed so the color fills the whole region.
                if (pattern != null && pattern.GetFillPattern().IsSolidFill && pattern.GetFillPattern().Target == FillPatternTarget.Drafting) { solid = element.Id; break; }
            }
            if (existing == null || solid == ElementId.InvalidElementId) { throw new InvalidOperationException("This project needs a filled-region type and solid fill pattern to show color-coded scan coverage."); }
            ElementId[] results = new ElementId[CoverageColors.Length];
            for (int index = 0; index < results.Length; index++) {
                string name = "BrimeVo Scan Coverage " + (index + 1);
                FilledRegionType type;
                // Existing types are reused as they are. Their color and pattern are not reapplied
                // here.
                if (!byName.TryGetValue(name, out type)) {
                    type = existing.Duplicate(name) as FilledRegionType;
                    if (type == null) { throw new InvalidOperationException("Could not create scan coverage graphic style."); }
                    // The new type masks what lies under it, uses the solid pattern in the palette
                    // color and has no background pattern.
                    type.IsMasking = true; type.ForegroundPatternId = solid;
                    type.ForegroundPatternColor = RevitColor(CoverageColors[index]);
                    type.BackgroundPatternId = ElementId.InvalidElementId;
                }
                results[index] = type.Id;
            }
            return results;
        }

        /// <summary>
        /// Draws one station's sightline boundary as filled regions. With no gaps the whole ring is
        /// one polygon; otherwise each run of adjacent endpoints becomes a fan-shaped region closed
        /// through the station point.
        /// </summary>
        private static void DrawCoverage(Document document, ViewPlan view, ScanStation station, double z, double range, ElementId typeId, ElementId invisible, IList<ElementId> markup)
        {
            IList<XYZ> boundary = station.Boundary;
            // Fewer than three points cannot enclose an area.
            if (boundary.Count < 3) return;
            // Index of the first boundary point whose next point, wrapping at the end, is farther
            // than the adjacency threshold.
            int gap = -1;
            for (int index = 0; index < boundary.Count; index++) {
                if (!AreAdjacentSightlines(boundary[index], boundary[(index + 1) % boundary.Count], range)) { gap = index; break; }
            }
            // A fully continuous ring is drawn without the station as a vertex. The boundary
            // already encloses it and adding it would create crossing edges.
            if (gap < 0) {
                CreateCoverageRegion(document, view, boundary, null, z, typeId, invisible, markup);
                return;
            }
            // Start just after a detected occlusion jump, so each emitted region is
            // adjacent-sightline geometry plus its apex back to the station.
            // Regions touch or slightly overlap while preserving wedges behind occlusions.
            List<XYZ> interval = new List<XYZ>();
            // Walking all points once from just after the gap makes the final run end exactly at
            // the gap index. That closes the last run, so every point lands in some run.
            for (int offset = 0; offset < boundary.Count; offset++) {
                int index = (gap + 1 + offset) % boundary.Count;
                interval.Add(boundary[index]);
                if (AreAdjacentSightlines(boundary[index], boundary[(index + 1) % boundary.Count], range)) continue;
                // A single-point run between two gaps has no area and is skipped. The angular
                // slice around it is left unfilled.
                if (interval.Count >= 2) CreateCoverageRegion(document, view, interval, station.Position, z, typeId, invisible, markup);
                interval.Clear();
            }
        }

        /// <summary>
        /// Flattens the edge to the drawing Z, adding origin first when given. It skips any region
        /// whose loop would contain a segment shorter than Revit's short-curve tolerance, instead
        /// of letting curve creation throw.
        /// </summary>
        private static void CreateCoverageRegion(Document document, ViewPlan view, IList<XYZ> edge, XYZ origin, double z, ElementId typeId, ElementId invisible, IList<ElementId> markup)
        {
            List<XYZ> vertices = new List<XYZ>();
            if (origin != null) vertices.Add(new XYZ(origin.X, origin.Y, z));
            foreach (XYZ point in edge) {
                XYZ flat = new XYZ(point.X, point.Y, z);
                // Consecutive points closer than the tolerance are merged by dropping the later
                // one.
                if (vertices.Count == 0 || vertices[vertices.Count - 1].DistanceTo(flat) >= document.Application.ShortCurveTolerance) vertices.Add(flat);
            }
            // Also rejects a region whose closing edge from the last vertex back to the first
            // would be too short.
            if (vertices.Count < 3 || vertices[0].DistanceTo(vertices[vertices.Count - 1]) < document.Application.ShortCurveTolerance) return;
            CurveLoop loop = new CurveLoop();
            for (int index = 0; index < vertices.Count; index++) {
                XYZ a = vertices[index], b = vertices[(index + 1) % vertices.Count];
                // Checked again per edge because wrap-around and merging can still leave a short
                // edge. The region is skipped whole rather than partly built.
                if (a.DistanceTo(b) < document.Application.ShortCurveTolerance) return;
                loop.Append(Line.CreateBound(a, b));
            }
            FilledRegion region = FilledRegion.Create(document, typeId, view.Id, new List<CurveLoop> { loop });
            // Invisible boundary lines leave only the fill, so adjacent regions touching or
            // overlapping show no seams.
            region.SetLineStyleId(invisible);
            OverrideGraphicSettings settings = new OverrideGraphicSettings();
            // Transparency is a per-view override on this region, not a property of the shared
            // fill type.
            settings.SetSurfaceTransparency(CoverageTransparency);
            view.SetElementOverrides(region.Id, settings);
            markup.Add(region.Id);
        }

        /// <summary>
        /// Returns the first line style valid for filled regions that belongs to the
        /// invisible-lines category. Since drawing happens inside a transaction, throwing here
        /// rolls back the whole plan change.
        /// </summary>
        private static ElementId FindInvisibleRegionLineStyle(Document document)
        {
            foreach (ElementId id in FilledRegion.GetValidLineStyleIdsForFilledRegion(document)) {
                GraphicsStyle style = document.GetElement(id) as GraphicsStyle;
                if (style != null && style.GraphicsStyleCategory != null && style.GraphicsStyleCategory.Id.Equals(new ElementId(BuiltInCategory.OST_InvisibleLines))) return id;
            }
            throw new InvalidOperationException("The project has no valid <Invisible lines> style for scan coverage. The plan was not changed.");
        }

        /// <summary>
        /// Converts a System.Drawing color to Revit's color type, keeping only red, green and blue.
        /// </summary>
        private static Autodesk.Revit.DB.Color RevitColor(Color color) { return new Autodesk.Revit.DB.Color(color.R, color.G, color.B); }

        /// <summary>
        /// Crops only views whose crop box is off, so an existing crop is never replaced during a
        /// full render.
        /// </summary>
        private static void TryCropPlanToSightlines(ViewPlan view, IList<ScanStation> stations, double z)
        {
            if (view.CropBoxActive || stations.Count == 0) { return; }
            SetCropPlanToSightlines(view, stations, z);
        }

        /// <summary>
        /// Used when appending. Nothing happens unless auto-crop applies; when the current crop
        /// already covers the padded sightline extent, it is left alone.
        /// </summary>
        private static void ExpandAutoCropToSightlines(ViewPlan view, IList<ScanStation> stations, double z, bool autoCrop)
        {
            if (!autoCrop || stations.Count == 0) { return; }
            double minX, minY, maxX, maxY;
            if (!SightlineBounds(stations, out minX, out minY, out maxX, out maxY)) { return; }
            // The same 6 ft padding as SetCropPlanToSightlines, so the containment test compares
            // like with like.
            minX -= 6; minY -= 6; maxX += 6; maxY += 6;
            if (view.CropBoxActive) {
                try {
                    double curMinX = double.PositiveInfinity, curMinY = double.PositiveInfinity;
                    double curMaxX = double.NegativeInfinity, curMaxY = double.NegativeInfinity;
                    foreach (CurveLoop loop in view.GetCropRegionShapeManager().GetCropShape()) {
                        foreach (Curve curve in loop) {
                            for (int index = 0; index < 2; index++) {
                                XYZ point = curve.GetEndPoint(index);
                                curMinX = Math.Min(curMinX, point.X); curMinY = Math.Min(curMinY, point.Y);
                                curMaxX = Math.Max(curMaxX, point.X); curMaxY = Math.Max(curMaxY, point.Y);
                            }
                        }
                    }
                    // A 0.1 ft tolerance absorbs rounding in the stored crop shape. If reading the
                    // shape throws, the code falls through and the crop is rebuilt.
                    if (curMinX <= minX + 0.1 && curMinY <= minY + 0.1 && curMaxX >= maxX - 0.1 && curMaxY >= maxY - 0.1) { return; }
                } catch { }
            }
            // The crop is rebuilt from every station's boundary, not just the new one.
            SetCropPlanToSightlines(view, stations, z);
        }

        /// <summary>
        /// Sets a rectangular crop around all sightline endpoints with 6 ft padding. The corners go
        /// a, b, c, d counterclockwise from the lower left.
        /// </summary>
        private static void SetCropPlanToSightlines(ViewPlan view, IList<ScanStation> stations, double z)
        {
            double minX, minY, maxX, maxY;
            if (!SightlineBounds(stations, out minX, out minY, out maxX, out maxY)) { return; }
            double padding = 6.0;
            XYZ a = new XYZ(minX - padding, minY - padding, z);
            XYZ b = new XYZ(maxX + padding, minY - padding, z);
            XYZ c = new XYZ(maxX + padding, maxY + padding, z);
            XYZ d = new XYZ(minX - padding, maxY + padding, z);
            // Turning the crop on before setting its shape is the order the crop shape manager
            // needs.
            try {
                CurveLoop loop = new CurveLoop();
                loop.Append(Line.CreateBound(a, b));
                loop.Append(Line.CreateBound(b, c));
                loop.Append(Line.CreateBound(c, d));
                loop.Append(Line.CreateBound(d, a));
                view.CropBoxActive = true;
                view.GetCropRegionShapeManager().SetCropShape(loop);
            } catch {
                // The view may not accept this crop shape; the transaction still
                // completes instead of rolling back an otherwise valid plan.
                try { view.CropBoxActive = false; } catch { }
            }
        }

        /// <summary>
        /// Gives the XY extent of every station's boundary points. It returns false when no station
        /// has any boundary point, and the out values are then infinite.
        /// </summary>
        private static bool SightlineBounds(IList<ScanStation> stations, out double minX, out double minY, out double maxX, out double maxY)
        {
            minX = double.PositiveInfinity; minY = double.PositiveInfinity;
            maxX = double.NegativeInfinity; maxY = double.NegativeInfinity;
            foreach (ScanStation station in stations) {
                foreach (XYZ point in station.Boundary) {
                    minX = Math.Min(minX, point.X); minY = Math.Min(minY, point.Y);
                    maxX = Math.Max(maxX, point.X); maxY = Math.Max(maxY, point.Y);
                }
            }
            // Any single point makes minX finite, so the infinity check also answers whether a
            // point was seen.
            return !double.IsInfinity(minX);
        }

        /// <summary>
        /// Draws a diamond whose vertices are 0.8 ft from the centre as four colored detail lines,
        /// plus a label such as "S07" offset 1 ft up and right in the same color.
        /// </summary>
        private static void DrawStation(Document document, ViewPlan view, XYZ center, double z, int number, ElementId textTypeId, Color color, IList<ElementId> markup)
        {
            double radius = 0.8;
            XYZ p1 = new XYZ(center.X, center.Y + radius, z), p2 = new XYZ(center.X + radius, center.Y, z);
            XYZ p3 = new XYZ(center.X, center.Y - radius, z), p4 = new XYZ(center.X - radius, center.Y, z);
            DrawSegment(document, view, p1, p2, z, color, markup);
            DrawSegment(document, view, p2, p3, z, color, markup);
            DrawSegment(document, view, p3, p4, z, color, markup);
            DrawSegment(document, view, p4, p1, z, color, markup);
            // The number is the 1-based station position, padded to two digits.
            TextNote label = TextNote.Create(document, view.Id, new XYZ(center.X + 1, center.Y + 1, z), "S" + number.ToString("00"), textTypeId);
            OverrideGraphicSettings settings = new OverrideGraphicSettings();
            settings.SetProjectionLineColor(RevitColor(color));
            view.SetElementOverrides(label.Id, settings);
            markup.Add(label.Id);
        }

        /// <summary>
        /// Flattens both ends to the drawing Z and skips segments below the short-curve tolerance,
        /// so coincident stations do not cause a curve creation error.
        /// </summary>
        private static void DrawSegment(Document document, ViewPlan view, XYZ first, XYZ second, double z, Color color, IList<ElementId> markup)
        {
            XYZ a = new XYZ(first.X, first.Y, z), b = new XYZ(second.X, second.Y, z);
            // Also protects the diamond edges and connection lines between stations that lie
            // almost on top of each other.
            if (a.DistanceTo(b) < document.Application.ShortCurveTolerance) return;
            DetailCurve curve = document.Create.NewDetailCurve(view, Line.CreateBound(a, b)); if (curve == null) return;
            OverrideGraphicSettings settings = new OverrideGraphicSettings(); settings.SetProjectionLineColor(RevitColor(color));
            view.SetElementOverrides(curve.Id, settings);
            markup.Add(curve.Id);
        }

        /// <summary>
        /// Prefers the document's default text note type, then any text note type, and throws when
        /// neither exists.
        /// </summary>
        private static ElementId FindTextType(Document document)
        {
            // The default can be the invalid id, so it is checked against that as well as null.
            ElementId fallback = document.GetDefaultElementTypeId(ElementTypeGroup.TextNoteType);
            if (fallback != null && fallback != ElementId.InvalidElementId) return fallback;
            foreach (Element element in new FilteredElementCollector(document).OfClass(typeof(TextNoteType))) return element.Id;
            throw new InvalidOperationException("This project has no text note type for station labels.");
        }

        /// <summary>
        /// Uses the associated level's elevation when the plan has one; otherwise it uses the view
        /// origin's Z.
        /// </summary>
        private static double PlanElevation(ViewPlan plan)
        {
            if (plan.GenLevel != null) return plan.GenLevel.Elevation;
            return plan.Origin.Z;
        }

        /// <summary>
        /// Returns the prefix when no view has that name, ignoring case; otherwise the first free
        /// numbered name. Example: if "X" and "X 2" exist, the result is "X 3".
        /// </summary>
        private static string UniqueViewName(Document document, string prefix)
        {
            HashSet<string> names = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            foreach (Element element in new FilteredElementCollector(document).OfClass(typeof(View))) { View view = element as View; if (view != null) names.Add(view.Name); }
            if (!names.Contains(prefix)) return prefix;
            // Numbering starts at 2 because the bare prefix is treated as the first copy.
            int index = 2;
            while (names.Contains(prefix + " " + index)) index++;
            return prefix + " " + index;
        }
    }
}
