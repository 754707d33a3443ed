/*
 * Collects door sources (the host plus each loaded link), lists their door types and level names,
 * and creates king-stud solids beside the chosen doorways. Run filters candidate doors through
 * selection, IFC-name, prior-shape, type, wall, level, view and geometry checks, converting the
 * survivors into host-space records. For each record it resolves the opening centre and width, the
 * stud depth and depth offset, and the vertical extent. It then extrudes stud rectangles on both
 * sides and stores them as one DirectShape per door, each in its own SubTransaction, which Revit
 * only allows inside an open Transaction on the host. Every shape is tagged with ApplicationId and
 * a key made of the source key and the door UniqueId. PriorShapes reads those tags back so later
 * runs can skip or replace earlier sets.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using System.Text;
using System.Text.RegularExpressions;
using Autodesk.Revit.DB;

namespace BrimeVo.Core
{
    /// <summary>
    /// Creates king-stud solids beside the door openings of the host model or one of its
    /// loaded links, one SubTransaction per door. Only DirectShapes tagged with this
    /// application id are replaced on rerun.
    /// </summary>
    public static class KingStudService
    {
        /// <summary>
        /// Written to each created DirectShape. PriorShapes groups only shapes whose ApplicationId
        /// equals this exact string, so changing it hides earlier runs from replacement and from
        /// RemainingOnly skipping.
        /// </summary>
        public const string ApplicationId = "BrimeVo.KingStuds";
        /// <summary>
        /// Leading token of the Comments text that CreateShape writes, followed by the door's
        /// source key and description, separated by " | ".
        /// </summary>
        public const string CommentTag = "BRIMEVO_KING_STUD";
        /// <summary>
        /// Threshold below which lengths, vector magnitudes, volumes and parameter values are
        /// treated as zero or unusable.
        /// </summary>
        private const double Epsilon = 1.0e-8;
        /// <summary>
        /// Z bound used for plan views so that the view-bounds test never rejects a door by height
        /// there.
        /// </summary>
        private const double VeryLarge = 1.0e9;

        /// <summary>
        /// Tested against a door type label in CollectDoorTypes. A match only marks the type as not
        /// recommended and unticked by default; the type still appears in the list.
        /// </summary>
        private static readonly Regex NonDoorTypeNames = new Regex(
            "roof\\s*hatch|\\bhatch\\b|access\\s*(panel|door)|toilet\\s*partition|bath(room)?\\s*stall|\\bstall\\b|shower|cabinet|casework|\\bgate\\b|overhead|coiling|revolving|equipment|crawl\\s*space",
            RegexOptions.IgnoreCase | RegexOptions.Compiled);

        /// <summary>
        /// Tested case-insensitively against core material names, or failing those against wall and
        /// wall-type names. A match rejects the wall in the default wall mode. Word boundaries
        /// matter here: "Blocking" does not match \bblock\b.
        /// </summary>
        private static readonly Regex MasonryWallNames = new Regex(
            "\\bcmu\\b|concrete\\s*masonry|\\bmasonry\\b|\\bbrick\\b|\\bblock\\b|\\bconcrete\\b|\\bprecast\\b|\\btilt[- ]?up\\b|\\bcurtain\\b|\\bglass\\b",
            RegexOptions.IgnoreCase | RegexOptions.Compiled);

        /// <summary>
        /// A Generic Model element is only treated as a door when its combined names and IFC text
        /// parameters match this. "opening" has no word boundaries, so any name containing it
        /// matches.
        /// </summary>
        private static readonly Regex IfcDoorHints = new Regex(
            "ifcdoor|\\bdoor\\b|doorway|opening",
            RegexOptions.IgnoreCase | RegexOptions.Compiled);

        /// <summary>
        /// Returns the host first, then one entry per link instance whose document is loaded. Two
        /// instances of the same linked file become separate sources, because each StableKey is
        /// built from the link instance's own UniqueId and each carries its own transform.
        /// </summary>
        public static List<KingStudSource> CollectSources(Document host)
        {
            List<KingStudSource> sources = new List<KingStudSource>();
            KingStudSource hostSource = new KingStudSource();
            hostSource.Document = host;
            hostSource.DisplayName = "Host model — " + SafeDocumentName(host);
            sources.Add(hostSource);

            foreach (Element element in new FilteredElementCollector(host).OfClass(typeof(RevitLinkInstance)))
            {
                RevitLinkInstance link = element as RevitLinkInstance;
                if (link == null)
                {
                    continue;
                }

                Document linked;
                try
                {
                    // An unloaded link gives a null document, and an exception from the call also
                    // just skips that link instead of aborting the whole list.
                    linked = link.GetLinkDocument();
                }
                catch
                {
                    continue;
                }
                if (linked == null)
                {
                    continue;
                }

                // Name, title and path are joined so that ".ifc" appearing in any of them, in any
                // letter case, marks the source as IFC.
                string info = (SafeName(link) + " " + SafeDocumentName(linked) + " " + SafePath(linked));
                bool isIfc = info.IndexOf(".IFC", StringComparison.OrdinalIgnoreCase) >= 0;
                KingStudSource source = new KingStudSource();
                source.Document = linked;
                source.Link = link;
                // Maps link coordinates into host coordinates. Run applies it to every point and
                // vector read from this source before building geometry.
                source.ToHost = link.GetTotalTransform();
                source.StableKey = "LINK:" + SafeUniqueId(link);
                source.IsIfc = isIfc;
                source.DisplayName = "[" + (isIfc ? "IFC" : "RVT") + "] " + SafeName(link) + "  (instance " + link.Id + ")";
                sources.Add(source);
            }

            // Entries whose IsHost is true sort ahead of every other entry; the rest are ordered
            // by display name, ignoring case.
            sources.Sort(delegate(KingStudSource a, KingStudSource b)
            {
                if (a.IsHost) return b.IsHost ? 0 : -1;
                if (b.IsHost) return 1;
                return String.Compare(a.DisplayName, b.DisplayName, StringComparison.OrdinalIgnoreCase);
            });
            return sources;
        }

        /// <summary>
        /// Groups the source's candidate doors by type key and counts the instances of each type. A
        /// null source or document gives an empty list. Generic Models without an IFC door hint are
        /// dropped with the same test Run applies, so the counts match what Run will consider.
        /// </summary>
        public static List<KingStudDoorType> CollectDoorTypes(KingStudSource source, bool includeIfcGenericDoors)
        {
            Dictionary<string, KingStudDoorType> types = new Dictionary<string, KingStudDoorType>();
            if (source == null || source.Document == null)
            {
                return new List<KingStudDoorType>();
            }

            foreach (Element door in CollectCandidates(source.Document, includeIfcGenericDoors))
            {
                if (IsGeneric(door) && !IfcDoorHints.IsMatch(ElementNames(door, source.Document)))
                {
                    continue;
                }
                // The key is the type's UniqueId, so two types that share a label but come from
                // different families stay separate entries.
                string key = TypeKey(door, source.Document);
                KingStudDoorType type;
                if (!types.TryGetValue(key, out type))
                {
                    // The label and the recommendation are taken from the first instance seen of
                    // each type; later instances only raise Count.
                    string label = TypeLabel(door, source.Document);
                    type = new KingStudDoorType();
                    type.Key = key;
                    type.DisplayName = label;
                    // Recommended types start ticked. The keys the user leaves ticked reach Run as
                    // IncludedTypeKeys.
                    type.Recommended = !NonDoorTypeNames.IsMatch(label);
                    type.Ticked = type.Recommended;
                    types[key] = type;
                }
                ++type.Count;
            }

            List<KingStudDoorType> result = new List<KingStudDoorType>(types.Values);
            result.Sort(delegate(KingStudDoorType a, KingStudDoorType b)
            {
                return String.Compare(a.DisplayName, b.DisplayName, StringComparison.OrdinalIgnoreCase);
            });
            return result;
        }

        /// <summary>
        /// Returns level names ordered by project elevation, lowest first, each name listed once at
        /// the position of its lowest level. Run compares DoorLevel against the chosen name,
        /// ignoring case.
        /// </summary>
        public static List<string> CollectLevelNames(KingStudSource source)
        {
            List<Tuple<double, string>> levels = new List<Tuple<double, string>>();
            if (source == null || source.Document == null)
            {
                return new List<string>();
            }
            foreach (Element element in new FilteredElementCollector(source.Document).OfClass(typeof(Level)))
            {
                Level level = element as Level;
                if (level != null)
                {
                    levels.Add(Tuple.Create(LevelProjectElevation(level), SafeName(level)));
                }
            }
            // The sort compares elevation only, so the relative order of levels at equal elevation
            // is not defined by this comparison.
            levels.Sort(delegate(Tuple<double, string> a, Tuple<double, string> b) { return a.Item1.CompareTo(b.Item1); });
            List<string> names = new List<string>();
            foreach (Tuple<double, string> level in levels)
            {
                // List.Contains compares with exact case, so "Level 1" and "LEVEL 1" would both be
                // listed.
                if (!names.Contains(level.Item2))
                {
                    names.Add(level.Item2);
                }
            }
            return names;
        }

        /// <summary>
        /// Elements without a category are rejected. Every Doors-category element qualifies. A
        /// Generic Model qualifies only when the IFC option is on and its names match IfcDoorHints.
        /// </summary>
        public static bool IsPotentialDoor(Element element, bool includeIfcGenericDoors)
        {
            if (element == null || element.Category == null)
            {
                return false;
            }
            if (CategoryIs(element, BuiltInCategory.OST_Doors))
            {
                return true;
            }
            return includeIfcGenericDoors && IsGeneric(element) && IfcDoorHints.IsMatch(ElementNames(element, element.Document));
        }

        /// <summary>
        /// Validates its inputs, then makes one filtering pass that counts a skip reason per
        /// rejected door and builds host-space KingStudDoor records for the rest. It writes the
        /// scope report and stops there in diagnostic mode or when nothing is in scope. Otherwise
        /// each door gets its solids and shape inside its own SubTransaction, so a failing door is
        /// rolled back without undoing the others.
        /// </summary>
        public static KingStudResult Run(Document host, View activeView, KingStudOptions options)
        {
            KingStudResult result = new KingStudResult();
            if (host == null || options == null || options.Source == null || options.Source.Document == null)
            {
                ++result.Failed;
                result.Report.Add("No valid door source model was selected.");
                return result;
            }

            // Each dictionary maps a reason or method string to the number of doors that ended
            // with it; BuildScopeReport prints them as "count — text".
            Dictionary<string, int> skips = new Dictionary<string, int>();
            Dictionary<string, int> anchors = new Dictionary<string, int>();
            Dictionary<string, int> verticals = new Dictionary<string, int>();
            // Gathered once before any creation, so it lists only shapes from earlier runs. Its
            // keys have the same form as sourceKey below.
            Dictionary<string, List<ElementId>> prior = PriorShapes(host);
            // Null means no spatial limit: either the option is off, or the view has no active
            // crop or section box.
            KingStudViewBounds bounds = options.ActiveViewOnly ? ActiveViewBounds(activeView) : null;

            List<Element> candidates = CollectCandidates(options.Source.Document, options.IncludeIfcGenericDoors);
            result.Candidates = candidates.Count;
            List<KingStudDoor> doors = new List<KingStudDoor>();

            foreach (Element door in candidates)
            {
                string elementId = IdKey(door.Id);
                bool pickedMode = options.DoorMode == KingStudDoorMode.PickSpecific;

                // A non-null selection set restricts every door mode, not just pick mode. Its
                // entries must be IdKey strings of ElementIds from the source document.
                if (options.SelectedElementIds != null && !options.SelectedElementIds.Contains(elementId))
                {
                    AddReason(skips, "not selected");
                    continue;
                }
                if (IsGeneric(door) && !IfcDoorHints.IsMatch(ElementNames(door, options.Source.Document)))
                {
                    AddReason(skips, "Generic Model is not identified as a door");
                    continue;
                }
                // Identical to the ApplicationDataId that CreateShape writes, which ties a shape
                // to one door in one source. For link sources the link instance UniqueId is part
                // of the key.
                string sourceKey = options.Source.StableKey + "|" + SafeUniqueId(door);
                // Only RemainingOnly skips doors that already have shapes. The other modes rebuild
                // them and rely on ReplacePrevious to delete the old ones.
                if (options.DoorMode == KingStudDoorMode.RemainingOnly && prior.ContainsKey(sourceKey))
                {
                    AddReason(skips, "already has BrimeVo king studs");
                    continue;
                }
                if (!pickedMode)
                {
                    // Outside pick mode only ticked door types are used; picked doors bypass the type filter.
                    string typeKey = TypeKey(door, options.Source.Document);
                    if (options.IncludedTypeKeys == null || !options.IncludedTypeKeys.Contains(typeKey))
                    {
                        AddReason(skips, "door type not ticked");
                        continue;
                    }
                }

                Wall wall = HostWall(door);
                // In AnyDoor mode the wall can be null here. Later steps then use the door's hand
                // orientation, a zero depth offset, CustomDepthFeet and door-height-based bounds.
                if (!WallAllowed(wall, options.Source.Document, options.WallMode))
                {
                    AddReason(skips, wall == null ? "not hosted by a wall" : "masonry/concrete/curtain wall");
                    continue;
                }
                // An empty string is returned when no level resolves, so such doors are skipped
                // whenever a level filter is set.
                string level = DoorLevel(door, options.Source.Document);
                if (!String.IsNullOrEmpty(options.LevelFilter) &&
                    !String.Equals(level, options.LevelFilter, StringComparison.OrdinalIgnoreCase))
                {
                    AddReason(skips, "level filter");
                    continue;
                }
                // The point is in source coordinates: the LocationPoint if present, otherwise the
                // centre of the model bounding box.
                XYZ point = DoorPoint(door);
                if (point == null)
                {
                    AddReason(skips, "no usable insertion point");
                    continue;
                }
                // The nominal width is the yardstick for accepting measured openings, and it
                // becomes the opening width when no measurement is accepted.
                double width = DoorDimension(door, options.Source.Document, true);
                if (width <= Epsilon)
                {
                    AddReason(skips, "door width could not be read");
                    continue;
                }
                // A horizontal unit vector along the wall at the door, or along the door's hand
                // orientation when no wall curve is usable.
                XYZ sourceDirection = WallDirection(door, wall, point);
                if (sourceDirection == null)
                {
                    AddReason(skips, "wall/door direction could not be read");
                    continue;
                }
                XYZ sourceNormal = WallExteriorNormal(wall, sourceDirection);
                double depthCenterOffset = DepthCenterOffset(wall, options.Source.Document, options.DepthMode);
                string anchorMethod;
                double openingWidth;
                // Replaces the insertion point with the resolved opening centre on the wall line.
                // openingWidth differs from the nominal width only when a measured opening was
                // accepted.
                point = DoorOpeningCenter(
                    door, wall, point, sourceDirection, sourceNormal, depthCenterOffset, width,
                    options.Source.Document, options.AnchorMode, out openingWidth, out anchorMethod);
                // From this point all geometry is in host coordinates, and the view test uses the
                // host point.
                XYZ sourceCheckPoint = options.Source.ToHost.OfPoint(point);
                if (bounds != null && !bounds.Contains(sourceCheckPoint))
                {
                    AddReason(skips, "outside active view");
                    continue;
                }

                // Link transforms can tilt vectors; dropping Z keeps the studs vertical. A
                // direction that vanishes after flattening cannot orient a stud, so the door is
                // skipped.
                XYZ direction = options.Source.ToHost.OfVector(sourceDirection);
                direction = new XYZ(direction.X, direction.Y, 0.0);
                if (direction.GetLength() <= Epsilon)
                {
                    AddReason(skips, "wall direction became vertical");
                    continue;
                }
                direction = direction.Normalize();
                XYZ normal = options.Source.ToHost.OfVector(sourceNormal);
                normal = new XYZ(normal.X, normal.Y, 0.0);
                // A normal that vanishes is replaced by BasisZ × direction, which is not checked
                // against the wall's orientation.
                if (normal.GetLength() <= Epsilon)
                {
                    normal = XYZ.BasisZ.CrossProduct(direction);
                }
                normal = normal.Normalize();

                double bottom;
                double top;
                string verticalMethod;
                // The source point feeds the level-based bounds and the host point feeds the
                // door-height fallback.
                VerticalBounds(wall, door, options.Source.ToHost, point, sourceCheckPoint, options.Source.Document,
                    options.HeightMode, out bottom, out top, out verticalMethod);
                // Positive insets shrink the stud at both ends. Example: bottom 0, top 10, insets
                // 0.5 and 1.0 give a range of 0.5 to 9.0.
                bottom += options.BottomInsetFeet;
                top -= options.TopInsetFeet;
                // The remaining height must exceed one stud width, not merely be positive.
                if (top - bottom <= options.StudWidthFeet)
                {
                    AddReason(skips, "vertical extent is too short after offsets");
                    continue;
                }

                double depth = StudDepth(wall, options.Source.Document, options);
                if (depth <= Epsilon)
                {
                    AddReason(skips, "stud depth could not be determined");
                    continue;
                }

                // Holds everything BuildStuds and CreateShape read, already in host coordinates.
                KingStudDoor creation = new KingStudDoor();
                creation.Element = door;
                creation.Wall = wall;
                creation.SourceKey = sourceKey;
                creation.Description = options.Source.DisplayName + " | " + elementId + " | " + TypeLabel(door, options.Source.Document);
                creation.Level = level;
                creation.Point = sourceCheckPoint;
                creation.WallDirection = direction;
                creation.WallNormal = normal;
                creation.DepthCenterOffset = depthCenterOffset;
                creation.DoorWidth = openingWidth;
                creation.Bottom = bottom;
                creation.Top = top;
                creation.StudDepth = depth;
                doors.Add(creation);
                // Methods are counted only for doors that reach the creation list, so the report's
                // method totals add up to InScope.
                AddReason(anchors, anchorMethod);
                AddReason(verticals, verticalMethod);
            }

            result.InScope = doors.Count;
            BuildScopeReport(result, options, skips, anchors, verticals, bounds != null);
            // Preview mode returns before any document change, so Created, Replaced and Studs stay
            // zero.
            if (options.DiagnosticOnly || doors.Count == 0)
            {
                return result;
            }

            // A null MaterialId becomes InvalidElementId, so the solids carry no material. The
            // second argument is the graphics style, which is left unset.
            SolidOptions solidOptions = new SolidOptions(
                options.MaterialId == null ? ElementId.InvalidElementId : options.MaterialId,
                ElementId.InvalidElementId);
            foreach (KingStudDoor door in doors)
            {
                // Solids are built before the SubTransaction starts, so a door without valid
                // geometry counts as failed without touching the document.
                List<Solid> studs = BuildStuds(door, options, solidOptions);
                if (studs.Count == 0)
                {
                    ++result.Failed;
                    result.Report.Add("FAILED | " + door.Description + " | no valid stud geometry could be created");
                    continue;
                }

                SubTransaction trans = new SubTransaction(host);
                try
                {
                    trans.Start();
                    // The new shape is created before old ones are deleted, so if creation throws,
                    // the old set survives the rollback.
                    DirectShape shape = CreateShape(host, door, options, studs);
                    int replaced = 0;
                    if (options.ReplacePrevious)
                    {
                        List<ElementId> oldIds;
                        if (prior.TryGetValue(door.SourceKey, out oldIds))
                        {
                            foreach (ElementId oldId in oldIds)
                            {
                                // The new shape's id is excluded, and each prior id that is
                                // deleted adds one to Replaced.
                                if (!oldId.Equals(shape.Id))
                                {
                                    host.Delete(oldId);
                                    ++replaced;
                                }
                            }
                        }
                    }
                    // Counters change only after Commit succeeds, so a rolled-back door
                    // contributes only a failure line.
                    trans.Commit();
                    ++result.Created;
                    result.Replaced += replaced;
                    result.Studs += studs.Count;
                }
                catch (Exception ex)
                {
                    // Errors from the rollback itself are swallowed so that the original exception
                    // message reaches the report.
                    try { trans.RollBack(); } catch { }
                    ++result.Failed;
                    result.Report.Add("FAILED | " + door.Description + " | " + ex.Message);
                }
                finally { trans.Dispose(); }
            }

            // These summary lines come after the scope report and any per-door failure lines.
            result.Report.Add(string.Empty);
            result.Report.Add("Created: " + result.Created + " doorway set(s), " + result.Studs + " king stud(s).");
            if (result.Replaced > 0) result.Report.Add("Replaced: " + result.Replaced + " prior BrimeVo set(s).");
            if (result.Failed > 0) result.Report.Add("Failed: " + result.Failed + " doorway set(s).");
            return result;
        }

        /// <summary>
        /// Returns instances only, never types, from the Doors category, plus Generic Model when
        /// requested. The IFC name test for Generic Models is left to the callers.
        /// </summary>
        private static List<Element> CollectCandidates(Document document, bool includeIfcGenericDoors)
        {
            List<ElementId> ids = new List<ElementId>();
            ids.Add(new ElementId(BuiltInCategory.OST_Doors));
            if (includeIfcGenericDoors)
            {
                ids.Add(new ElementId(BuiltInCategory.OST_GenericModel));
            }
            ElementMulticategoryFilter filter = new ElementMulticategoryFilter(ids);
            List<Element> result = new List<Element>();
            foreach (Element element in new FilteredElementCollector(document).WhereElementIsNotElementType().WherePasses(filter))
            {
                result.Add(element);
            }
            return result;
        }

        /// <summary>
        /// Gives null for elements that are not family instances, for hosts that are not walls, and
        /// on any exception.
        /// </summary>
        private static Wall HostWall(Element door)
        {
            FamilyInstance instance = door as FamilyInstance;
            if (instance == null) return null;
            try
            {
                return instance.Host as Wall;
            }
            catch
            {
                return null;
            }
        }

        /// <summary>
        /// AnyDoor accepts everything, including unhosted doors, and AnyWall accepts every
        /// wall-hosted door. The remaining mode rejects curtain walls, then tests core material
        /// names, and falls back to wall and type names only when no core material names were
        /// gathered.
        /// </summary>
        private static bool WallAllowed(Wall wall, Document source, KingStudWallMode mode)
        {
            if (mode == KingStudWallMode.AnyDoor)
            {
                return true;
            }
            if (wall == null)
            {
                return false;
            }
            if (mode == KingStudWallMode.AnyWall)
            {
                return true;
            }

            WallType type = source.GetElement(wall.GetTypeId()) as WallType;
            try
            {
                if (type != null && type.Kind == WallKind.Curtain)
                {
                    return false;
                }
            }
            catch
            {
            }

            try
            {
                // Once any core material name is collected, its test result is returned and the
                // wall names are ignored. Example: a type named "Brick Veneer" with a core
                // material "Metal Stud Layer" is allowed.
                CompoundStructure structure = type == null ? null : type.GetCompoundStructure();
                if (structure != null)
                {
                    IList<CompoundStructureLayer> layers = structure.GetLayers();
                    int first = structure.GetFirstCoreLayerIndex();
                    int last = structure.GetLastCoreLayerIndex();
                    StringBuilder materials = new StringBuilder();
                    // A structure without a core reports negative indices; the i < 0 check and the
                    // Count bound keep the indexing in range.
                    for (int i = first; i <= last && i < layers.Count; ++i)
                    {
                        if (i < 0)
                        {
                            continue;
                        }
                        CompoundStructureLayer layer = layers[i];
                        Material material = source.GetElement(layer.MaterialId) as Material;
                        if (material != null)
                        {
                            materials.Append(SafeName(material)).Append(' ');
                        }
                    }
                    if (materials.Length > 0)
                    {
                        return !MasonryWallNames.IsMatch(materials.ToString());
                    }
                }
            }
            catch
            {
            }

            // Reached when there is no compound structure, no named core material, or reading them
            // threw.
            string names = SafeName(wall) + " " + (type == null ? String.Empty : SafeName(type));
            return !MasonryWallNames.IsMatch(names);
        }

        /// <summary>
        /// Returns a source-space point, or null when the element has neither a location point nor
        /// a model bounding box.
        /// </summary>
        private static XYZ DoorPoint(Element door)
        {
            LocationPoint location = door.Location as LocationPoint;
            if (location != null)
            {
                return location.Point;
            }
            try
            {
                BoundingBoxXYZ bounds = door.get_BoundingBox(null);
                if (bounds != null)
                {
                    return bounds.Min.Add(bounds.Max).Multiply(0.5);
                }
            }
            catch
            {
            }
            return null;
        }

        /// <summary>
        /// OpeningCenter and the two jamb modes trust the family origin. Any other mode tries
        /// measured methods in order and returns the first one accepted: the IFC cutout, then the
        /// wall solid gap, then the door bounds, then the projected origin. Offsets are signed
        /// distances along direction from the projected point.
        /// </summary>
        private static XYZ DoorOpeningCenter(
            Element door, Wall wall, XYZ projected, XYZ direction, XYZ exterior, double depthCenterOffset, double nominalWidth,
            Document source, KingStudAnchorMode mode, out double openingWidth, out string method)
        {
            openingWidth = nominalWidth;
            // The projection keeps the original Z, so the later height probes start at the door's
            // own elevation.
            XYZ wallProjected = ProjectToWallCurve(wall, projected);
            if (wallProjected == null)
            {
                wallProjected = projected;
            }
            if (mode == KingStudAnchorMode.OpeningCenter)
            {
                method = "manual: family origin is opening center";
                return wallProjected;
            }
            if (mode == KingStudAnchorMode.JambHand || mode == KingStudAnchorMode.JambOpposite)
            {
                double sign = mode == KingStudAnchorMode.JambOpposite ? -1.0 : 1.0;
                method = mode == KingStudAnchorMode.JambOpposite
                    ? "manual: jamb origin, opposite hand"
                    : "manual: jamb origin, hand direction";
                return JambOriginCenter(door, wallProjected, direction, nominalWidth, sign);
            }
            double offset;
            double width;
            if (TryIfcWallCutout(door, wall, wallProjected, direction, nominalWidth, source, out offset, out width))
            {
                openingWidth = width;
                method = "exact wall cutout profile";
                return wallProjected.Add(direction.Multiply(offset));
            }
            if (TryWallCutOpening(wall, door, wallProjected, direction, exterior, depthCenterOffset, nominalWidth, source, out offset, out width))
            {
                openingWidth = width;
                method = "wall solid gap";
                return wallProjected.Add(direction.Multiply(offset));
            }
            if (TryDoorBoundsOpening(door, wallProjected, direction, nominalWidth, out offset, out width))
            {
                openingWidth = width;
                method = "door model bounds";
                return wallProjected.Add(direction.Multiply(offset));
            }
            method = "projected family origin fallback";
            return wallProjected;
        }

        /// <summary>
        /// Shifts from a jamb origin to the opening centre by half the nominal width along the
        /// wall. handSign flips when the door's hand orientation opposes the wall direction, so the
        /// result follows the door's own hand whichever way the wall was drawn. Example: width 3,
        /// requestedSign 1, opposed hand gives −1.5 along wallDirection.
        /// </summary>
        private static XYZ JambOriginCenter(Element door, XYZ projected, XYZ wallDirection, double nominalWidth, double requestedSign)
        {
            double handSign = 1.0;
            FamilyInstance instance = door as FamilyInstance;
            if (instance != null)
            {
                try
                {
                    XYZ hand = instance.HandOrientation;
                    hand = new XYZ(hand.X, hand.Y, 0.0);
                    if (hand.GetLength() > Epsilon && hand.Normalize().DotProduct(wallDirection) < 0.0)
                    {
                        handSign = -1.0;
                    }
                }
                catch
                {
                }
            }
            return projected.Add(wallDirection.Multiply(requestedSign * handSign * nominalWidth * 0.5));
        }

        /// <summary>
        /// Reads the opening cutout of a wall-hosted instance through the IFC exporter API,
        /// loaded by reflection, and measures it along the wall.
        /// </summary>
        private static bool TryIfcWallCutout(Element door, Wall wall, XYZ projected, XYZ direction,
            double nominalWidth, Document source, out double openingOffset, out double openingWidth)
        {
            openingOffset = 0.0;
            openingWidth = nominalWidth;
            FamilyInstance instance = door as FamilyInstance;
            if (instance == null || wall == null || source == null)
            {
                return false;
            }
            try
            {
                // The assembly-qualified lookup comes first; Assembly.Load is tried only when that
                // lookup yields null. Any failure ends in the catch, which returns false.
                Type exporter = Type.GetType("Autodesk.Revit.DB.IFC.ExporterIFCUtils, RevitAPIIFC", false);
                if (exporter == null)
                {
                    Assembly loaded = Assembly.Load("RevitAPIIFC");
                    exporter = loaded == null ? null : loaded.GetType("Autodesk.Revit.DB.IFC.ExporterIFCUtils", false);
                }
                if (exporter == null)
                {
                    return false;
                }
                // Only an overload with exactly this signature, including the by-reference XYZ, is
                // accepted. That argument is passed as null and its output is never read.
                MethodInfo method = exporter.GetMethod(
                    "GetInstanceCutoutFromWall",
                    BindingFlags.Public | BindingFlags.Static,
                    null,
                    new Type[] { typeof(Document), typeof(Wall), typeof(FamilyInstance), typeof(XYZ).MakeByRefType() },
                    null);
                if (method == null)
                {
                    return false;
                }
                object[] args = new object[] { source, wall, instance, null };
                // A return value that is not a CurveLoop becomes null and is rejected by
                // TryOpeningLoopBounds.
                CurveLoop loop = method.Invoke(null, args) as CurveLoop;
                if (!TryOpeningLoopBounds(loop, projected, direction, nominalWidth, out openingOffset, out openingWidth))
                {
                    return false;
                }
                return true;
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// Tessellates every curve, measures each sample along direction relative to projected, and
        /// takes the span from min to max as the opening. Width and centre are accepted only within
        /// plausibility limits; otherwise the outputs stay at offset 0 and the nominal width.
        /// </summary>
        internal static bool TryOpeningLoopBounds(CurveLoop loop, XYZ projected, XYZ direction,
            double nominalWidth, out double openingOffset, out double openingWidth)
        {
            openingOffset = 0.0;
            openingWidth = nominalWidth;
            if (loop == null || projected == null || direction == null || nominalWidth <= Epsilon)
            {
                return false;
            }
            double min = double.MaxValue;
            double max = double.MinValue;
            try
            {
                foreach (Curve curve in loop)
                {
                    IList<XYZ> samples = curve.Tessellate();
                    foreach (XYZ point in samples)
                    {
                        double along = point.Subtract(projected).DotProduct(direction);
                        min = Math.Min(min, along);
                        max = Math.Max(max, along);
                    }
                }
            }
            catch
            {
                return false;
            }
            // Both sentinels remaining unchanged means the loop produced no samples at all.
            if (min == double.MaxValue || max == double.MinValue)
            {
                return false;
            }
            double width = max - min;
            double offset = 0.5 * (min + max);
            // Example with nominal 3: widths from 1.5 to 6 pass, and the centre may lie up to
            // max(4, 4.5) = 4.5 from the projected point. A span of 7 fails, and the caller moves
            // on to the wall gap search.
            if (width < nominalWidth * 0.5 || width > nominalWidth * 2.0 ||
                Math.Abs(offset) > Math.Max(4.0, nominalWidth * 1.5))
            {
                return false;
            }
            openingOffset = offset;
            openingWidth = width;
            return true;
        }

        /// <summary>
        /// Replaces X and Y with the nearest point on the wall location curve but keeps the input
        /// Z. The input point is returned when the wall, curve or projection is missing, or when
        /// projecting throws.
        /// </summary>
        private static XYZ ProjectToWallCurve(Wall wall, XYZ point)
        {
            try
            {
                LocationCurve location = wall == null ? null : wall.Location as LocationCurve;
                IntersectionResult projected = location == null || location.Curve == null ? null : location.Curve.Project(point);
                if (projected == null || projected.XYZPoint == null)
                {
                    return point;
                }
                return new XYZ(projected.XYZPoint.X, projected.XYZPoint.Y, point.Z);
            }
            catch
            {
                return point;
            }
        }

        /// <summary>
        /// Wall solids contain a gap where a door cuts them. Probe two heights through
        /// the door and keep the gap closest to the door's nominal width.
        /// </summary>
        private static bool TryWallCutOpening(Wall wall, Element door, XYZ projected, XYZ direction,
            XYZ exterior, double depthCenterOffset, double nominalWidth, Document source,
            out double openingOffset, out double openingWidth)
        {
            openingOffset = 0.0;
            openingWidth = nominalWidth;
            if (wall == null)
            {
                return false;
            }
            List<Solid> solids = WallSolids(wall);
            if (solids.Count == 0)
            {
                return false;
            }
            double nominalDoorHeight = DoorDimension(door, source, false);
            double bestScore = double.MaxValue;
            bool found = false;
            // Each ratio gives a probe height from the nominal door height, clamped to the range 1
            // to 4. Example: a height of 7 gives 3.15 and 4.0 (4.9 clamped). An unknown height
            // probes at 3 on both passes.
            foreach (double heightRatio in new double[] { 0.45, 0.70 })
            {
                double sampleHeight = nominalDoorHeight > Epsilon
                    ? Math.Max(1.0, Math.Min(4.0, nominalDoorHeight * heightRatio))
                    : 3.0;
                // The probe is moved across the wall by the depth-centre offset, so in core mode
                // it runs through the middle of the core.
                XYZ sampleBase = projected.Add(exterior.Multiply(depthCenterOffset));
                XYZ sample = new XYZ(sampleBase.X, sampleBase.Y, projected.Z + sampleHeight);
                // The probe reaches radius in each direction. A width of 3 gives max(8, 7.5) = 8,
                // so the line is 16 long.
                double radius = Math.Max(8.0, nominalWidth * 2.5);
                Line line;
                try
                {
                    line = Line.CreateBound(
                        sample.Add(direction.Multiply(-radius)),
                        sample.Add(direction.Multiply(radius)));
                }
                catch
                {
                    continue;
                }
                // Each solid segment becomes an interval along direction measured from the probe
                // centre, so the space between consecutive intervals is a candidate opening.
                List<Tuple<double, double>> intervals = new List<Tuple<double, double>>();
                foreach (Solid solid in solids)
                {
                    try
                    {
                        SolidCurveIntersectionOptions options = new SolidCurveIntersectionOptions();
                        SolidCurveIntersection intersection = solid.IntersectWithCurve(line, options);
                        for (int i = 0; i < intersection.SegmentCount; i++)
                        {
                            Curve segment = intersection.GetCurveSegment(i);
                            double a = segment.GetEndPoint(0).Subtract(sample).DotProduct(direction);
                            double b = segment.GetEndPoint(1).Subtract(sample).DotProduct(direction);
                            intervals.Add(Tuple.Create(Math.Min(a, b), Math.Max(a, b)));
                        }
                    }
                    catch
                    {
                    }
                }
                double offset, width, score;
                // Across both heights the lower score wins; a height whose probe line could not be
                // built is simply skipped.
                if (FindOpeningGap(intervals, nominalWidth, out offset, out width, out score) && score < bestScore)
                {
                    bestScore = score;
                    openingOffset = offset;
                    openingWidth = width;
                    found = true;
                }
            }
            return found;
        }

        /// <summary>
        /// Normalises the intervals, drops empty ones, sorts them by start and merges them. Each
        /// space between consecutive merged intervals is a candidate, and the candidate with the
        /// lowest score that passes the width and centre limits is kept.
        /// </summary>
        internal static bool FindOpeningGap(IList<Tuple<double, double>> raw, double nominalWidth,
            out double center, out double width, out double score)
        {
            center = 0.0;
            width = nominalWidth;
            score = double.MaxValue;
            // At least two intervals are needed for a gap to exist between them.
            if (raw == null || raw.Count < 2 || nominalWidth <= Epsilon)
            {
                return false;
            }
            List<Tuple<double, double>> intervals = new List<Tuple<double, double>>();
            foreach (Tuple<double, double> interval in raw)
            {
                if (interval == null)
                {
                    continue;
                }
                double a = Math.Min(interval.Item1, interval.Item2);
                double b = Math.Max(interval.Item1, interval.Item2);
                if (b - a > Epsilon)
                {
                    intervals.Add(Tuple.Create(a, b));
                }
            }
            intervals.Sort(delegate(Tuple<double, double> a, Tuple<double, double> b) { return a.Item1.CompareTo(b.Item1); });
            if (intervals.Count < 2)
            {
                return false;
            }
            List<Tuple<double, double>> merged = new List<Tuple<double, double>>();
            double start = intervals[0].Item1;
            double end = intervals[0].Item2;
            for (int i = 1; i < intervals.Count; i++)
            {
                Tuple<double, double> interval = intervals[i];
                // 0.0625/12 feet is a sixteenth of an inch. Slivers narrower than that between
                // solids are merged instead of counted as gaps.
                if (interval.Item1 <= end + 0.0625 / 12.0)
                {
                    end = Math.Max(end, interval.Item2);
                }
                else
                {
                    merged.Add(Tuple.Create(start, end));
                    start = interval.Item1;
                    end = interval.Item2;
                }
            }
            merged.Add(Tuple.Create(start, end));

            bool found = false;
            for (int i = 0; i + 1 < merged.Count; i++)
            {
                double gapStart = merged[i].Item2;
                double gapEnd = merged[i + 1].Item1;
                double gapWidth = gapEnd - gapStart;
                // Example with nominal 3: gaps from 1.65 to 5.25 wide qualify.
                if (gapWidth < nominalWidth * 0.55 || gapWidth > nominalWidth * 1.75)
                {
                    continue;
                }
                double gapCenter = 0.5 * (gapStart + gapEnd);
                // The centre must lie within max(4, 1.25 × nominal) of the probe centre; for a
                // nominal width of 3 that is 4.
                if (Math.Abs(gapCenter) > Math.Max(4.0, nominalWidth * 1.25))
                {
                    continue;
                }
                // Width error counts fully and distance from the probe lightly. Example with
                // nominal 3: a gap from −1.6 to 1.4 scores 0 + 0.15 × 0.1 = 0.015, while a gap
                // from 2 to 5.2 scores 0.2 + 0.15 × 3.6 = 0.74, so the first wins.
                double candidateScore = Math.Abs(gapWidth - nominalWidth) + 0.15 * Math.Abs(gapCenter);
                if (candidateScore < score)
                {
                    center = gapCenter;
                    width = gapWidth;
                    score = candidateScore;
                    found = true;
                }
            }
            return found;
        }

        /// <summary>
        /// Measures the door's model bounding box along the wall through all eight corners. It
        /// applies the same width limits (0.55 to 1.75 × nominal) and centre limit (max of 4 and
        /// 1.25 × nominal) as the gap search.
        /// </summary>
        private static bool TryDoorBoundsOpening(Element door, XYZ projected, XYZ direction,
            double nominalWidth, out double openingOffset, out double openingWidth)
        {
            openingOffset = 0.0;
            openingWidth = nominalWidth;
            try
            {
                BoundingBoxXYZ bounds = door.get_BoundingBox(null);
                if (bounds == null)
                {
                    return false;
                }
                double min = double.MaxValue;
                double max = double.MinValue;
                double[] xs = { bounds.Min.X, bounds.Max.X };
                double[] ys = { bounds.Min.Y, bounds.Max.Y };
                double[] zs = { bounds.Min.Z, bounds.Max.Z };
                foreach (double x in xs)
                {
                    foreach (double y in ys)
                    {
                        foreach (double z in zs)
                        {
                            // Min and Max are in the box's own coordinates, so each corner goes
                            // through the box Transform before being measured.
                            XYZ transformed = bounds.Transform.OfPoint(new XYZ(x, y, z));
                            double along = transformed.Subtract(projected).DotProduct(direction);
                            min = Math.Min(min, along);
                            max = Math.Max(max, along);
                        }
                    }
                }
                double width = max - min;
                double center = 0.5 * (min + max);
                if (width < nominalWidth * 0.55 || width > nominalWidth * 1.75 ||
                    Math.Abs(center) > Math.Max(4.0, nominalWidth * 1.25))
                {
                    return false;
                }
                openingOffset = center;
                openingWidth = width;
                return true;
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// Uses fine detail and visible geometry only. Any failure yields an empty list, which
        /// makes TryWallCutOpening return false.
        /// </summary>
        private static List<Solid> WallSolids(Wall wall)
        {
            List<Solid> result = new List<Solid>();
            try
            {
                Options options = new Options();
                options.DetailLevel = ViewDetailLevel.Fine;
                options.IncludeNonVisibleObjects = false;
                AddSolids(wall.get_Geometry(options), result);
            }
            catch
            {
            }
            return result;
        }

        /// <summary>
        /// Recurses into geometry instances, keeping only solids with positive volume; curves,
        /// meshes and empty solids are dropped.
        /// </summary>
        private static void AddSolids(GeometryElement geometry, List<Solid> result)
        {
            if (geometry == null)
            {
                return;
            }
            foreach (GeometryObject item in geometry)
            {
                Solid solid = item as Solid;
                if (solid != null && solid.Volume > Epsilon)
                {
                    result.Add(solid);
                    continue;
                }
                GeometryInstance instance = item as GeometryInstance;
                if (instance != null)
                {
                    try
                    {
                        AddSolids(instance.GetInstanceGeometry(), result);
                    }
                    catch
                    {
                    }
                }
            }
        }

        /// <summary>
        /// Prefers the wall curve's tangent at the door's projected parameter, flattened to XY,
        /// using the curve's mid parameter when projection returns null. It then falls back to the
        /// door's hand orientation, and returns null when both fail, which Run reports as a skip.
        /// </summary>
        private static XYZ WallDirection(Element door, Wall wall, XYZ point)
        {
            if (wall != null)
            {
                LocationCurve location = wall.Location as LocationCurve;
                if (location != null && location.Curve != null)
                {
                    try
                    {
                        IntersectionResult projection = location.Curve.Project(point);
                        double parameter = projection == null
                            ? 0.5 * (location.Curve.GetEndParameter(0) + location.Curve.GetEndParameter(1))
                            : projection.Parameter;
                        // BasisX of the derivative transform is the first derivative, i.e. the
                        // tangent. It is requested unnormalised and normalised after flattening.
                        Transform derivative = location.Curve.ComputeDerivatives(parameter, false);
                        XYZ basis = derivative.BasisX;
                        basis = new XYZ(basis.X, basis.Y, 0.0);
                        if (basis.GetLength() > Epsilon)
                        {
                            return basis.Normalize();
                        }
                    }
                    catch
                    {
                    }
                }
            }
            FamilyInstance instance = door as FamilyInstance;
            if (instance != null)
            {
                try
                {
                    XYZ basis = instance.HandOrientation;
                    basis = new XYZ(basis.X, basis.Y, 0.0);
                    if (basis.GetLength() > Epsilon)
                    {
                        return basis.Normalize();
                    }
                }
                catch
                {
                }
            }
            return null;
        }

        /// <summary>
        /// Takes the horizontal perpendicular BasisZ × direction and flips it to the side
        /// wall.Orientation points to. Without a wall, or if the orientation is unusable, it stays
        /// unflipped.
        /// </summary>
        private static XYZ WallExteriorNormal(Wall wall, XYZ wallDirection)
        {
            XYZ normal = XYZ.BasisZ.CrossProduct(wallDirection).Normalize();
            if (wall == null)
            {
                return normal;
            }
            try
            {
                XYZ orientation = wall.Orientation;
                orientation = new XYZ(orientation.X, orientation.Y, 0.0);
                if (orientation.GetLength() > Epsilon && normal.DotProduct(orientation.Normalize()) < 0.0)
                {
                    normal = normal.Negate();
                }
            }
            catch
            {
            }
            return normal;
        }

        /// <summary>
        /// Lookup order: the built-in parameter on the instance, then on the type, then each listed
        /// name on the instance and then the type. Only positive double values count, and 0 means
        /// nothing was found.
        /// </summary>
        private static double DoorDimension(Element door, Document source, bool width)
        {
            BuiltInParameter builtIn = width ? BuiltInParameter.DOOR_WIDTH : BuiltInParameter.DOOR_HEIGHT;
            double result = ParameterDouble(door.get_Parameter(builtIn));
            if (result > Epsilon)
            {
                return result;
            }
            Element type = source.GetElement(door.GetTypeId());
            if (type != null)
            {
                result = ParameterDouble(type.get_Parameter(builtIn));
                if (result > Epsilon)
                {
                    return result;
                }
            }
            string[] names = width
                ? new string[] { "Width", "Door Width", "Opening Width", "Rough Width" }
                : new string[] { "Height", "Door Height", "Opening Height", "Rough Height" };
            foreach (string name in names)
            {
                result = ParameterDouble(door.LookupParameter(name));
                if (result > Epsilon)
                {
                    return result;
                }
                if (type != null)
                {
                    result = ParameterDouble(type.LookupParameter(name));
                    if (result > Epsilon)
                    {
                        return result;
                    }
                }
            }
            return 0.0;
        }

        /// <summary>
        /// Missing, empty or non-double parameters read as zero, which callers treat as "not
        /// found".
        /// </summary>
        private static double ParameterDouble(Parameter parameter)
        {
            try
            {
                return parameter != null && parameter.HasValue && parameter.StorageType == StorageType.Double
                    ? parameter.AsDouble()
                    : 0.0;
            }
            catch
            {
                return 0.0;
            }
        }

        /// <summary>
        /// NextLevel mode spans from the door's level to the next higher level. If that fails, or
        /// in the other mode, the wall's host-space bounding box is used. method records which path
        /// was taken for the report.
        /// </summary>
        private static void VerticalBounds(Wall wall, Element door, Transform toHost, XYZ sourcePoint, XYZ hostPoint,
            Document source, KingStudHeightMode mode, out double bottom, out double top, out string method)
        {
            Level baseLevel;
            Level topLevel;
            if (mode == KingStudHeightMode.NextLevel &&
                TryLevelVerticalBounds(door, sourcePoint, toHost, source, out bottom, out top, out baseLevel, out topLevel))
            {
                method = SafeName(baseLevel) + " → " + SafeName(topLevel);
                return;
            }
            WallVerticalBounds(wall, door, toHost, hostPoint, source, out bottom, out top);
            method = mode == KingStudHeightMode.NextLevel
                ? "source wall extents fallback — no higher story level"
                : "source wall extents";
        }

        /// <summary>
        /// Both level elevations are placed at the door's XY before transforming, so a link offset
        /// moves both ends alike. Min and Max keep bottom below top even if the transform flips Z.
        /// Succeeds only for a positive span.
        /// </summary>
        private static bool TryLevelVerticalBounds(Element door, XYZ sourcePoint, Transform toHost, Document source,
            out double bottom, out double top, out Level baseLevel, out Level topLevel)
        {
            bottom = 0.0;
            top = 0.0;
            baseLevel = DoorLevelElement(door, source);
            topLevel = null;
            if (baseLevel == null)
            {
                return false;
            }
            topLevel = NextSourceLevel(baseLevel, source);
            if (topLevel == null)
            {
                return false;
            }
            XYZ baseSource = new XYZ(sourcePoint.X, sourcePoint.Y, LevelProjectElevation(baseLevel));
            XYZ topSource = new XYZ(sourcePoint.X, sourcePoint.Y, LevelProjectElevation(topLevel));
            XYZ baseHost = toHost.OfPoint(baseSource);
            XYZ topHost = toHost.OfPoint(topSource);
            bottom = Math.Min(baseHost.Z, topHost.Z);
            top = Math.Max(baseHost.Z, topHost.Z);
            return top > bottom + Epsilon;
        }

        /// <summary>
        /// An explicit "up to level" wins when it is more than a sixteenth of an inch higher.
        /// Otherwise the lowest higher building story is chosen, and the lowest higher level of any
        /// kind only when no story qualifies.
        /// </summary>
        private static Level NextSourceLevel(Level baseLevel, Document source)
        {
            if (baseLevel == null || source == null)
            {
                return null;
            }
            double baseElevation = LevelProjectElevation(baseLevel);
            try
            {
                Parameter up = baseLevel.get_Parameter(BuiltInParameter.LEVEL_UP_TO_LEVEL_PARAM);
                if (up != null && up.StorageType == StorageType.ElementId)
                {
                    Level explicitUp = source.GetElement(up.AsElementId()) as Level;
                    if (explicitUp != null && LevelProjectElevation(explicitUp) > baseElevation + 0.0625 / 12.0)
                    {
                        return explicitUp;
                    }
                }
            }
            catch
            {
            }

            Level nextBuilding = null;
            Level nextAny = null;
            foreach (Element item in new FilteredElementCollector(source).OfClass(typeof(Level)))
            {
                Level level = item as Level;
                if (level == null)
                {
                    continue;
                }
                double elevation = LevelProjectElevation(level);
                if (elevation <= baseElevation + 0.0625 / 12.0)
                {
                    continue;
                }
                if (nextAny == null || elevation < LevelProjectElevation(nextAny))
                {
                    nextAny = level;
                }
                if (IsBuildingStory(level) && (nextBuilding == null || elevation < LevelProjectElevation(nextBuilding)))
                {
                    nextBuilding = level;
                }
            }
            return nextBuilding ?? nextAny;
        }

        /// <summary>
        /// A missing or non-integer parameter, or any error, counts as not a building story.
        /// </summary>
        private static bool IsBuildingStory(Level level)
        {
            try
            {
                Parameter parameter = level.get_Parameter(BuiltInParameter.LEVEL_IS_BUILDING_STORY);
                return parameter != null && parameter.StorageType == StorageType.Integer && parameter.AsInteger() != 0;
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// Tries ProjectElevation, then Elevation if that throws, and returns 0 for null or when
        /// both throw, which looks the same as a real zero elevation.
        /// </summary>
        internal static double LevelProjectElevation(Level level)
        {
            if (level == null)
            {
                return 0.0;
            }
            try
            {
                return level.ProjectElevation;
            }
            catch
            {
                try
                {
                    return level.Elevation;
                }
                catch
                {
                    return 0.0;
                }
            }
        }

        /// <summary>
        /// Tries the element's LevelId first, then the family level parameter, and gives null when
        /// neither resolves to a Level.
        /// </summary>
        private static Level DoorLevelElement(Element door, Document source)
        {
            try
            {
                if (door.LevelId != null && door.LevelId != ElementId.InvalidElementId)
                {
                    Level byId = source.GetElement(door.LevelId) as Level;
                    if (byId != null)
                    {
                        return byId;
                    }
                }
            }
            catch
            {
            }
            try
            {
                Parameter parameter = door.get_Parameter(BuiltInParameter.FAMILY_LEVEL_PARAM);
                if (parameter != null && parameter.StorageType == StorageType.ElementId)
                {
                    return source.GetElement(parameter.AsElementId()) as Level;
                }
            }
            catch
            {
            }
            return null;
        }

        /// <summary>
        /// Transforms the wall box corners to host space and takes their Z range. With no wall box,
        /// or a flat one, it uses the door instead: from the host point up to the door height plus
        /// 2, or up 10 when the height is unknown. Example: a height of 7 gives top = base + 9.
        /// </summary>
        private static void WallVerticalBounds(Wall wall, Element door, Transform toHost, XYZ hostPoint, Document source,
            out double bottom, out double top)
        {
            BoundingBoxXYZ sourceBounds = null;
            try
            {
                sourceBounds = wall == null ? null : wall.get_BoundingBox(null);
            }
            catch
            {
            }
            if (sourceBounds != null)
            {
                bottom = double.MaxValue;
                top = double.MinValue;
                double[] xs = { sourceBounds.Min.X, sourceBounds.Max.X };
                double[] ys = { sourceBounds.Min.Y, sourceBounds.Max.Y };
                double[] zs = { sourceBounds.Min.Z, sourceBounds.Max.Z };
                foreach (double x in xs)
                {
                    foreach (double y in ys)
                    {
                        foreach (double z in zs)
                        {
                            XYZ sourceCorner = sourceBounds.Transform.OfPoint(new XYZ(x, y, z));
                            XYZ hostCorner = toHost.OfPoint(sourceCorner);
                            bottom = Math.Min(bottom, hostCorner.Z);
                            top = Math.Max(top, hostCorner.Z);
                        }
                    }
                }
                if (top > bottom + Epsilon)
                {
                    return;
                }
            }
            double doorHeight = DoorDimension(door, source, false);
            bottom = hostPoint.Z;
            top = hostPoint.Z + (doorHeight > Epsilon ? (doorHeight + 2.0) : 10.0);
        }

        /// <summary>
        /// Custom mode or a missing wall returns CustomDepthFeet, and FullWall returns wall.Width.
        /// Otherwise the core layer widths are summed, wall.Width is used when that sum is zero,
        /// and CustomDepthFeet is used if anything throws.
        /// </summary>
        private static double StudDepth(Wall wall, Document source, KingStudOptions options)
        {
            if (options.DepthMode == KingStudDepthMode.Custom || wall == null)
            {
                return options.CustomDepthFeet;
            }
            if (options.DepthMode == KingStudDepthMode.FullWall)
            {
                try
                {
                    return wall.Width;
                }
                catch
                {
                    return options.CustomDepthFeet;
                }
            }
            try
            {
                WallType type = source.GetElement(wall.GetTypeId()) as WallType;
                CompoundStructure structure = type == null ? null : type.GetCompoundStructure();
                if (structure != null)
                {
                    IList<CompoundStructureLayer> layers = structure.GetLayers();
                    int first = structure.GetFirstCoreLayerIndex();
                    int last = structure.GetLastCoreLayerIndex();
                    double total = 0.0;
                    for (int i = first; i <= last && i < layers.Count; ++i)
                    {
                        if (i >= 0) total += layers[i].Width;
                    }
                    if (total > Epsilon) return total;
                }
                return wall.Width;
            }
            catch
            {
                return options.CustomDepthFeet;
            }
        }

        /// <summary>
        /// Signed distance from the middle of the wall thickness to the centre of its core
        /// layers; zero when the full wall thickness is used.
        /// </summary>
        private static double DepthCenterOffset(Wall wall, Document source, KingStudDepthMode mode)
        {
            if (wall == null)
            {
                return 0.0;
            }
            double fullWidth;
            double coreDepth;
            double coreCenter;
            if (!TryWallSection(wall, source, out fullWidth, out coreDepth, out coreCenter))
            {
                return 0.0;
            }
            return RequestedDepthCenterOffset(coreCenter, mode);
        }

        /// <summary>
        /// Both core mode and custom mode centre the stud on the core; only FullWall centres it on
        /// the wall thickness.
        /// </summary>
        internal static double RequestedDepthCenterOffset(double coreCenter, KingStudDepthMode mode)
        {
            return mode == KingStudDepthMode.FullWall ? 0.0 : coreCenter;
        }

        /// <summary>
        /// Sums all layer widths, the widths before the core, and the core widths. coreCenter =
        /// full/2 − before − core/2 is positive when the core centre lies nearer the first layer
        /// than the mid-plane. Example: layers 0.1, 0.5 (core) and 0.05 give 0.325 − 0.1 − 0.25 =
        /// −0.025.
        /// </summary>
        private static bool TryWallSection(Wall wall, Document source, out double fullWidth, out double coreDepth,
            out double coreCenter)
        {
            fullWidth = 0.0;
            coreDepth = 0.0;
            coreCenter = 0.0;
            try
            {
                WallType type = source.GetElement(wall.GetTypeId()) as WallType;
                CompoundStructure structure = type == null ? null : type.GetCompoundStructure();
                if (structure == null)
                {
                    return false;
                }
                IList<CompoundStructureLayer> layers = structure.GetLayers();
                int first = structure.GetFirstCoreLayerIndex();
                int last = structure.GetLastCoreLayerIndex();
                // A missing core or inconsistent indices returns false, and DepthCenterOffset then
                // uses zero.
                if (first < 0 || last < first || last >= layers.Count)
                {
                    return false;
                }
                double fullOffset = 0.0;
                for (int i = 0; i < layers.Count; ++i)
                {
                    double layerWidth = layers[i].Width;
                    fullWidth += layerWidth;
                    if (i < first)
                    {
                        fullOffset += layerWidth;
                    }
                    else if (i <= last)
                    {
                        coreDepth += layerWidth;
                    }
                }
                if (fullWidth <= Epsilon || coreDepth <= Epsilon)
                {
                    return false;
                }
                coreCenter = fullWidth * 0.5 - fullOffset - coreDepth * 0.5;
                return true;
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// On each side (−1 then +1), places studsPerJamb studs outward from the opening edge, each
        /// centred at half the opening width + clearance + (n + 0.5) stud widths. Example: width 3,
        /// no clearance, stud width 0.125, two studs per jamb give offsets 1.5625 and 1.6875.
        /// Failed extrusions are dropped, so fewer solids than requested can be returned.
        /// </summary>
        private static List<Solid> BuildStuds(KingStudDoor door, KingStudOptions options, SolidOptions solidOptions)
        {
            List<Solid> result = new List<Solid>();
            XYZ direction = door.WallDirection;
            XYZ exterior = door.WallNormal == null ? XYZ.BasisZ.CrossProduct(direction).Normalize() : door.WallNormal;
            double height = door.Top - door.Bottom;
            // The option is clamped to the range 1 to 4, whatever was requested.
            int studsPerJamb = Math.Max(1, Math.Min(4, options.StudsPerJamb));
            for (int side = -1; side <= 1; side += 2)
            {
                for (int number = 0; number < studsPerJamb; ++number)
                {
                    double offset = door.DoorWidth * 0.5 + options.JambClearanceFeet +
                        options.StudWidthFeet * (number + 0.5);
                    XYZ center = door.Point.Add(direction.Multiply(side * offset))
                        .Add(exterior.Multiply(door.DepthCenterOffset));
                    // The base is put at Bottom, and the extrusion runs up along Z for Top −
                    // Bottom.
                    center = new XYZ(center.X, center.Y, door.Bottom);
                    CurveLoop rectangle = StudRectangle(center, direction, exterior, options.StudWidthFeet, door.StudDepth);
                    Solid solid;
                    try
                    {
                        solid = GeometryCreationUtilities.CreateExtrusionGeometry(
                            new List<CurveLoop> { rectangle }, XYZ.BasisZ, height, solidOptions);
                    }
                    catch
                    {
                        solid = null;
                    }
                    if (solid != null && solid.Volume > Epsilon)
                    {
                        result.Add(solid);
                    }
                }
            }
            return result;
        }

        /// <summary>
        /// Closed four-line loop through the corners a, b, c, d. width runs along the wall and
        /// depth across it; both must be positive for the lines to be valid.
        /// </summary>
        private static CurveLoop StudRectangle(XYZ center, XYZ along, XYZ across, double width, double depth)
        {
            XYZ alongHalf = along.Multiply(width * 0.5);
            XYZ acrossHalf = across.Multiply(depth * 0.5);
            XYZ a = center.Subtract(alongHalf).Subtract(acrossHalf);
            XYZ b = center.Add(alongHalf).Subtract(acrossHalf);
            XYZ c = center.Add(alongHalf).Add(acrossHalf);
            XYZ d = center.Subtract(alongHalf).Add(acrossHalf);
            CurveLoop loop = new CurveLoop();
            loop.Append(Line.CreateBound(a, b));
            loop.Append(Line.CreateBound(b, c));
            loop.Append(Line.CreateBound(c, d));
            loop.Append(Line.CreateBound(d, a));
            return loop;
        }

        /// <summary>
        /// Structural Framing is tried first, and Generic Model if that throws. The ApplicationId
        /// and ApplicationDataId let PriorShapes find the shape later. Name and parameter writes
        /// are best effort, and each failure is ignored.
        /// </summary>
        private static DirectShape CreateShape(Document host, KingStudDoor door, KingStudOptions options, IList<Solid> studs)
        {
            DirectShape shape;
            try
            {
                shape = DirectShape.CreateElement(host, new ElementId(BuiltInCategory.OST_StructuralFraming));
            }
            catch
            {
                shape = DirectShape.CreateElement(host, new ElementId(BuiltInCategory.OST_GenericModel));
            }
            shape.ApplicationId = ApplicationId;
            shape.ApplicationDataId = door.SourceKey;
            List<GeometryObject> objects = new List<GeometryObject>();
            foreach (Solid solid in studs)
            {
                objects.Add(solid);
            }
            shape.SetShape(objects);
            try
            {
                shape.Name = "BrimeVo King Studs | " + door.Level;
            }
            catch
            {
            }
            string tag = CommentTag + " | " + door.SourceKey + " | " + door.Description;
            try
            {
                // Only an exception falls back to a parameter looked up by the name "Comments". If
                // the built-in parameter is simply missing or read-only, nothing is written.
                Parameter comments = shape.get_Parameter(BuiltInParameter.ALL_MODEL_INSTANCE_COMMENTS);
                if (comments != null && !comments.IsReadOnly)
                {
                    comments.Set(tag);
                }
            }
            catch
            {
                SetText(shape, "Comments", tag);
            }
            // These KS_ values are written only if parameters with those names and a matching
            // storage type exist on the shape.
            SetText(shape, "KS_Source", door.Description);
            SetText(shape, "KS_Level", door.Level);
            SetLength(shape, "KS_Stud_Width", options.StudWidthFeet);
            SetLength(shape, "KS_Stud_Depth", door.StudDepth);
            return shape;
        }

        /// <summary>
        /// Maps each ApplicationDataId to every DirectShape carrying this application id. A key
        /// lists several ids when earlier runs left more than one shape for the same door.
        /// </summary>
        private static Dictionary<string, List<ElementId>> PriorShapes(Document host)
        {
            Dictionary<string, List<ElementId>> result = new Dictionary<string, List<ElementId>>();
            foreach (Element element in new FilteredElementCollector(host).OfClass(typeof(DirectShape)).WhereElementIsNotElementType())
            {
                DirectShape shape = element as DirectShape;
                if (shape == null)
                {
                    continue;
                }
                string appId;
                string key;
                try
                {
                    appId = shape.ApplicationId ?? String.Empty;
                    key = shape.ApplicationDataId ?? String.Empty;
                }
                catch
                {
                    continue;
                }
                if (appId != ApplicationId || String.IsNullOrEmpty(key))
                {
                    continue;
                }
                List<ElementId> ids;
                if (!result.TryGetValue(key, out ids))
                {
                    ids = new List<ElementId>();
                    result[key] = ids;
                }
                ids.Add(shape.Id);
            }
            return result;
        }

        /// <summary>
        /// Uses the section box of a 3D view when it is active, else the crop box when that is
        /// active, else returns null. The eight transformed corners are reduced to an axis-aligned
        /// box in model coordinates.
        /// </summary>
        private static KingStudViewBounds ActiveViewBounds(View view)
        {
            if (view == null)
            {
                return null;
            }
            BoundingBoxXYZ source = null;
            try
            {
                View3D view3d = view as View3D;
                if (view3d != null && view3d.IsSectionBoxActive)
                {
                    source = view3d.GetSectionBox();
                }
                else if (view.CropBoxActive)
                {
                    source = view.CropBox;
                }
            }
            catch
            {
                return null;
            }
            if (source == null)
            {
                return null;
            }

            KingStudViewBounds result = new KingStudViewBounds();
            result.MinX = result.MinY = result.MinZ = double.MaxValue;
            result.MaxX = result.MaxY = result.MaxZ = double.MinValue;
            double[] xs = { source.Min.X, source.Max.X };
            double[] ys = { source.Min.Y, source.Max.Y };
            double[] zs = { source.Min.Z, source.Max.Z };
            foreach (double x in xs)
            {
                foreach (double y in ys)
                {
                    foreach (double z in zs)
                    {
                        XYZ p = source.Transform.OfPoint(new XYZ(x, y, z));
                        result.MinX = Math.Min(result.MinX, p.X);
                        result.MinY = Math.Min(result.MinY, p.Y);
                        result.MinZ = Math.Min(result.MinZ, p.Z);
                        result.MaxX = Math.Max(result.MaxX, p.X);
                        result.MaxY = Math.Max(result.MaxY, p.Y);
                        result.MaxZ = Math.Max(result.MaxZ, p.Z);
                    }
                }
            }
            if (view is ViewPlan)
            {
                // Plan crop boxes are thin; do not limit Z.
                result.MinZ = -VeryLarge;
                result.MaxZ = VeryLarge;
            }
            return result;
        }

        /// <summary>
        /// Follows the same order as DoorLevelElement but returns the name of whatever element is
        /// found, Level or not, and an empty string on failure.
        /// </summary>
        private static string DoorLevel(Element door, Document source)
        {
            try
            {
                Element byId = source.GetElement(door.LevelId);
                if (byId != null) return SafeName(byId);
            }
            catch
            {
            }
            try
            {
                Parameter parameter = door.get_Parameter(BuiltInParameter.FAMILY_LEVEL_PARAM);
                if (parameter != null && parameter.StorageType == StorageType.ElementId)
                {
                    Element level = source.GetElement(parameter.AsElementId());
                    if (level != null) return SafeName(level);
                }
            }
            catch
            {
            }
            return String.Empty;
        }

        /// <summary>
        /// Uses the type's UniqueId when the type resolves, and the ElementId string otherwise, so
        /// the two fallbacks produce keys of different forms.
        /// </summary>
        private static string TypeKey(Element element, Document source)
        {
            try
            {
                Element type = source.GetElement(element.GetTypeId());
                return type == null ? IdKey(element.GetTypeId()) : SafeUniqueId(type);
            }
            catch
            {
                return IdKey(element.GetTypeId());
            }
        }

        /// <summary>
        /// Gives "Family : Type" for family instances, otherwise the type's name, and finally the
        /// element's own name.
        /// </summary>
        private static string TypeLabel(Element element, Document source)
        {
            FamilyInstance instance = element as FamilyInstance;
            if (instance != null)
            {
                try
                {
                    return instance.Symbol.Family.Name + " : " + instance.Symbol.Name;
                }
                catch
                {
                }
            }
            try
            {
                Element type = source.GetElement(element.GetTypeId());
                if (type != null) return SafeName(type);
            }
            catch
            {
            }
            return SafeName(element);
        }

        /// <summary>
        /// Builds the text tested by IfcDoorHints: the type label, the element name, and the string
        /// values of the listed IFC parameters, joined by spaces.
        /// </summary>
        private static string ElementNames(Element element, Document source)
        {
            StringBuilder result = new StringBuilder(TypeLabel(element, source));
            result.Append(' ').Append(SafeName(element));
            string[] names = { "IfcName", "IfcObjectType", "IfcType", "IfcExportAs" };
            foreach (string name in names)
            {
                try
                {
                    Parameter parameter = element.LookupParameter(name);
                    if (parameter != null && parameter.StorageType == StorageType.String)
                    {
                        result.Append(' ').Append(parameter.AsString());
                    }
                }
                catch
                {
                }
            }
            return result.ToString();
        }

        /// <summary>
        /// Writes the settings, the candidate and in-scope counts, and then the method and skip
        /// tallies, each sorted by text ignoring case. viewLimitApplied is false when the
        /// active-view option found no box to use.
        /// </summary>
        private static void BuildScopeReport(KingStudResult result, KingStudOptions options, Dictionary<string, int> skips,
            Dictionary<string, int> anchors, Dictionary<string, int> verticals, bool viewLimitApplied)
        {
            result.Report.Add("Source: " + options.Source.DisplayName);
            result.Report.Add("Mode: " + ModeLabel(options.DoorMode) + (options.DiagnosticOnly ? " — PREVIEW ONLY" : string.Empty));
            result.Report.Add("Wall filter: " + WallModeLabel(options.WallMode));
            result.Report.Add("Studs per jamb: " + options.StudsPerJamb);
            result.Report.Add("Stud width: " + FormatInches(options.StudWidthFeet));
            result.Report.Add("Stud depth: " + DepthModeLabel(options.DepthMode));
            result.Report.Add("Door anchor: " + AnchorModeLabel(options.AnchorMode));
            result.Report.Add("Vertical extent: " + HeightModeLabel(options.HeightMode) + "; bottom offset " + FormatInches(options.BottomInsetFeet) + "; top setback " + FormatInches(options.TopInsetFeet));
            result.Report.Add("Active-view limit: " + (options.ActiveViewOnly ? "on" : "off"));
            if (options.ActiveViewOnly && !viewLimitApplied)
            {
                result.Report.Add("  The active view has no usable crop/section box; whole-model scope was used.");
            }
            result.Report.Add("Level filter: " + (String.IsNullOrEmpty(options.LevelFilter) ? "all" : options.LevelFilter));
            result.Report.Add(String.Empty);
            result.Report.Add(result.Candidates + " candidate door(s); " + result.InScope + " doorway(s) in scope.");
            if (anchors != null && anchors.Count > 0)
            {
                result.Report.Add(String.Empty);
                result.Report.Add("Alignment method(s):");
                List<string> lines = new List<string>(anchors.Keys);
                lines.Sort(StringComparer.OrdinalIgnoreCase);
                foreach (string line in lines)
                {
                    result.Report.Add("  " + anchors[line] + " — " + line);
                }
            }
            if (verticals != null && verticals.Count > 0)
            {
                result.Report.Add(String.Empty);
                result.Report.Add("Resolved vertical extent(s):");
                List<string> lines = new List<string>(verticals.Keys);
                lines.Sort(StringComparer.OrdinalIgnoreCase);
                foreach (string line in lines) result.Report.Add("  " + verticals[line] + " — " + line);
            }
            if (skips.Count > 0)
            {
                result.Report.Add(String.Empty);
                result.Report.Add("Skipped:");
                List<string> lines = new List<string>(skips.Keys);
                lines.Sort(StringComparer.OrdinalIgnoreCase);
                foreach (string line in lines)
                {
                    result.Report.Add("  " + skips[line] + " — " + line);
                }
            }
        }

        private static string ModeLabel(KingStudDoorMode mode)
        {
            if (mode == KingStudDoorMode.PickSpecific) return "picked doors";
            if (mode == KingStudDoorMode.RemainingOnly) return "remaining checked door types";
            return "checked door types";
        }

        private static string WallModeLabel(KingStudWallMode mode)
        {
            if (mode == KingStudWallMode.AnyDoor) return "all selected door elements";
            if (mode == KingStudWallMode.AnyWall) return "all wall-hosted doors";
            return "framed/non-masonry walls only";
        }

        private static string DepthModeLabel(KingStudDepthMode mode)
        {
            if (mode == KingStudDepthMode.FullWall) return "full wall thickness";
            if (mode == KingStudDepthMode.Custom) return "custom";
            return "wall core (fallback to full thickness)";
        }

        private static string HeightModeLabel(KingStudHeightMode mode)
        {
            return mode == KingStudHeightMode.WallExtents ? "source wall extents" : "next source level above";
        }

        private static string AnchorModeLabel(KingStudAnchorMode mode)
        {
            if (mode == KingStudAnchorMode.OpeningCenter) return "family origin is opening center";
            if (mode == KingStudAnchorMode.JambHand) return "family origin is jamb — hand direction";
            if (mode == KingStudAnchorMode.JambOpposite) return "family origin is jamb — opposite hand";
            return "automatic — exact wall cut first";
        }

        /// <summary>
        /// Converts feet to inches rounded to three decimals; 0.125 gives "1.5 in".
        /// </summary>
        private static string FormatInches(double feet)
        {
            return Math.Round(feet * 12.0, 3) + " in";
        }

        /// <summary>
        /// A missing key reads as zero through TryGetValue, so the first occurrence stores 1.
        /// </summary>
        private static void AddReason(Dictionary<string, int> reasons, string reason)
        {
            int count;
            reasons.TryGetValue(reason, out count);
            reasons[reason] = count + 1;
        }

        /// <summary>
        /// Null becomes an empty string. Only writable string parameters are set, and every error
        /// is ignored.
        /// </summary>
        private static void SetText(Element element, string name, string value)
        {
            try
            {
                Parameter parameter = element.LookupParameter(name);
                if (parameter != null && !parameter.IsReadOnly && parameter.StorageType == StorageType.String)
                {
                    parameter.Set(value ?? String.Empty);
                }
            }
            catch
            {
            }
        }

        private static void SetLength(Element element, string name, double value)
        {
            try
            {
                Parameter parameter = element.LookupParameter(name);
                if (parameter != null && !parameter.IsReadOnly && parameter.StorageType == StorageType.Double)
                {
                    parameter.Set(value);
                }
            }
            catch
            {
            }
        }

        /// <summary>
        /// Compares the element's category id with the built-in category id; elements without a
        /// category give false.
        /// </summary>
        private static bool CategoryIs(Element element, BuiltInCategory category)
        {
            return element != null && element.Category != null && element.Category.Id.Equals(new ElementId(category));
        }

        private static bool IsGeneric(Element element)
        {
            return CategoryIs(element, BuiltInCategory.OST_GenericModel);
        }

        /// <summary>
        /// Public so that callers build SelectedElementIds entries in exactly the form Run looks
        /// up; a null id gives an empty string.
        /// </summary>
        public static string IdKey(ElementId id)
        {
            return id == null ? String.Empty : id.ToString();
        }

        /// <summary>
        /// Falls back to the ElementId string when UniqueId is null or throws.
        /// </summary>
        private static string SafeUniqueId(Element element)
        {
            try { return element.UniqueId ?? IdKey(element.Id); }
            catch { return IdKey(element.Id); }
        }

        private static string SafeName(Element element)
        {
            try { return element == null ? String.Empty : element.Name ?? String.Empty; }
            catch { return String.Empty; }
        }

        private static string SafeDocumentName(Document document)
        {
            try { return document == null ? String.Empty : document.Title ?? String.Empty; }
            catch { return String.Empty; }
        }

        private static string SafePath(Document document)
        {
            try { return document == null ? String.Empty : document.PathName ?? String.Empty; }
            catch { return String.Empty; }
        }

    }
}
