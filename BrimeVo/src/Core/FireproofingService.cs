/*
 * Generates fireproofing coating solids around structural members from the host model or a loaded
 * link, and writes one Generic Model DirectShape per member into the host. CollectSources and
 * CollectHostLevelNames feed the option choices. Run then collects candidates from the chosen
 * source and passes each one through gates for selection, prior shapes, name, category, geometry,
 * view, role and level, counting a reason for every skip. Survivors get box or contour solids
 * according to the coverage mode, with the member optionally subtracted. Each member is written
 * inside its own SubTransaction, so Run needs an open Transaction on the host. Prior shapes are
 * found by ApplicationId and keyed by ApplicationDataId, which lets later runs skip or replace
 * them.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Structure;

namespace BrimeVo.Core
{
    /// <summary>
    /// Slender-member fireproofing DirectShape generator. Geometry, section
    /// boxes and linked-model coordinates all stay in Revit internal feet.
    /// </summary>
    public static class FireproofingService
    {
        /// <summary>
        /// Stamped on every created DirectShape. PriorShapes accepts this id or LegacyApplicationId
        /// when it looks for earlier shapes.
        /// </summary>
        public const string ApplicationId = "BrimeVo.Fireproofing";
        private const string LegacyApplicationId = "FIREPROOFING";

        /// <summary>
        /// Shared tolerance for volumes, loop spans, radii and extrusion distances, all in feet or
        /// cubic feet.
        /// </summary>
        private const double Epsilon = 1e-9;
        /// <summary>
        /// Solids at or below this volume are dropped while harvesting geometry, before any other
        /// test.
        /// </summary>
        private const double MinimumVolume = 0.0005;      // cubic feet
        private const double MinimumLengthFeet = 2.0;      // 24 in
        private const double MaximumCrossDimensionFeet = 4.0;
        /// <summary>
        /// Length must be at least three times the larger cross dimension. A 10 ft member with a 1
        /// ft section gives 10 and passes; a 2.5 ft piece with a 1 ft section gives 2.5 and is
        /// rejected.
        /// </summary>
        private const double MinimumSlenderness = 3.0;
        /// <summary>
        /// A member with more than two harvested solids counts as an assembly. ClassifyRole then
        /// makes it a joist, and BuildFireproofing changes how its frame and end faces are handled.
        /// </summary>
        private const int AssemblySolidThreshold = 2;

        /// <summary>
        /// Matched against the combined name text of each candidate. A match skips the element
        /// unless the mode is PickSpecific.
        /// </summary>
        private static readonly Regex NameExclusions = new Regex(
            @"\bplate\b|\bpl\b|gusset|\bbolt\b|\bnut\b|\bwasher\b|\bstud\b|shear\s*tab|"
            + @"stiffener|\bclip\b|\bconnection\b|base\s*plate|cap\s*plate|\bshim\b|"
            + @"\banchor\b|\bweld\b|\bdeck\b|\bgrating\b|\bhandrail\b|\bguardrail\b|"
            + @"\bladder\b|\bkicker\b|\bsag\s*rod\b|\bgrid\b",
            RegexOptions.IgnoreCase | RegexOptions.Compiled);

        /// <summary>
        /// Generic Model candidates must match this, even when picked. Prefixes such as w, hss or c
        /// followed by a digit only count at the start of the text or after whitespace, so "W12X26"
        /// matches but "ROW1" does not.
        /// </summary>
        private static readonly Regex IfcMemberHints = new Regex(
            @"ifcbeam|ifccolumn|ifcmember|(^|\s)w\d|(^|\s)hss|(^|\s)hp\d|(^|\s)c\d|(^|\s)mc\d|"
            + @"(^|\s)l\d+x|(^|\s)wt\d|(^|\s)pipe|\bbeam\b|\bcolumn\b|\bbrace\b|\bjoist\b|\bgirder\b",
            RegexOptions.IgnoreCase | RegexOptions.Compiled);

        /// <summary>
        /// Stands in for unbounded Z in plan-view bounds.
        /// </summary>
        private const double VeryLarge = 1e9;

        /// <summary>
        /// Returns the host first and then every link instance whose document is loaded, with
        /// display names and stable keys used later to build member keys.
        /// </summary>
        public static List<FireproofingSource> CollectSources(Document host)
        {
            var sources = new List<FireproofingSource>();
            sources.Add(new FireproofingSource
            {
                Document = host,
                DisplayName = "Host model — " + SafeName(host),
                StableKey = "HOST"
            });

            // Links whose GetLinkDocument returns null, such as unloaded links, are left out of
            // the list.
            var links = new FilteredElementCollector(host).OfClass(typeof(RevitLinkInstance));
            foreach (Element element in links)
            {
                var link = element as RevitLinkInstance;
                if (link == null) continue;
                Document document = link.GetLinkDocument();
                if (document == null) continue;

                string instanceName = SafeElementName(link);
                string docName = SafeName(document);
                string path = SafePath(document);
                // A link counts as IFC when ".IFC" appears, ignoring case, anywhere in its
                // instance name, document title or path.
                bool ifc = (instanceName + " " + docName + " " + path)
                    .IndexOf(".IFC", StringComparison.OrdinalIgnoreCase) >= 0;
                // ToHost carries link coordinates into host coordinates for GetSolids. StableKey
                // comes from the link instance UniqueId and becomes the prefix of every member
                // SourceKey from this link.
                sources.Add(new FireproofingSource
                {
                    Document = document,
                    Link = link,
                    ToHost = link.GetTotalTransform(),
                    IsIfc = ifc,
                    StableKey = "LINK:" + SafeUniqueId(link),
                    DisplayName = "[" + (ifc ? "IFC" : "RVT") + "] "
                        + (string.IsNullOrEmpty(instanceName) ? docName : instanceName)
                });
            }

            // Entries with IsHost sort first. The rest are ordered by display name, ignoring case.
            sources.Sort(delegate(FireproofingSource a, FireproofingSource b)
            {
                if (a.IsHost) return b.IsHost ? 0 : -1;
                if (b.IsHost) return 1;
                return string.Compare(a.DisplayName, b.DisplayName, StringComparison.OrdinalIgnoreCase);
            });
            return sources;
        }

        /// <summary>
        /// Host levels for the optional level filter, ordered by elevation.
        /// </summary>
        public static List<string> CollectHostLevelNames(Document host)
        {
            // Collected with elevations first so that sorting is by height rather than by name.
            var levels = new List<Tuple<double, string>>();
            foreach (Element element in new FilteredElementCollector(host).OfClass(typeof(Level)))
            {
                var level = element as Level;
                if (level != null)
                {
                    levels.Add(Tuple.Create(level.Elevation, SafeElementName(level)));
                }
            }
            levels.Sort(delegate(Tuple<double, string> a, Tuple<double, string> b)
            {
                return a.Item1.CompareTo(b.Item1);
            });
            var names = new List<string>();
            foreach (Tuple<double, string> level in levels)
            {
                // Duplicate names are dropped, and the lowest-elevation occurrence keeps its place
                // in the list.
                if (!names.Contains(level.Item2)) names.Add(level.Item2);
            }
            return names;
        }

        /// <summary>
        /// Category guard for elements that may be fireproofed members.
        /// </summary>
        public static bool IsPotentialMember(Element element, bool includeGeneric)
        {
            // Only structural framing and columns qualify, plus generic models when includeGeneric
            // is set. Null elements and elements without a category return false.
            if (element == null || element.Category == null) return false;
            ElementId id = element.Category.Id;
            if (id.Equals(new ElementId(BuiltInCategory.OST_StructuralFraming))) return true;
            if (id.Equals(new ElementId(BuiltInCategory.OST_StructuralColumns))) return true;
            return includeGeneric && id.Equals(new ElementId(BuiltInCategory.OST_GenericModel));
        }

        /// <summary>
        /// Runs the candidate gates, builds the report and, unless DiagnosticOnly is set or nothing
        /// is in scope, creates and replaces DirectShapes. Counts are written to the returned
        /// result rather than thrown.
        /// </summary>
        public static FireproofingResult Run(Document host, View activeView, FireproofingOptions options)
        {
            var result = new FireproofingResult();
            // Invalid input yields a result with one failure and one report line, and nothing else
            // is touched.
            if (host == null || options == null || options.Source == null)
            {
                result.Failed++;
                result.Report.Add("No valid source model was selected.");
                return result;
            }

            var reasons = new Dictionary<string, int>();
            // Read once before anything is created, so shapes made during this run never appear in
            // the map. Keys may be SourceKey values ("source|uniqueId") or bare UniqueIds, and
            // RemainingOnly and replacement both check each form.
            var priorByKey = PriorShapes(host);
            var existingKeys = new HashSet<string>(priorByKey.Keys);
            // Stays null both when the limit is off and when the view has neither a section box
            // nor a crop box. BuildScopeReport reports the second case.
            var bounds = options.ActiveViewOnly ? ActiveViewBounds(activeView) : null;
            var candidates = CollectCandidates(options);
            result.Candidates = candidates.Count;

            var members = new List<FireproofingMember>();
            var levels = HostLevels(host);
            var filters = SplitFilter(options.ShapeFilter);
            foreach (Element element in candidates)
            {
                string id = IdKey(element.Id);
                // Selection is matched on the string form of the element id produced by IdKey, so
                // SelectedElementIds must hold those strings.
                if (options.SelectedElementIds != null && !options.SelectedElementIds.Contains(id))
                {
                    AddReason(reasons, "not selected");
                    continue;
                }

                string stableId = SafeUniqueId(element);
                string sourceKey = options.Source.StableKey + "|" + stableId;
                // In RemainingOnly mode, a member already covered under either key form is
                // skipped.
                if (options.MemberMode == FireproofingMemberMode.RemainingOnly
                    && (existingKeys.Contains(sourceKey) || existingKeys.Contains(stableId)))
                {
                    AddReason(reasons, "already has BrimeVo fireproofing");
                    continue;
                }

                string names = ElementNames(element, options.Source.Document);
                bool pickSpecific = options.MemberMode == FireproofingMemberMode.PickSpecific;
                // PickSpecific bypasses the name exclusions, the section filter and the geometry
                // gate. It does not bypass the Generic Model hint, axis, view, role or level
                // checks.
                if (!pickSpecific && NameExclusions.IsMatch(names))
                {
                    AddReason(reasons, "connection, plate, or non-member name");
                    continue;
                }

                bool generic = CategoryIs(element, BuiltInCategory.OST_GenericModel);
                if (generic && !IfcMemberHints.IsMatch(names))
                {
                    AddReason(reasons, "Generic Model has no IFC member identifier");
                    continue;
                }
                // An empty filter list matches everything.
                if (!pickSpecific && !MatchesAny(names, filters))
                {
                    AddReason(reasons, "section/name filter");
                    continue;
                }

                // Solids arrive already in host coordinates, so bounds, levels and created shapes
                // all share one space.
                List<Solid> solids = GetSolids(element, options.Source.ToHost);
                if (solids.Count == 0)
                {
                    AddReason(reasons, "no usable solid geometry");
                    continue;
                }
                // Sorting by descending volume makes solids[0] the largest solid. The axis comes
                // from that solid's longest straight edge.
                solids.Sort(delegate(Solid a, Solid b) { return b.Volume.CompareTo(a.Volume); });
                XYZ axis;
                double length;
                FindMemberAxis(solids[0], out axis, out length);
                List<XYZ> points = AllPoints(solids);

                string reason;
                // The gate measures against the member frame of the largest solid, while the
                // extents use the points of every solid.
                if (!pickSpecific && !PassesGeometryGate(solids[0], points, axis, out reason))
                {
                    AddReason(reasons, reason);
                    continue;
                }
                // Needed for picked members, which skip the gate that would otherwise reject a
                // missing axis or too few points.
                if (axis == null || points.Count < 4)
                {
                    AddReason(reasons, "could not determine member axis");
                    continue;
                }
                if (bounds != null && !bounds.Overlaps(points))
                {
                    AddReason(reasons, "outside active view");
                    continue;
                }

                string role = ClassifyRole(element, names, axis, solids.Count);
                if (!RoleIncluded(role, options))
                {
                    // The role name becomes part of the reason text, for example "beam disabled".
                    AddReason(reasons, role.ToLowerInvariant() + " disabled");
                    continue;
                }
                // The level comes from the member's top for beams and joists and from its bottom
                // otherwise, and it is compared with the filter ignoring case.
                string level = NearestLevel(points, role, levels);
                if (!string.IsNullOrEmpty(options.LevelFilter)
                    && !string.Equals(level, options.LevelFilter, StringComparison.OrdinalIgnoreCase))
                {
                    AddReason(reasons, "level filter");
                    continue;
                }

                members.Add(new FireproofingMember
                {
                    Element = element,
                    SourceKey = sourceKey,
                    Role = role,
                    Level = level,
                    Solids = solids,
                    Points = points,
                    Description = options.Source.DisplayName + " | " + IdKey(element.Id)
                        + " | " + BestTypeName(element, options.Source.Document)
                });
            }

            result.InScope = members.Count;
            // Every candidate that is not in scope was skipped by exactly one gate, so 40
            // candidates with 31 in scope report 9 skipped.
            result.Skipped = result.Candidates - result.InScope;
            BuildScopeReport(result, options, reasons, bounds != null);
            // Preview mode returns after the scope report and creates nothing.
            if (options.DiagnosticOnly || members.Count == 0)
            {
                return result;
            }

            // A null MaterialId falls back to InvalidElementId. The graphics style is always
            // InvalidElementId.
            var solidOptions = new SolidOptions(options.MaterialId ?? ElementId.InvalidElementId,
                ElementId.InvalidElementId);
            foreach (FireproofingMember member in members)
            {
                List<Solid> shapes;
                // A geometry exception fails only this member; the loop goes on with the next one.
                try { shapes = BuildFireproofing(member, options, solidOptions); }
                catch (Exception ex)
                {
                    result.Failed++;
                    result.Report.Add("FAILED | " + member.Description + " | " + ex.Message);
                    continue;
                }
                if (shapes.Count == 0)
                {
                    result.Failed++;
                    result.Report.Add("FAILED | " + member.Description + " | no valid coating solid could be created");
                    continue;
                }

                // One SubTransaction per member, so a failure rolls back only that member's new
                // shape and deletions.
                SubTransaction sub = new SubTransaction(host);
                try
                {
                    sub.Start();
                    // The new shape is created before any prior one is deleted. If creation
                    // throws, the old coating is left in place.
                    DirectShape created = CreateDirectShape(host, member, options, shapes);
                    int replaced = 0;
                    List<ElementId> priors;
                    // Replacement deletes shapes stored under the full SourceKey. The next block
                    // does the same for shapes stored under the bare UniqueId.
                    if (options.ReplacePrevious && priorByKey.TryGetValue(member.SourceKey, out priors))
                    {
                        foreach (ElementId oldId in priors)
                        {
                            // Keeps the shape just created from being deleted through the key
                            // lists.
                            if (!oldId.Equals(created.Id))
                            {
                                host.Delete(oldId);
                                replaced++;
                            }
                        }
                    }
                    string stableId = SafeUniqueId(member.Element);
                    if (options.ReplacePrevious && priorByKey.TryGetValue(stableId, out priors))
                    {
                        foreach (ElementId oldId in priors)
                        {
                            if (!oldId.Equals(created.Id))
                            {
                                host.Delete(oldId);
                                replaced++;
                            }
                        }
                    }
                    sub.Commit();
                    result.Created++;
                    result.Replaced += replaced;
                    result.ShapeParts += shapes.Count;
                }
                catch (Exception ex)
                {
                    // Rollback errors are ignored so the original exception message is the one
                    // reported.
                    try { sub.RollBack(); } catch { }
                    result.Failed++;
                    result.Report.Add("FAILED | " + member.Description + " | " + ex.Message);
                }
            }

            // A blank line separates the scope report from the creation summary.
            result.Report.Add(string.Empty);
            result.Report.Add("Created: " + result.Created + " DirectShape member(s), " + result.ShapeParts + " coating solid(s).");
            if (result.Replaced > 0) result.Report.Add("Replaced: " + result.Replaced + " prior BrimeVo shape(s).");
            if (result.Failed > 0) result.Report.Add("Failed: " + result.Failed + " member(s). See entries above.");
            return result;
        }

        /// <summary>
        /// Gathers element instances, not types, of the allowed categories from the source
        /// document. Generic Model is added only when IncludeIfcGenericModels is set.
        /// </summary>
        private static List<Element> CollectCandidates(FireproofingOptions options)
        {
            var categoryIds = new List<ElementId>();
            categoryIds.Add(new ElementId(BuiltInCategory.OST_StructuralFraming));
            categoryIds.Add(new ElementId(BuiltInCategory.OST_StructuralColumns));
            if (options.IncludeIfcGenericModels)
            {
                categoryIds.Add(new ElementId(BuiltInCategory.OST_GenericModel));
            }
            ElementMulticategoryFilter categories = new ElementMulticategoryFilter(categoryIds);

            var elements = new List<Element>();
            foreach (Element element in new FilteredElementCollector(options.Source.Document)
                .WhereElementIsNotElementType()
                .WherePasses(categories))
            {
                elements.Add(element);
            }
            return elements;
        }

        /// <summary>
        /// Reads Fine-detail, visible geometry. Any failure to read geometry yields an empty list,
        /// which Run reports as "no usable solid geometry".
        /// </summary>
        private static List<Solid> GetSolids(Element element, Transform toHost)
        {
            var geometryOptions = new Options();
            geometryOptions.ComputeReferences = false;
            geometryOptions.IncludeNonVisibleObjects = false;
            geometryOptions.DetailLevel = ViewDetailLevel.Fine;

            var solids = new List<Solid>();
            GeometryElement geometry;
            try { geometry = element.get_Geometry(geometryOptions); }
            catch { return solids; }
            if (geometry == null) return solids;

            HarvestGeometry(geometry, solids);

            // With a null or identity ToHost the harvested solids are returned as they are.
            // Otherwise each one is copied through the transform, and solids that fail to
            // transform are dropped.
            if (toHost != null && !toHost.IsIdentity)
            {
                var transformed = new List<Solid>();
                foreach (Solid solid in solids)
                {
                    try { transformed.Add(SolidUtils.CreateTransformed(solid, toHost)); }
                    catch { }
                }
                return transformed;
            }
            return solids;
        }

        /// <summary>
        /// Framing may expose direct solids; IFC links often expose geometry
        /// instances, which are searched recursively.
        /// </summary>
        private static void HarvestGeometry(GeometryElement geometry, List<Solid> solids)
        {
            // Solids and geometry instances are handled. Other objects, such as curves or meshes,
            // are ignored.
            foreach (GeometryObject gObject in geometry)
            {
                var solid = gObject as Solid;
                if (solid != null)
                {
                    try
                    {
                        // Empty or faceless solids and tiny solids are excluded here, so later
                        // code can assume every solid has faces.
                        if (solid.Volume > MinimumVolume && solid.Faces.Size > 0) solids.Add(solid);
                    }
                    catch { }
                    continue;
                }
                var instance = gObject as GeometryInstance;
                if (instance != null)
                {
                    // Instance geometry comes back in the owner's coordinates, so nested solids
                    // land in the element's own space before GetSolids applies ToHost.
                    try { HarvestGeometry(instance.GetInstanceGeometry(), solids); }
                    catch { }
                }
            }
        }

        /// <summary>
        /// Points from all solids together give the extents used for the gate, view overlap, levels
        /// and box coatings.
        /// </summary>
        private static List<XYZ> AllPoints(IList<Solid> solids)
        {
            var points = new List<XYZ>();
            foreach (Solid solid in solids) points.AddRange(SolidPoints(solid));
            return points;
        }

        /// <summary>
        /// Edge tessellation is preferred. Face triangulation at 0.2 is tried only when no edge
        /// produced a point.
        /// </summary>
        private static List<XYZ> SolidPoints(Solid solid)
        {
            var points = new List<XYZ>();
            foreach (Edge edge in solid.Edges)
            {
                try { points.AddRange(edge.Tessellate()); }
                catch { }
            }
            if (points.Count > 0) return points;

            foreach (Face face in solid.Faces)
            {
                try
                {
                    Mesh mesh = face.Triangulate(0.2);
                    for (int i = 0; i < mesh.Vertices.Count; i++) points.Add(mesh.Vertices[i]);
                }
                catch { }
            }
            return points;
        }

        /// <summary>
        /// The longest straight edge gives the axis and its length. The sign of the direction
        /// depends on that edge, and the axis stays null when the solid has no straight edges.
        /// </summary>
        private static void FindMemberAxis(Solid solid, out XYZ axis, out double length)
        {
            axis = null;
            length = 0;
            foreach (Edge edge in solid.Edges)
            {
                Line line;
                try { line = edge.AsCurve() as Line; }
                catch { continue; }
                if (line == null || line.Length <= length) continue;
                length = line.Length;
                axis = line.Direction.Normalize();
            }
        }

        /// <summary>
        /// Measures the member in its own frame: length along the axis and the two cross spans. It
        /// returns the first failing rule as the reason.
        /// </summary>
        private static bool PassesGeometryGate(Solid solid, IList<XYZ> points, XYZ axis, out string reason)
        {
            reason = string.Empty;
            if (axis == null || points == null || points.Count < 4)
            {
                reason = "no usable member axis";
                return false;
            }

            XYZ u, v;
            MemberFrame(solid, axis, out u, out v);
            double u0, u1, v0, v1, w0, w1;
            // u, v and axis coordinates of every point. The spans are max minus min in each
            // direction.
            Extents(points, axis, u, v, out u0, out u1, out v0, out v1, out w0, out w1);
            double memberLength = w1 - w0;
            double crossU = u1 - u0;
            double crossV = v1 - v0;
            double crossMax = Math.Max(crossU, crossV);
            if (memberLength < MinimumLengthFeet)
            {
                reason = "shorter than 24 inches";
                return false;
            }
            if (crossMax > MaximumCrossDimensionFeet)
            {
                reason = "cross section exceeds 48 inches";
                return false;
            }
            // A zero cross section skips the slenderness test rather than dividing by zero.
            if (crossMax > Epsilon && (memberLength / crossMax) < MinimumSlenderness)
            {
                reason = "geometry is not member-like/slender";
                return false;
            }
            return true;
        }

        /// <summary>
        /// Chooses box or contour coverage, builds the coating solids, then optionally subtracts
        /// the member. Only solids with volume above Epsilon are returned, so an empty list means
        /// nothing usable was made.
        /// </summary>
        private static List<Solid> BuildFireproofing(
            FireproofingMember member,
            FireproofingOptions options,
            SolidOptions solidOptions)
        {
            var result = new List<Solid>();
            // Assemblies get a world-based frame for boxes and keep end faces in contour mode.
            bool assembly = member.Solids.Count > AssemblySolidThreshold;

            // In Smart coverage, columns and joists get a box and other roles follow their contour.
            if (options.Coverage == FireproofingCoverage.BoxEnclosure
                || (options.Coverage == FireproofingCoverage.Smart
                    && (member.Role == "COLUMN" || member.Role == "JOIST")))
            {
                // The axis is taken from whichever solid has the longest straight edge, not
                // necessarily the largest solid.
                XYZ axis = LongestAxis(member.Solids);
                if (axis == null) return result;
                XYZ u, v;
                // Assemblies use a frame based on world Z. A single solid lines its box up with
                // its largest side face.
                if (assembly) WorldUpFrame(axis, out u, out v);
                else MemberFrame(member.Solids[0], axis, out u, out v);
                Solid box = BoxFromPoints(member.Points, axis, u, v,
                    options.ThicknessFeet, options.EndExtensionFeet, solidOptions);
                if (box != null) result.Add(box);
            }
            else
            {
                // Each solid gets its own contour shells. Solids without a straight edge are
                // skipped.
                foreach (Solid solid in member.Solids)
                {
                    XYZ axis;
                    double length;
                    FindMemberAxis(solid, out axis, out length);
                    if (axis == null) continue;
                    result.AddRange(BuildContour(solid, axis,
                        options.ThicknessFeet, options.EndExtensionFeet,
                        assembly, solidOptions));
                }
            }

            var final = new List<Solid>();
            foreach (Solid shell in result)
            {
                if (shell == null || shell.Volume <= Epsilon) continue;
                // The original shell is kept whenever every subtraction fails or empties it.
                Solid cut = options.SubtractMember ? SubtractMembers(shell, member.Solids) : shell;
                if (cut != null && cut.Volume > Epsilon) final.Add(cut);
            }
            return final;
        }

        /// <summary>
        /// Returns null when no solid has a straight edge. On equal lengths the first solid wins,
        /// because the comparison is strict.
        /// </summary>
        private static XYZ LongestAxis(IList<Solid> solids)
        {
            XYZ best = null;
            double bestLength = 0;
            foreach (Solid solid in solids)
            {
                XYZ axis;
                double length;
                FindMemberAxis(solid, out axis, out length);
                if (axis != null && length > bestLength)
                {
                    best = axis;
                    bestLength = length;
                }
            }
            return best;
        }

        /// <summary>
        /// Grows the member extents by thickness across the section and by endExtension along the
        /// axis. With u from -0.25 to 0.25, thickness 0.0625, w from 0 to 10 and extension 0.5, the
        /// box spans -0.3125 to 0.3125 and is extruded 11 ft from w = -0.5.
        /// </summary>
        private static Solid BoxFromPoints(
            IList<XYZ> points,
            XYZ axis,
            XYZ u,
            XYZ v,
            double thickness,
            double endExtension,
            SolidOptions options)
        {
            if (points == null || points.Count < 4) return null;
            double u0, u1, v0, v1, w0, w1;
            Extents(points, axis, u, v, out u0, out u1, out v0, out v1, out w0, out w1);
            u0 -= thickness; u1 += thickness;
            v0 -= thickness; v1 += thickness;
            w0 -= endExtension; w1 += endExtension;

            // Because u and v are perpendicular to the axis, scaling the axis by w0 and adding the
            // u and v offsets puts the rectangle in the plane at the start of the box.
            XYZ origin = axis.Multiply(w0);
            CurveLoop rectangle = RectangleLoop(origin, u, v, u0, u1, v0, v1);
            return Extrude(new List<CurveLoop>{rectangle}, axis, w1 - w0, options);
        }

        /// <summary>
        /// Builds a round jacket for pipe-like members. Otherwise it builds outward slabs from each
        /// planar face, falling back to one box when fewer than three side slabs are produced and
        /// the solid is prismatic.
        /// </summary>
        private static List<Solid> BuildContour(
            Solid member,
            XYZ axis,
            double thickness,
            double endExtension,
            bool includeEnds,
            SolidOptions options)
        {
            var shells = new List<Solid>();
            var points = SolidPoints(member);
            if (points.Count < 4) return shells;

            XYZ u, v;
            MemberFrame(member, axis, out u, out v);
            double u0, u1, v0, v1, w0, w1;
            Extents(points, axis, u, v, out u0, out u1, out v0, out v1, out w0, out w1);

            // Round HSS/pipe is the important case: a rectangular footprint around
            // its bounding box would become a visibly square coating jacket.
            foreach (Face face in member.Faces)
            {
                var cylinder = face as CylindricalFace;
                if (cylinder == null) continue;
                try
                {
                    XYZ cylinderAxis = cylinder.Axis.Normalize();
                    // Cylinders more than about 11.5 degrees off the member axis (|cos| of 0.98 or
                    // less) are ignored.
                    if (Math.Abs(cylinderAxis.DotProduct(axis)) <= 0.98) continue;
                    // The cylinder, with the other faces on the same axis line (a round section
                    // is often stored as two half faces), must make up more than half the
                    // member's surface. Small fillets or holes do not turn a shape into a pipe.
                    XYZ center = cylinder.Origin;
                    double roundArea = 0;
                    foreach (Face other in member.Faces)
                    {
                        var part = other as CylindricalFace;
                        if (part == null || Math.Abs(part.Axis.Normalize().DotProduct(cylinderAxis)) <= 0.98) continue;
                        XYZ apart = part.Origin.Subtract(center);
                        // Another cylinder counts as part of this round section only when its
                        // origin lies on this cylinder's axis line, to within 1e-6 ft.
                        if (apart.Subtract(cylinderAxis.Multiply(apart.DotProduct(cylinderAxis))).GetLength() <= 1e-6) roundArea += other.Area;
                    }
                    // The coaxial round faces must exceed half the surface. With 100 sq ft of
                    // surface, 80 sq ft of round faces qualifies and 40 does not.
                    if (roundArea <= 0.5 * member.SurfaceArea) continue;
                    double memberRadius = 0;
                    // The radius is the largest distance of any solid point from the axis line
                    // through the cylinder origin.
                    foreach (XYZ point in points)
                    {
                        XYZ radial = point.Subtract(center);
                        radial = radial.Subtract(axis.Multiply(radial.DotProduct(axis)));
                        memberRadius = Math.Max(memberRadius, radial.GetLength());
                    }
                    if (memberRadius <= Epsilon) continue;
                    // Removes the axial part of the centre and places the jacket start at w0 minus
                    // the end extension, so the jacket covers the whole length plus both
                    // extensions.
                    XYZ jacketStart = center.Subtract(axis.Multiply(center.DotProduct(axis)))
                        .Add(axis.Multiply(w0 - endExtension));
                    CurveLoop circle = CircleLoop(jacketStart, memberRadius + thickness, u, v);
                    Solid shell = Extrude(new List<CurveLoop>{circle}, axis,
                        (w1 - w0) + 2.0 * endExtension, options);
                    if (shell != null) shells.Add(shell);
                    // The first qualifying cylinder ends the search, and the planar path is not
                    // run.
                    return shells;
                }
                catch { }
            }

            int planarUsed = 0;
            foreach (Face face in member.Faces)
            {
                var planar = face as PlanarFace;
                if (planar == null) continue;
                XYZ normal = OutwardNormal(planar);
                // A face counts as an end when |cos| between its normal and the axis exceeds 0.15.
                bool isEnd = Math.Abs(normal.DotProduct(axis)) > 0.15;
                // End faces are skipped only when the member is not an assembly and there is no
                // positive end extension.
                if (isEnd && !includeEnds && Epsilon >= endExtension) continue;

                IList<CurveLoop> loops;
                try { loops = face.GetEdgesAsCurveLoops(); }
                catch { continue; }
                if (loops == null || loops.Count == 0) continue;

                // The outer loop is grown by thickness. If offsetting fails, a rectangle is used
                // instead, but only for nearly rectangular faces.
                CurveLoop offset = OffsetLoop(loops[0], thickness, normal, true);
                if (offset == null && FaceIsRectangular(planar, normal))
                {
                    offset = RectangleForFace(planar, normal, axis, thickness, endExtension);
                }
                if (offset == null) continue;

                var loopsForFace = new List<CurveLoop>();
                loopsForFace.Add(offset);
                // Inner loops are offset toward a smaller span. Ones that cannot be offset are
                // left out, so the slab has no hole there.
                for (int i = 1; i < loops.Count; i++)
                {
                    CurveLoop inner = OffsetLoop(loops[i], thickness, normal, false);
                    if (inner != null) loopsForFace.Add(inner);
                }
                // End slabs are at least as deep as the end extension, so the extension shows at
                // the member ends.
                double extrusion = isEnd ? Math.Max(thickness, endExtension) : thickness;
                Solid shell = Extrude(loopsForFace, normal, extrusion, options);
                if (shell != null)
                {
                    shells.Add(shell);
                    if (!isEnd) planarUsed++;
                }
            }

            // Three or more side slabs count as a complete contour. With fewer, all shells are
            // discarded, including end slabs.
            if (planarUsed >= 3) return shells;
            shells.Clear();
            if (!IsPrismatic(member, axis)) return shells;
            Solid box = BoxFromPoints(points, axis, u, v, thickness, endExtension, options);
            if (box != null) shells.Add(box);
            return shells;
        }

        /// <summary>
        /// Subtracts each member solid in turn from the running result. A difference that throws or
        /// leaves no volume keeps the previous result.
        /// </summary>
        private static Solid SubtractMembers(Solid coating, IList<Solid> members)
        {
            Solid current = coating;
            foreach (Solid member in members)
            {
                try
                {
                    Solid cut = BooleanOperationsUtils.ExecuteBooleanOperation(
                        current, member, BooleanOperationsType.Difference);
                    if (cut != null && cut.Volume > Epsilon) current = cut;
                }
                catch { }
            }
            return current;
        }

        /// <summary>
        /// Returns null for no loops, a non-positive distance, or any exception from the geometry
        /// API.
        /// </summary>
        private static Solid Extrude(
            IList<CurveLoop> loops,
            XYZ direction,
            double distance,
            SolidOptions options)
        {
            if (loops == null || loops.Count == 0 || distance <= Epsilon) return null;
            try
            {
                return GeometryCreationUtilities.CreateExtrusionGeometry(
                    loops, direction.Normalize(), distance, options);
            }
            catch { return null; }
        }

        /// <summary>
        /// Corners are placed in u, v order around the rectangle, and the four lines close the
        /// loop.
        /// </summary>
        private static CurveLoop RectangleLoop(
            XYZ origin,
            XYZ u,
            XYZ v,
            double u0,
            double u1,
            double v0,
            double v1)
        {
            XYZ p1 = origin.Add(u.Multiply(u0)).Add(v.Multiply(v0));
            XYZ p2 = origin.Add(u.Multiply(u1)).Add(v.Multiply(v0));
            XYZ p3 = origin.Add(u.Multiply(u1)).Add(v.Multiply(v1));
            XYZ p4 = origin.Add(u.Multiply(u0)).Add(v.Multiply(v1));
            var loop = new CurveLoop();
            loop.Append(Line.CreateBound(p1, p2));
            loop.Append(Line.CreateBound(p2, p3));
            loop.Append(Line.CreateBound(p3, p4));
            loop.Append(Line.CreateBound(p4, p1));
            return loop;
        }

        /// <summary>A closed circular contour in the pipe's local U/V plane.</summary>
        private static CurveLoop CircleLoop(XYZ center, double radius, XYZ u, XYZ v)
        {
            // The circle is added as two half arcs, 0 to π and π to 2π, that meet end to end and
            // close the loop.
            var loop = new CurveLoop();
            loop.Append(Arc.Create(center, radius, 0, Math.PI, u, v));
            loop.Append(Arc.Create(center, radius, Math.PI, Math.PI * 2.0, u, v));
            return loop;
        }

        /// <summary>
        /// Offsets the loop in its plane and keeps whichever of the two signed offsets grows (or
        /// shrinks) the bounding-rectangle area the most. It returns null if neither changes the
        /// area in the asked direction.
        /// </summary>
        private static CurveLoop OffsetLoop(CurveLoop loop, double distance, XYZ normal, bool grow)
        {
            XYZ u = PerpendicularTo(normal);
            XYZ v = normal.CrossProduct(u).Normalize();
            double original = LoopSpan(loop, u, v);
            if (original <= Epsilon) return null;
            CurveLoop best = null;
            // Starts at the extreme opposite of the goal, so the first valid candidate always
            // becomes best.
            double bestSpan = grow ? double.MinValue : double.MaxValue;

            // Offset direction is orientation-sensitive. Test both; keep the
            // offset that grows or shrinks the span as requested.
            foreach (double signed in new[] { distance, -distance })
            {
                CurveLoop candidate;
                try { candidate = CurveLoop.CreateViaOffset(loop, signed, normal); }
                catch { continue; }
                if (candidate == null) continue;
                double span = LoopSpan(candidate, u, v);
                if (span <= Epsilon) continue;
                if (grow && span > original && span > bestSpan)
                {
                    best = candidate;
                    bestSpan = span;
                }
                else if (!grow && span < original && span < bestSpan)
                {
                    best = candidate;
                    bestSpan = span;
                }
            }
            return best;
        }

        /// <summary>
        /// Builds an enlarged bounding rectangle for a face in its own plane. For a side face, u
        /// runs along the member and grows by endExtension; for an end cap both directions grow by
        /// thickness.
        /// </summary>
        private static CurveLoop RectangleForFace(
            PlanarFace face,
            XYZ normal,
            XYZ axis,
            double thickness,
            double endExtension)
        {
            IList<CurveLoop> loops = face.GetEdgesAsCurveLoops();
            if (loops == null || loops.Count == 0) return null;
            List<XYZ> points = LoopPoints(loops[0]);
            if (points.Count < 3) return null;

            bool endCap = Math.Abs(normal.DotProduct(axis)) > 0.15;
            XYZ u = endCap ? PerpendicularTo(normal) : axis;
            XYZ v = normal.CrossProduct(u).Normalize();
            double u0 = double.MaxValue, u1 = double.MinValue;
            double v0 = double.MaxValue, v1 = double.MinValue;
            foreach (XYZ point in points)
            {
                double a = point.DotProduct(u);
                double b = point.DotProduct(v);
                u0 = Math.Min(u0, a); u1 = Math.Max(u1, a);
                v0 = Math.Min(v0, b); v1 = Math.Max(v1, b);
            }
            double outwardGrowth = endCap ? thickness : endExtension;
            u0 -= outwardGrowth; u1 += outwardGrowth;
            v0 -= thickness; v1 += thickness;
            // Scaling the normal by a face point's distance along it puts the rectangle origin in
            // the face plane.
            return RectangleLoop(normal.Multiply(points[0].DotProduct(normal)), u, v, u0, u1, v0, v1);
        }

        /// <summary>
        /// A single-loop face is treated as rectangular when its area exceeds 90% of its bounding
        /// rectangle in the PerpendicularTo frame. An aligned 2×3 face gives 6/6 and passes; an L
        /// shape with area 4 in a 6 sq ft box gives 0.67 and fails.
        /// </summary>
        private static bool FaceIsRectangular(PlanarFace face, XYZ normal)
        {
            try
            {
                IList<CurveLoop> loops = face.GetEdgesAsCurveLoops();
                if (loops == null || loops.Count != 1) return false;
                XYZ u = PerpendicularTo(normal);
                XYZ v = normal.CrossProduct(u).Normalize();
                double span = LoopSpan(loops[0], u, v);
                return span > Epsilon && face.Area > 0.9 * span;
            }
            catch { return false; }
        }

        /// <summary>
        /// The solid is prismatic when it fills more than a quarter of its member-frame box. A 0.5
        /// cu ft solid in a 1 cu ft box passes; 0.2 cu ft fails.
        /// </summary>
        private static bool IsPrismatic(Solid solid, XYZ axis)
        {
            try
            {
                var points = SolidPoints(solid);
                XYZ u, v;
                MemberFrame(solid, axis, out u, out v);
                double u0, u1, v0, v1, w0, w1;
                Extents(points, axis, u, v, out u0, out u1, out v0, out v1, out w0, out w1);
                double boxVolume = (u1 - u0) * (v1 - v0) * (w1 - w0);
                return boxVolume > Epsilon && (solid.Volume / boxVolume) > 0.25;
            }
            catch { return false; }
        }

        /// <summary>
        /// Curves that fail to tessellate add no points.
        /// </summary>
        private static List<XYZ> LoopPoints(CurveLoop loop)
        {
            var points = new List<XYZ>();
            foreach (Curve curve in loop)
            {
                try { points.AddRange(curve.Tessellate()); }
                catch { }
            }
            return points;
        }

        /// <summary>
        /// Returns the bounding-rectangle area in the given u, v frame, or 0 when the loop produced
        /// fewer than three points.
        /// </summary>
        private static double LoopSpan(CurveLoop loop, XYZ u, XYZ v)
        {
            var points = LoopPoints(loop);
            if (points.Count < 3) return 0;
            double u0 = double.MaxValue, u1 = double.MinValue;
            double v0 = double.MaxValue, v1 = double.MinValue;
            foreach (XYZ point in points)
            {
                double a = point.DotProduct(u);
                double b = point.DotProduct(v);
                u0 = Math.Min(u0, a); u1 = Math.Max(u1, a);
                v0 = Math.Min(v0, b); v1 = Math.Max(v1, b);
            }
            return (u1 - u0) * (v1 - v0);
        }

        /// <summary>
        /// Flips FaceNormal when the face orientation does not match its surface, so slabs extrude
        /// away from the material.
        /// </summary>
        private static XYZ OutwardNormal(PlanarFace face)
        {
            XYZ normal = face.FaceNormal;
            try
            {
                if (!face.OrientationMatchesSurfaceOrientation) normal = normal.Negate();
            }
            catch { }
            return normal.Normalize();
        }

        /// <summary>
        /// Crossing with Z, or with X when the vector is within about 25 degrees of Z, keeps the
        /// cross product away from zero length.
        /// </summary>
        private static XYZ PerpendicularTo(XYZ vector)
        {
            XYZ helper = Math.Abs(vector.DotProduct(XYZ.BasisZ)) > 0.9 ? XYZ.BasisX : XYZ.BasisZ;
            return vector.CrossProduct(helper).Normalize();
        }

        /// <summary>
        /// Lines u up with the normal of the largest planar face lying almost along the axis (|cos|
        /// under 0.08), such as a flange or web. Without such a face, u is any perpendicular.
        /// </summary>
        private static void MemberFrame(Solid solid, XYZ axis, out XYZ u, out XYZ v)
        {
            double area = 0;
            XYZ preferred = null;
            foreach (Face face in solid.Faces)
            {
                var planar = face as PlanarFace;
                if (planar == null) continue;
                XYZ normal;
                try { normal = planar.FaceNormal; }
                catch { continue; }
                if (Math.Abs(normal.DotProduct(axis)) < 0.08 && planar.Area > area)
                {
                    area = planar.Area;
                    preferred = normal;
                }
            }
            u = preferred == null ? PerpendicularTo(axis) : preferred.Normalize();
            v = axis.CrossProduct(u).Normalize();
            u = v.CrossProduct(axis).Normalize();  // orthonormal member-local frame
        }

        /// <summary>
        /// Near-vertical axes (|cos| above 0.95) use world X and Y. Otherwise u is horizontal,
        /// crossing the axis with Z, and v completes the frame.
        /// </summary>
        private static void WorldUpFrame(XYZ axis, out XYZ u, out XYZ v)
        {
            if (Math.Abs(axis.DotProduct(XYZ.BasisZ)) > 0.95)
            {
                u = XYZ.BasisX;
                v = XYZ.BasisY;
                return;
            }
            u = axis.CrossProduct(XYZ.BasisZ).Normalize();
            v = axis.CrossProduct(u).Normalize();
            u = v.CrossProduct(axis).Normalize();
        }

        /// <summary>
        /// With no points the mins stay at MaxValue and the maxes at MinValue. Callers check the
        /// point count first.
        /// </summary>
        private static void Extents(
            IList<XYZ> points,
            XYZ axis,
            XYZ u,
            XYZ v,
            out double u0,
            out double u1,
            out double v0,
            out double v1,
            out double w0,
            out double w1)
        {
            u0 = v0 = w0 = double.MaxValue;
            u1 = v1 = w1 = double.MinValue;
            foreach (XYZ point in points)
            {
                double a = point.DotProduct(u);
                double b = point.DotProduct(v);
                double c = point.DotProduct(axis);
                u0 = Math.Min(u0, a); u1 = Math.Max(u1, a);
                v0 = Math.Min(v0, b); v1 = Math.Max(v1, b);
                w0 = Math.Min(w0, c); w1 = Math.Max(w1, c);
            }
        }

        /// <summary>
        /// Creates the Generic Model DirectShape, tags it with ApplicationId and the member
        /// SourceKey so PriorShapes can find it later, and fills name and parameters.
        /// </summary>
        private static DirectShape CreateDirectShape(
            Document host,
            FireproofingMember member,
            FireproofingOptions options,
            IList<Solid> shapes)
        {
            var ds = DirectShape.CreateElement(host,
                new ElementId(BuiltInCategory.OST_GenericModel));
            ds.ApplicationId = ApplicationId;
            ds.ApplicationDataId = member.SourceKey;
            var geometry = new List<GeometryObject>();
            foreach (Solid shell in shapes) geometry.Add(shell);
            ds.SetShape(geometry);
            // With a 1/6 ft thickness and the role BEAM, the name becomes "BrimeVo FP Beam 2 in".
            // Any exception while setting the name is ignored.
            try { ds.Name = "BrimeVo FP " + TitleCase(member.Role) + " " + FormatInches(options.ThicknessFeet); }
            catch { }
            // Each parameter is written only if it exists on the shape, is writable and holds the
            // right storage type; otherwise nothing happens.
            SetTextParameter(ds, "Comments",
                "BRIMEVO FIREPROOFING | " + member.Role + " | "
                + FormatInches(options.ThicknessFeet) + " | " + member.Level + " | "
                + member.Description);
            SetTextParameter(ds, "FP_Source", member.Description);
            SetTextParameter(ds, "FP_Role", TitleCase(member.Role));
            SetTextParameter(ds, "FP_Level", member.Level);
            SetLengthOrNumberParameter(ds, "FP_Thickness", options.ThicknessFeet);
            return ds;
        }

        /// <summary>
        /// Existing fireproofing DirectShapes in the host, grouped by their
        /// application data key.
        /// </summary>
        private static Dictionary<string, List<ElementId>> PriorShapes(Document host)
        {
            // Shapes with an empty ApplicationDataId, or with another application id, are ignored.
            // A key can gather several ids.
            var priorByKey = new Dictionary<string, List<ElementId>>();
            foreach (Element element in new FilteredElementCollector(host)
                .OfClass(typeof(DirectShape))
                .WhereElementIsNotElementType())
            {
                var ds = element as DirectShape;
                if (ds == null) continue;
                string app;
                string key;
                try
                {
                    app = ds.ApplicationId ?? string.Empty;
                    key = ds.ApplicationDataId ?? string.Empty;
                }
                catch { continue; }
                if (app != ApplicationId && app != LegacyApplicationId) continue;
                if (string.IsNullOrEmpty(key)) continue;
                List<ElementId> ids;
                if (!priorByKey.TryGetValue(key, out ids))
                {
                    ids = new List<ElementId>();
                    priorByKey[key] = ids;
                }
                ids.Add(ds.Id);
            }
            return priorByKey;
        }

        /// <summary>
        /// Writes a string only to an existing, writable string parameter, and turns a null value
        /// into an empty string. All errors are ignored.
        /// </summary>
        private static void SetTextParameter(Element element, string name, string value)
        {
            try
            {
                Parameter p = element.LookupParameter(name);
                if (p != null && !p.IsReadOnly && p.StorageType == StorageType.String)
                {
                    p.Set(value ?? string.Empty);
                }
            }
            catch { }
        }

        /// <summary>
        /// The value is stored as raw feet, Revit's internal length unit, in any writable double
        /// parameter of that name.
        /// </summary>
        private static void SetLengthOrNumberParameter(Element element, string name, double feet)
        {
            try
            {
                Parameter p = element.LookupParameter(name);
                if (p == null || p.IsReadOnly || p.StorageType != StorageType.Double) return;
                p.Set(feet);
            }
            catch { }
        }

        /// <summary>
        /// Active 3D section box or view crop box, transformed to model
        /// coordinates. Returns null when the view has neither.
        /// </summary>
        private static FireproofingBounds ActiveViewBounds(View view)
        {
            // For a 3D view an active section box is used in preference to the crop box.
            if (view == null) return null;
            BoundingBoxXYZ box = null;
            try
            {
                var view3d = view as View3D;
                if (view3d != null && view3d.IsSectionBoxActive) box = view3d.GetSectionBox();
                else if (view.CropBoxActive) box = view.CropBox;
            }
            catch { return null; }
            if (box == null) return null;

            var points = new List<XYZ>();
            // All eight corners pass through the box transform, so a rotated box still yields
            // axis-aligned model bounds that contain it.
            double[] xs = { box.Min.X, box.Max.X };
            double[] ys = { box.Min.Y, box.Max.Y };
            double[] zs = { box.Min.Z, box.Max.Z };
            foreach (double x in xs)
                foreach (double y in ys)
                    foreach (double z in zs)
                        points.Add(box.Transform.OfPoint(new XYZ(x, y, z)));

            var bounds = BoundsFromPoints(points);
            if (view is ViewPlan)
            {
                // A plan crop limits XY only.
                bounds.MinZ = -VeryLarge;
                bounds.MaxZ = VeryLarge;
            }
            return bounds;
        }

        /// <summary>
        /// Axis-aligned min and max of the given points. With no points the bounds stay inverted.
        /// </summary>
        private static FireproofingBounds BoundsFromPoints(IList<XYZ> points)
        {
            var bounds = new FireproofingBounds();
            bounds.MinX = bounds.MinY = bounds.MinZ = double.MaxValue;
            bounds.MaxX = bounds.MaxY = bounds.MaxZ = double.MinValue;
            foreach (XYZ p in points)
            {
                bounds.MinX = Math.Min(bounds.MinX, p.X); bounds.MaxX = Math.Max(bounds.MaxX, p.X);
                bounds.MinY = Math.Min(bounds.MinY, p.Y); bounds.MaxY = Math.Max(bounds.MaxY, p.Y);
                bounds.MinZ = Math.Min(bounds.MinZ, p.Z); bounds.MaxZ = Math.Max(bounds.MaxZ, p.Z);
            }
            return bounds;
        }

        /// <summary>
        /// Same collection and sort as CollectHostLevelNames, but it keeps elevations and duplicate
        /// names for the nearest-level search.
        /// </summary>
        private static List<Tuple<double, string>> HostLevels(Document host)
        {
            var levels = new List<Tuple<double, string>>();
            foreach (Element element in new FilteredElementCollector(host).OfClass(typeof(Level)))
            {
                var level = element as Level;
                if (level == null) continue;
                levels.Add(Tuple.Create(level.Elevation, SafeElementName(level)));
            }
            levels.Sort(delegate(Tuple<double, string> a, Tuple<double, string> b)
            {
                return a.Item1.CompareTo(b.Item1);
            });
            return levels;
        }

        /// <summary>
        /// Beams and joists are measured at their highest Z and other roles at their lowest. A beam
        /// top at 12.1 ft with levels at 0 and 12 ft picks the 12 ft level, and a tie keeps the
        /// lower level because the comparison is strict.
        /// </summary>
        private static string NearestLevel(IList<XYZ> points, string role, IList<Tuple<double, string>> levels)
        {
            if (points == null || points.Count == 0 || levels.Count == 0) return string.Empty;
            double reference = role == "BEAM" || role == "JOIST"
                ? double.MinValue : double.MaxValue;
            foreach (XYZ p in points)
            {
                if (role == "BEAM" || role == "JOIST") reference = Math.Max(reference, p.Z);
                else reference = Math.Min(reference, p.Z);
            }
            string best = string.Empty;
            double bestDelta = double.MaxValue;
            foreach (Tuple<double, string> level in levels)
            {
                double delta = Math.Abs(level.Item1 - reference);
                if (delta < bestDelta)
                {
                    bestDelta = delta;
                    best = level.Item2;
                }
            }
            return best;
        }

        /// <summary>
        /// The checks run in a fixed order: joist names or assemblies, column category, structural
        /// type, column names, brace names, then a near-vertical axis. Anything left over is a
        /// beam.
        /// </summary>
        private static string ClassifyRole(Element element, string names, XYZ axis, int solidCount)
        {
            if (Regex.IsMatch(names, @"joist|open\s*web|\bk-?series\b", RegexOptions.IgnoreCase)
                || solidCount > AssemblySolidThreshold)
            {
                return "JOIST";
            }
            if (CategoryIs(element, BuiltInCategory.OST_StructuralColumns)) return "COLUMN";

            var family = element as FamilyInstance;
            if (family != null)
            {
                if (family.StructuralType == StructuralType.Brace) return "BRACE";
                if (family.StructuralType == StructuralType.Column) return "COLUMN";
            }
            if (Regex.IsMatch(names, @"\bcolumn\b|\bcol\b|\bpost\b", RegexOptions.IgnoreCase)) return "COLUMN";
            if (Regex.IsMatch(names, @"\bbrace\b|\bkicker\b|\bdiag", RegexOptions.IgnoreCase)) return "BRACE";
            // An axis within about 25 degrees of vertical (|cos| above 0.9) makes a column.
            if (axis != null && Math.Abs(axis.DotProduct(XYZ.BasisZ)) > 0.9) return "COLUMN";
            return "BEAM";
        }

        /// <summary>
        /// Any role other than COLUMN, BRACE or JOIST is governed by IncludeBeams.
        /// </summary>
        private static bool RoleIncluded(string role, FireproofingOptions options)
        {
            if (role == "COLUMN") return options.IncludeColumns;
            if (role == "BRACE") return options.IncludeBraces;
            if (role == "JOIST") return options.IncludeJoists;
            return options.IncludeBeams;
        }

        /// <summary>
        /// Joins family and type names, the element name and any non-empty string IFC parameters
        /// into one space-separated text for the name regexes and the section filter.
        /// </summary>
        private static string ElementNames(Element element, Document source)
        {
            var text = new StringBuilder();
            var family = element as FamilyInstance;
            if (family != null)
            {
                try { text.Append(family.Symbol.Family.Name).Append(' '); } catch { }
                try { text.Append(family.Symbol.Name).Append(' '); } catch { }
            }
            else
            {
                try
                {
                    Element type = source.GetElement(element.GetTypeId());
                    if (type != null) text.Append(SafeElementName(type)).Append(' ');
                    var familyType = type as ElementType;
                    if (familyType != null) text.Append(familyType.FamilyName).Append(' ');
                }
                catch { }
            }
            text.Append(SafeElementName(element)).Append(' ');

            // Imported/generic IFC records frequently keep the only useful
            // shape identifier in IFC properties instead of Type Name.
            string[] parameterNames = {
                "IfcName", "IfcObjectType", "IfcType", "IfcExportAs",
                "IfcElementType", "Export Type to IFC", "ObjectTypeOverride"
            };
            foreach (string parameterName in parameterNames)
            {
                try
                {
                    Parameter p = element.LookupParameter(parameterName);
                    if (p != null && p.HasValue && p.StorageType == StorageType.String)
                    {
                        string value = p.AsString();
                        if (!string.IsNullOrEmpty(value)) text.Append(value).Append(' ');
                    }
                }
                catch { }
            }
            return text.ToString().Trim();
        }

        /// <summary>
        /// For family instances, returns "Family : Type"; otherwise the type element's name,
        /// falling back to the element's own name.
        /// </summary>
        private static string BestTypeName(Element element, Document source)
        {
            var family = element as FamilyInstance;
            if (family != null)
            {
                try { return family.Symbol.Family.Name + " : " + family.Symbol.Name; }
                catch { }
            }
            try
            {
                Element type = source.GetElement(element.GetTypeId());
                if (type != null) return SafeElementName(type);
            }
            catch { }
            return SafeElementName(element);
        }

        /// <summary>
        /// Splits on commas, semicolons and line breaks and drops blanks. "W12, HSS;pipe" gives
        /// three terms.
        /// </summary>
        private static List<string> SplitFilter(string value)
        {
            var terms = new List<string>();
            if (string.IsNullOrEmpty(value)) return terms;
            foreach (string item in Regex.Split(value, @"[,;\r\n]+"))
            {
                string trimmed = item.Trim();
                if (trimmed.Length > 0) terms.Add(trimmed);
            }
            return terms;
        }

        /// <summary>
        /// Case-insensitive substring match, so "W12" matches "W12X26".
        /// </summary>
        private static bool MatchesAny(string value, IList<string> filters)
        {
            if (filters == null || filters.Count == 0) return true;
            foreach (string filter in filters)
            {
                if (value.IndexOf(filter, StringComparison.OrdinalIgnoreCase) >= 0) return true;
            }
            return false;
        }

        /// <summary>
        /// Writes the option summary, the candidate and in-scope counts, and the skip reasons
        /// sorted alphabetically, ignoring case.
        /// </summary>
        private static void BuildScopeReport(
            FireproofingResult result,
            FireproofingOptions options,
            Dictionary<string, int> reasons,
            bool activeViewLimitApplied)
        {
            result.Report.Add("Source: " + options.Source.DisplayName);
            result.Report.Add("Mode: " + ModeLabel(options.MemberMode)
                + (options.DiagnosticOnly ? " — PREVIEW ONLY" : string.Empty));
            result.Report.Add("Thickness: " + FormatInches(options.ThicknessFeet));
            result.Report.Add("Coverage: " + CoverageLabel(options.Coverage));
            result.Report.Add("Active-view limit: " + (options.ActiveViewOnly ? "on" : "off"));
            if (options.ActiveViewOnly && !activeViewLimitApplied)
            {
                result.Report.Add("  The active view has no usable crop/section box; whole-model scope was used.");
            }
            result.Report.Add("Section/name filter: " + (string.IsNullOrWhiteSpace(options.ShapeFilter)
                ? "all" : options.ShapeFilter));
            result.Report.Add("Level filter: " + (string.IsNullOrWhiteSpace(options.LevelFilter)
                ? "all" : options.LevelFilter));
            result.Report.Add(string.Empty);
            result.Report.Add(result.Candidates + " candidate element(s); "
                + result.InScope + " member(s) in scope.");
            if (reasons.Count > 0)
            {
                result.Report.Add(string.Empty);
                result.Report.Add("Skipped:");
                var keys = new List<string>(reasons.Keys);
                keys.Sort(StringComparer.OrdinalIgnoreCase);
                // Lines read like "  3 — level filter", count first.
                foreach (string key in keys) result.Report.Add("  " + reasons[key] + " — " + key);
            }
        }

        /// <summary>
        /// TryGetValue leaves 0 for a new reason, so its first call stores 1.
        /// </summary>
        private static void AddReason(Dictionary<string, int> reasons, string reason)
        {
            int current;
            reasons.TryGetValue(reason, out current);
            reasons[reason] = current + 1;
        }

        private static string ModeLabel(FireproofingMemberMode mode)
        {
            if (mode == FireproofingMemberMode.PickSpecific) return "picked members";
            if (mode == FireproofingMemberMode.RemainingOnly) return "remaining members";
            return "all matching members";
        }

        private static string CoverageLabel(FireproofingCoverage coverage)
        {
            if (coverage == FireproofingCoverage.BoxEnclosure) return "box enclosure";
            if (coverage == FireproofingCoverage.FollowProfile) return "follow member profile";
            return "smart by member type";
        }

        /// <summary>
        /// Rounded to three decimals: 0.125 ft shows as "1.5 in".
        /// </summary>
        private static string FormatInches(double feet)
        {
            return Math.Round(feet * 12.0, 3) + " in";
        }

        /// <summary>
        /// "COLUMN" becomes "Column".
        /// </summary>
        private static string TitleCase(string value)
        {
            if (string.IsNullOrEmpty(value)) return string.Empty;
            return char.ToUpperInvariant(value[0]) + value.Substring(1).ToLowerInvariant();
        }

        private static bool CategoryIs(Element element, BuiltInCategory category)
        {
            return element != null && element.Category != null
                && element.Category.Id.Equals(new ElementId(category));
        }

        /// <summary>
        /// A null id gives an empty string, which matches no selection entry.
        /// </summary>
        public static string IdKey(ElementId id)
        {
            return id != null ? id.ToString() : string.Empty;
        }

        /// <summary>
        /// Falls back to the element id text when UniqueId is null or throws.
        /// </summary>
        private static string SafeUniqueId(Element element)
        {
            try { return element.UniqueId ?? IdKey(element.Id); }
            catch { return IdKey(element.Id); }
        }

        /// <summary>
        /// Any exception or null name becomes an empty string, so callers can concatenate freely.
        /// </summary>
        private static string SafeElementName(Element element)
        {
            try { return element != null ? (element.Name ?? string.Empty) : string.Empty; }
            catch { return string.Empty; }
        }

        /// <summary>
        /// Same empty-string fallback for the document title.
        /// </summary>
        private static string SafeName(Document document)
        {
            try { return document != null ? (document.Title ?? string.Empty) : string.Empty; }
            catch { return string.Empty; }
        }

        /// <summary>
        /// Same empty-string fallback for the document path, which the IFC detection in
        /// CollectSources reads.
        /// </summary>
        private static string SafePath(Document document)
        {
            try { return document != null ? (document.PathName ?? string.Empty) : string.Empty; }
            catch { return string.Empty; }
        }
    }
}
