using System;
using System.Collections.Generic;
using System.Linq;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Mechanical;

namespace BrimeVo.Core
{
    /// <summary>Levels host ducts and flattens one face of duct transitions.</summary>
    public static class DuctAssistService
    {
        /// <summary>
        /// Revit measures length in feet, so this is 0.0625 in expressed in feet. Every position,
        /// height, slope and flatness comparison in this class uses it.
        /// </summary>
        private const double PositionTolerance = 0.0625 / 12.0; // 0.0625 in
        private const double SlopeTolerance = 0.0625 / 12.0; // 0.0625 in

        /// <summary>
        /// Moves each straight horizontal duct so that its top, bottom or centre sits
        /// targetAboveLevel feet above its reference level. Each duct gets its own transaction and
        /// is kept only if the move leaves its connections and its unselected neighbours intact.
        /// Every id ends up counted once as Changed, Unchanged or Skipped.
        /// </summary>
        public static DuctAssistReport SetElevation(Document document, IList<ElementId> ductIds, double targetAboveLevel, DuctElevationFace face)
        {
            var report = new DuctAssistReport();
            // Ducts in the selection are expected to move together, so they are excluded from the
            // neighbour-movement check further down.
            var selected = new HashSet<ElementId>(ductIds);
            foreach (var id in ductIds)
            {
                try
                {
                    var duct = document.GetElement(id) as Duct;
                    if (duct == null) { Skip(report, id, "not a host-model duct"); continue; }
                    if (duct.Pinned || duct.GroupId != ElementId.InvalidElementId) { Skip(report, id, "pinned or in a model group"); continue; }
                    DuctProfile profile;
                    string problem;
                    if (!TryReadProfile(duct, out profile, out problem)) { Skip(report, id, problem); continue; }

                    // Converts the requested face into the centreline height. Example: Top with a
                    // 2 ft tall duct gives an edgeOffset of -1, so a 9 ft target puts the centre
                    // at level + 8 ft. Any face other than Top or Bottom targets the centre
                    // directly.
                    var edgeOffset = face == DuctElevationFace.Top ? -profile.HalfHeight
                        : face == DuctElevationFace.Bottom ? profile.HalfHeight
                        : 0.0;
                    var desiredZ = profile.LevelZ + targetAboveLevel + edgeOffset;
                    // A duct already within tolerance is counted Unchanged and no transaction is
                    // opened.
                    if (Math.Abs(desiredZ - profile.CenterZ) <= PositionTolerance) { report.Unchanged++; continue; }

                    // Both snapshots are taken before the transaction starts, so the checks after
                    // regeneration compare against the untouched model.
                    var originalOwners = ConnectionOwners(duct);
                    var unselectedNeighbors = CaptureUnselectedNeighbors(document, duct, selected);
                    using (var transaction = new Transaction(document, "BrimeVo MEP - set duct elevation"))
                    {
                        transaction.Start();
                        try
                        {
                            // LevelOffset is measured from the reference level's elevation, so the
                            // absolute target is converted back to a level-relative value.
                            duct.LevelOffset = desiredZ - profile.LevelZ;
                            // Regenerate makes the duct's location and its connected elements
                            // reflect the new offset before they are verified.
                            document.Regenerate();
                            var updatedDuct = document.GetElement(id) as Duct;
                            DuctProfile updated;
                            // The duct is re-read and must meet four conditions: it still yields a
                            // profile, its centre landed within tolerance, it is attached to
                            // exactly the same set of elements, and no captured unselected element
                            // moved. Any failure throws so the catch rolls the change back.
                            if (updatedDuct == null || !TryReadProfile(updatedDuct, out updated, out problem)
                                || Math.Abs(updated.CenterZ - desiredZ) > PositionTolerance
                                || !originalOwners.SetEquals(ConnectionOwners(updatedDuct))
                                || NeighborsMoved(document, unselectedNeighbors))
                            {
                                throw new InvalidOperationException("Revit could not reach the requested elevation without changing a connection or moving unselected neighboring ductwork.");
                            }
                            // A commit that does not end Committed is treated like a verification
                            // failure and reported as a skip.
                            if (transaction.Commit() != TransactionStatus.Committed) throw new InvalidOperationException("Revit did not commit the elevation change.");
                            report.Changed++;
                        }
                        catch (Exception ex)
                        {
                            // Rollback is attempted only while the transaction is still Started.
                            // After a failed Commit the status is no longer Started.
                            if (transaction.GetStatus() == TransactionStatus.Started) transaction.RollBack();
                            Skip(report, id, ex.Message);
                        }
                    }
                }
                catch (Exception ex) { Skip(report, id, ex.Message); }
            }
            return report;
        }

        /// <summary>
        /// For each duct transition, searches for a value of its OffsetHeight instance parameter
        /// that puts the top or bottom edges of both ends at the same height. Candidates are tried
        /// one by one inside sub-transactions of a single transaction per fitting, and the first
        /// one that passes every check is committed. allowConnectedBranch lets the duct run on the
        /// small end move.
        /// </summary>
        public static DuctAssistReport FlattenTransitions(Document document, IList<ElementId> fittingIds, DuctTransitionFace face, bool allowConnectedBranch)
        {
            var report = new DuctAssistReport();
            foreach (var id in fittingIds)
            {
                try
                {
                    var fitting = document.GetElement(id) as FamilyInstance;
                    TransitionInfo info;
                    string problem;
                    if (!TryReadTransition(fitting, out info, out problem)) { Skip(report, id, problem); continue; }
                    if (fitting.Pinned || fitting.GroupId != ElementId.InvalidElementId) { Skip(report, id, "pinned or in a model group"); continue; }
                    var offsetHeight = FindHeightOffset(fitting);
                    if (offsetHeight == null) { Skip(report, id, "family has no editable instance OffsetHeight parameter"); continue; }

                    // desiredDifference is the current edge mismatch at the original parameter
                    // value. It serves as the first point of the secant estimate made inside the
                    // loop.
                    var desiredDifference = EdgeDifference(info, face);
                    if (Math.Abs(desiredDifference) <= PositionTolerance) { report.Unchanged++; continue; }
                    var original = offsetHeight.AsDouble();
                    // The search window is the larger of 4 ft and four times the large end's half
                    // height. Example: a half height of 1.5 ft allows ±6 ft, while a half height
                    // of 0.5 ft allows ±4 ft.
                    var maxInputChange = Math.Max(4.0, 4.0 * info.Large.HalfHeight);
                    var candidates = new List<double>();
                    // The measured mismatch is applied in both directions, because the shown code
                    // does not fix which sign of change lowers the small end.
                    AddCandidate(candidates, original - desiredDifference, original, maxInputChange);
                    AddCandidate(candidates, original + desiredDifference, original, maxInputChange);
                    // These candidates are absolute values built from the half-height difference,
                    // not shifts from the original. Example: half heights of 1 ft and 0.5 ft add
                    // 0.5, -0.5, 1.0 and -1.0, each filtered by AddCandidate.
                    var halfHeightDelta = info.Large.HalfHeight - info.Small.HalfHeight;
                    AddCandidate(candidates, halfHeightDelta, original, maxInputChange);
                    AddCandidate(candidates, -halfHeightDelta, original, maxInputChange);
                    AddCandidate(candidates, 2.0 * halfHeightDelta, original, maxInputChange);
                    AddCandidate(candidates, -2.0 * halfHeightDelta, original, maxInputChange);

                        // Neighbour connections, downstream connections and far-end positions are
                        // captured before any change, so each attempt is compared with the
                        // original model.
                        var largeNeighbor = document.GetElement(info.Large.NeighborId);
                        var smallNeighbor = document.GetElement(info.Small.NeighborId);
                        var largeConnections = PhysicalConnections(largeNeighbor);
                        var smallConnections = PhysicalConnections(smallNeighbor);
                        var largeEndPositions = ConnectedEndPositions(largeNeighbor, id);
                        var smallEndPositions = ConnectedEndPositions(smallNeighbor, id);
                        var largeDownstream = DownstreamConnections(document, largeNeighbor, id);
                        var smallDownstream = DownstreamConnections(document, smallNeighbor, id);
                        var verified = false;
                        using (var transaction = new Transaction(document, "BrimeVo MEP - flatten duct transition"))
                        {
                            transaction.Start();
                            try
                            {
                                // The candidate list can grow during the loop through the secant
                                // step, so its Count is re-read on every pass. The total is capped
                                // at ten attempts.
                                for (var attempt = 0; attempt < candidates.Count && attempt < 10; attempt++)
                                {
                                    var candidate = candidates[attempt];
                                    using (var subTransaction = new SubTransaction(document))
                                    {
                                        subTransaction.Start();
                                        try
                                        {
                                            // The fitting and its parameter are looked up again
                                            // because earlier attempts were rolled back and the
                                            // document regenerated.
                                            var candidateOffsetHeight = FindHeightOffset(document.GetElement(id) as FamilyInstance);
                                            if (candidateOffsetHeight == null || !candidateOffsetHeight.Set(candidate)) throw new InvalidOperationException("OffsetHeight is not writable.");
                                            document.Regenerate();
                                            TransitionInfo updated;
                                            // An attempt counts only if the same two connectors
                                            // remain joined to the same neighbour connectors with
                                            // unchanged sizes.
                                            if (!TryReadTransition(document.GetElement(id) as FamilyInstance, out updated, out problem) || !SameTransitionEnds(info, updated))
                                                throw new InvalidOperationException("Transition connections changed.");
                                            var difference = EdgeDifference(updated, face);
                                            if (Math.Abs(difference) > PositionTolerance)
                                            {
                                                // This is a secant step that treats the edge
                                                // difference as linear in the parameter. Example:
                                                // original 0 with difference 0.5, and candidate -0.5
                                                // giving 0.25, yields inputDelta -0.25 and a new
                                                // candidate of -1.0, which is appended to be tried
                                                // later.
                                                var inputDelta = difference - desiredDifference;
                                                if (Math.Abs(inputDelta) > 1e-6) AddCandidate(candidates, original - desiredDifference * (candidate - original) / inputDelta, original, maxInputChange);
                                                // Throwing sends control to the catch, which undoes
                                                // this attempt before the next candidate is tried.
                                                throw new InvalidOperationException("Face is not flat.");
                                            }
                                            // The large end must stay put, while the small end may
                                            // move up to the search window. The neighbours and the
                                            // elements beyond them must keep every connection. The
                                            // large neighbour's other ends must not move, and the
                                            // same holds for the small neighbour's ends unless
                                            // allowConnectedBranch is set.
                                            if (info.Large.Origin.DistanceTo(updated.Large.Origin) > PositionTolerance
                                                || info.Small.Origin.DistanceTo(updated.Small.Origin) > maxInputChange
                                                || !SameNeighborConnections(document, info, largeConnections, smallConnections)
                                                || !SameDownstreamConnections(document, largeDownstream)
                                                || !SameDownstreamConnections(document, smallDownstream)
                                                || !ConnectedEndsStationary(document, info.Large.NeighborId, id, largeEndPositions)
                                                || (!allowConnectedBranch && !ConnectedEndsStationary(document, info.Small.NeighborId, id, smallEndPositions)))
                                            {
                                                throw new InvalidOperationException("Connected ductwork would move or disconnect.");
                                            }
                                            // The first candidate that passes is kept and the
                                            // search stops.
                                            subTransaction.Commit();
                                            verified = true;
                                            break;
                                        }
                                        catch
                                        {
                                            // Any exception, including a failed Set, rolls back
                                            // only this attempt. Regenerate then restores the
                                            // geometry for the next candidate's reads.
                                            if (subTransaction.GetStatus() == TransactionStatus.Started) subTransaction.RollBack();
                                            document.Regenerate();
                                        }
                                    }
                                }
                                // When no candidate passed, the outer transaction is rolled back
                                // in the catch. The message hint depends on whether branch
                                // movement was already allowed.
                                if (!verified) throw new InvalidOperationException("no verified flat face could be made with this family's OffsetHeight. The fitting and connected run were left unchanged" + (allowConnectedBranch ? ". The family may not support this offset in the current route" : "; try allowing downstream-run movement if a bend follows it"));
                                if (transaction.Commit() != TransactionStatus.Committed) throw new InvalidOperationException("Revit did not commit the transition change.");
                                report.Changed++;
                            }
                            catch (Exception ex)
                            {
                                // This rolls back any committed sub-transaction as well, so a
                                // failed fitting leaves the model unchanged.
                                if (transaction.GetStatus() == TransactionStatus.Started) transaction.RollBack();
                                Skip(report, id, ex.Message);
                            }
                        }
                }
                catch (Exception ex) { Skip(report, id, ex.Message); }
            }
            return report;
        }

        /// <summary>
        /// All values are in feet. CenterZ and LevelZ are absolute elevations, and HalfHeight is
        /// the vertical half extent of the duct section.
        /// </summary>
        private sealed class DuctProfile { public double HalfHeight, CenterZ, LevelZ; }

        /// <summary>
        /// Accepts only a line whose two endpoints lie within tolerance of the same Z and which has
        /// a reference level. The first End connector found supplies the cross-section size.
        /// CenterZ is the mean of the endpoint heights.
        /// </summary>
        private static bool TryReadProfile(Duct duct, out DuctProfile profile, out string problem)
        {
            profile = null;
            problem = string.Empty;
            if (duct == null) { problem = "duct is unavailable"; return false; }
            var curve = duct.Location as LocationCurve;
            var line = curve == null ? null : curve.Curve as Line;
            if (line == null || Math.Abs(line.GetEndPoint(0).Z - line.GetEndPoint(1).Z) > PositionTolerance) { problem = "only horizontal straight ducts are supported"; return false; }
            var level = duct.ReferenceLevel;
            if (level == null) { problem = "duct has no reference level"; return false; }
            Connector connector = null;
            foreach (Connector candidate in duct.ConnectorManager.Connectors)
            {
                if (candidate.ConnectorType == ConnectorType.End && connector == null)
                {
                    connector = candidate;
                }
            }
            double half;
            if (connector == null || !TryVerticalHalfExtent(connector, out half)) { problem = "duct connector shape is unsupported"; return false; }
            profile = new DuctProfile { HalfHeight = half, CenterZ = (line.GetEndPoint(0).Z + line.GetEndPoint(1).Z) * .5, LevelZ = level.Elevation };
            return true;
        }

        /// <summary>
        /// Round connectors use their radius. Rectangular and oval connectors project width along
        /// BasisX and height along BasisY onto world Z. Example: width 2 and height 1 with a
        /// vertical BasisY give 0.5, while a vertical BasisX gives 1. Other shapes stay at 0 and
        /// fail the 1e-4 check.
        /// </summary>
        private static bool TryVerticalHalfExtent(Connector connector, out double half)
        {
            half = 0.0;
            if (connector.Shape == ConnectorProfileType.Round) half = connector.Radius;
            else if (connector.Shape == ConnectorProfileType.Rectangular || connector.Shape == ConnectorProfileType.Oval)
            {
                var transform = connector.CoordinateSystem;
                half = (Math.Abs(transform.BasisX.Z) * connector.Width + Math.Abs(transform.BasisY.Z) * connector.Height) / 2.0;
            }
            return half > 1e-4;
        }

        /// <summary>
        /// ConnectorId is the fitting's own connector. NeighborId and NeighborConnectorId identify
        /// the single end connector physically joined to it. CenterZ copies Origin.Z at the moment
        /// it was read.
        /// </summary>
        private sealed class TransitionEnd
        {
            public int ConnectorId;
            public ElementId NeighborId;
            public int NeighborConnectorId;
            public XYZ Origin;
            public double CenterZ;
            public double HalfHeight;
        }

        /// <summary>
        /// Large is the end with the greater vertical half extent. TryReadTransition guarantees the
        /// two extents differ.
        /// </summary>
        private sealed class TransitionInfo { public TransitionEnd Large, Small; }

        /// <summary>
        /// Requires a Duct Fitting whose mechanical part type is Transition. Every HVAC end must be
        /// rectangular, measurable and joined to exactly one end connector on another element.
        /// There must be exactly two such ends, with distinct neighbours and different heights.
        /// </summary>
        private static bool TryReadTransition(FamilyInstance fitting, out TransitionInfo info, out string problem)
        {
            info = null;
            problem = string.Empty;
            if (fitting == null || fitting.Category == null || !fitting.Category.Id.Equals(new ElementId(BuiltInCategory.OST_DuctFitting))
                || !(fitting.MEPModel is MechanicalFitting) || ((MechanicalFitting)fitting.MEPModel).PartType != PartType.Transition) { problem = "not a duct transition fitting"; return false; }
            var ends = new List<TransitionEnd>();
            foreach (Connector connector in fitting.MEPModel.ConnectorManager.Connectors)
            {
                // Only HVAC end connectors count toward the two ends. Other connectors are ignored
                // rather than rejected.
                if (connector.ConnectorType != ConnectorType.End || connector.Domain != Domain.DomainHvac) continue;
                if (connector.Shape != ConnectorProfileType.Rectangular)
                {
                    problem = "only rectangular transition ends are supported";
                    return false;
                }
                double half;
                if (!TryVerticalHalfExtent(connector, out half))
                {
                    problem = "transition connector size is unavailable";
                    return false;
                }
                Connector neighbor = null;
                foreach (Connector reference in connector.AllRefs)
                {
                    // A reference counts only if it is an HVAC end connector owned by a different
                    // element and actually connected, which filters out the fitting's own
                    // connectors.
                    if (reference.ConnectorType == ConnectorType.End && reference.Domain == Domain.DomainHvac && reference.Owner != null && !reference.Owner.Id.Equals(fitting.Id) && connector.IsConnectedTo(reference))
                    {
                        if (neighbor != null) { problem = "a transition end has multiple physical connections"; return false; }
                        neighbor = reference;
                    }
                }
                if (neighbor == null) { problem = "both transition ends must be physically connected"; return false; }
                ends.Add(new TransitionEnd { ConnectorId = connector.Id, NeighborId = neighbor.Owner.Id, NeighborConnectorId = neighbor.Id, Origin = connector.Origin, CenterZ = connector.Origin.Z, HalfHeight = half });
            }
            if (ends.Count != 2 || ends[0].NeighborId.Equals(ends[1].NeighborId)) { problem = "transition needs two distinct connected ends"; return false; }
            // Equal heights leave nothing to flatten and would make Large and Small ambiguous.
            if (Math.Abs(ends[0].HalfHeight - ends[1].HalfHeight) < PositionTolerance) { problem = "both ends have the same vertical size"; return false; }
            info = new TransitionInfo { Large = ends[0].HalfHeight > ends[1].HalfHeight ? ends[0] : ends[1], Small = ends[0].HalfHeight > ends[1].HalfHeight ? ends[1] : ends[0] };
            return true;
        }

        /// <summary>
        /// Returns the small end's edge minus the large end's edge, using bottoms for FlatBottom
        /// and tops otherwise. Example: a large end with centre 10 and half height 1 has its bottom
        /// at 9. A small end with centre 10 and half height 0.5 has its bottom at 9.5, giving +0.5.
        /// Zero means the face is flat.
        /// </summary>
        private static double EdgeDifference(TransitionInfo info, DuctTransitionFace face)
        {
            return face == DuctTransitionFace.FlatBottom
                ? (info.Small.CenterZ - info.Small.HalfHeight) - (info.Large.CenterZ - info.Large.HalfHeight)
                : (info.Small.CenterZ + info.Small.HalfHeight) - (info.Large.CenterZ + info.Large.HalfHeight);
        }

        /// <summary>
        /// Tries two spellings of the name. The parameter must be a writable double whose owning
        /// element is the fitting itself.
        /// </summary>
        private static Parameter FindHeightOffset(FamilyInstance fitting)
        {
            if (fitting == null) return null;
            foreach (var name in new[] { "OffsetHeight", "Offset Height" })
            {
                var parameter = fitting.LookupParameter(name);
                if (parameter != null && !parameter.IsReadOnly && parameter.StorageType == StorageType.Double && parameter.Element != null && parameter.Element.Id.Equals(fitting.Id)) return parameter;
            }
            return null;
        }

        /// <summary>
        /// Compares identity and size only. Positions are checked separately because the small end
        /// is allowed to move.
        /// </summary>
        private static bool SameTransitionEnds(TransitionInfo before, TransitionInfo after)
        {
            return SameEnd(before.Large, after.Large) && SameEnd(before.Small, after.Small);
        }

        private static bool SameEnd(TransitionEnd before, TransitionEnd after)
        {
            return before.ConnectorId == after.ConnectorId && before.NeighborId.Equals(after.NeighborId)
                && before.NeighborConnectorId == after.NeighborConnectorId
                && Math.Abs(before.HalfHeight - after.HalfHeight) <= PositionTolerance;
        }

        /// <summary>
        /// Skips values that are NaN or infinite, outside maxAdjustment of the original, or equal
        /// to the original within 1e-6. Duplicates within 1e-6 are also skipped. Insertion order is
        /// the order in which candidates are tried.
        /// </summary>
        private static void AddCandidate(List<double> candidates, double candidate, double original, double maxAdjustment)
        {
            if (double.IsNaN(candidate) || double.IsInfinity(candidate) || Math.Abs(candidate - original) > maxAdjustment || Math.Abs(candidate - original) < 1e-6) return;
            foreach (var existing in candidates)
            {
                if (Math.Abs(existing - candidate) < 1e-6) return;
            }
            candidates.Add(candidate);
        }

        /// <summary>
        /// Ducts use their own connector manager and family instances use their MEP model's
        /// manager. Any other element yields an empty list.
        /// </summary>
        private static List<Connector> EndConnectors(Element element)
        {
            var result = new List<Connector>();
            var duct = element as Duct;
            var fitting = element as FamilyInstance;
            var manager = duct != null ? duct.ConnectorManager : (fitting != null && fitting.MEPModel != null ? fitting.MEPModel.ConnectorManager : null);
            if (manager == null) return result;
            foreach (Connector connector in manager.Connectors)
            {
                if (connector.ConnectorType == ConnectorType.End && connector.Domain == Domain.DomainHvac) result.Add(connector);
            }
            return result;
        }

        /// <summary>
        /// Each connection is encoded as "connectorId:ownerId:referenceConnectorId" so that
        /// snapshots compare by value with SetEquals. A null element gives an empty set.
        /// </summary>
        private static HashSet<string> PhysicalConnections(Element element)
        {
            var result = new HashSet<string>();
            if (element == null) return result;
            foreach (var connector in EndConnectors(element))
            {
                foreach (Connector reference in connector.AllRefs)
                {
                    if (reference.ConnectorType == ConnectorType.End && reference.Domain == Domain.DomainHvac
                        && reference.Owner != null && !reference.Owner.Id.Equals(element.Id) && connector.IsConnectedTo(reference))
                    {
                        result.Add(connector.Id + ":" + reference.Owner.Id + ":" + reference.Id);
                    }
                }
            }
            return result;
        }

        /// <summary>
        /// Both neighbours must keep exactly the connections captured before the transaction.
        /// </summary>
        private static bool SameNeighborConnections(Document document, TransitionInfo info, HashSet<string> large, HashSet<string> small)
        {
            return large.SetEquals(PhysicalConnections(document.GetElement(info.Large.NeighborId)))
                && small.SetEquals(PhysicalConnections(document.GetElement(info.Small.NeighborId)));
        }

        /// <summary>
        /// For each element attached to the neighbour, other than the transition, records that
        /// element's own connection set. Only the first sighting of an owner is kept.
        /// </summary>
        private static Dictionary<ElementId, HashSet<string>> DownstreamConnections(Document document, Element neighbor, ElementId transitionId)
        {
            var result = new Dictionary<ElementId, HashSet<string>>();
            if (neighbor == null) return result;
            foreach (var connector in EndConnectors(neighbor))
            {
                foreach (Connector reference in connector.AllRefs)
                {
                    if (reference.ConnectorType == ConnectorType.End && reference.Domain == Domain.DomainHvac
                        && reference.Owner != null && !reference.Owner.Id.Equals(neighbor.Id) && !reference.Owner.Id.Equals(transitionId)
                        && connector.IsConnectedTo(reference) && !result.ContainsKey(reference.Owner.Id))
                    {
                        result.Add(reference.Owner.Id, PhysicalConnections(document.GetElement(reference.Owner.Id)));
                    }
                }
            }
            return result;
        }

        /// <summary>
        /// Elements that cannot be found afterwards yield an empty set, which fails the comparison
        /// unless they had no connections before.
        /// </summary>
        private static bool SameDownstreamConnections(Document document, Dictionary<ElementId, HashSet<string>> before)
        {
            foreach (var item in before)
            {
                if (!item.Value.SetEquals(PhysicalConnections(document.GetElement(item.Key)))) return false;
            }
            return true;
        }

        /// <summary>
        /// Records the origin of each end of the element that is joined to something other than the
        /// transition. Ends that are free or joined only to the transition are left out, and each
        /// connector is recorded once because of the break.
        /// </summary>
        private static Dictionary<int, XYZ> ConnectedEndPositions(Element element, ElementId transitionId)
        {
            var result = new Dictionary<int, XYZ>();
            if (element == null) return result;
            foreach (var connector in EndConnectors(element))
            {
                foreach (Connector reference in connector.AllRefs)
                {
                    if (reference.ConnectorType == ConnectorType.End && reference.Domain == Domain.DomainHvac
                        && reference.Owner != null && !reference.Owner.Id.Equals(element.Id) && !reference.Owner.Id.Equals(transitionId)
                        && connector.IsConnectedTo(reference))
                    {
                        result[connector.Id] = connector.Origin;
                        break;
                    }
                }
            }
            return result;
        }

        /// <summary>
        /// A changed count of connected ends, a missing connector or a shift beyond tolerance all
        /// count as movement.
        /// </summary>
        private static bool ConnectedEndsStationary(Document document, ElementId neighborId, ElementId transitionId, Dictionary<int, XYZ> before)
        {
            var after = ConnectedEndPositions(document.GetElement(neighborId), transitionId);
            if (before.Count != after.Count) return false;
            foreach (var item in before)
            {
                XYZ point;
                if (!after.TryGetValue(item.Key, out point) || item.Value.DistanceTo(point) > PositionTolerance) return false;
            }
            return true;
        }

        /// <summary>
        /// Collects every element referenced by the duct's end connectors in any domain, excluding
        /// the duct itself.
        /// </summary>
        private static HashSet<ElementId> ConnectionOwners(Duct duct)
        {
            var result = new HashSet<ElementId>();
            if (duct == null) return result;
            foreach (Connector connector in duct.ConnectorManager.Connectors)
            {
                if (connector.ConnectorType == ConnectorType.End)
                {
                    foreach (Connector reference in connector.AllRefs)
                    {
                        if (!reference.Owner.Id.Equals(duct.Id)) result.Add(reference.Owner.Id);
                    }
                }
            }
            return result;
        }

        /// <summary>
        /// Looks only through neighbours that are family instances with an MEP model. It records
        /// the location of elements one step beyond them, excluding the duct, that neighbour and
        /// selected elements. The neighbour itself may move, but what lies beyond it should not.
        /// Elements without a curve or point location are not tracked.
        /// </summary>
        private static Dictionary<ElementId, XYZ[]> CaptureUnselectedNeighbors(Document document, Duct duct, HashSet<ElementId> selected)
        {
            var result = new Dictionary<ElementId, XYZ[]>();
            foreach (var neighborId in ConnectionOwners(duct))
            {
                var neighbor = document.GetElement(neighborId) as FamilyInstance;
                if (neighbor == null || neighbor.MEPModel == null) continue;
                foreach (Connector connector in neighbor.MEPModel.ConnectorManager.Connectors)
                {
                    foreach (Connector reference in connector.AllRefs)
                    {
                        var owner = reference.Owner;
                        if (owner == null || owner.Id.Equals(duct.Id) || owner.Id.Equals(neighborId) || selected.Contains(owner.Id) || result.ContainsKey(owner.Id)) continue;
                        var anchors = LocationAnchors(owner);
                        if (anchors != null) result.Add(owner.Id, anchors);
                    }
                }
            }
            return result;
        }

        /// <summary>
        /// Returns true as soon as any tracked element's location differs from its snapshot.
        /// </summary>
        private static bool NeighborsMoved(Document document, Dictionary<ElementId, XYZ[]> snapshots)
        {
            foreach (var snapshot in snapshots)
            {
                if (AnchorsMoved(snapshot.Value, LocationAnchors(document.GetElement(snapshot.Key)))) return true;
            }
            return false;
        }

        /// <summary>
        /// Curve-based elements give their two endpoints and point-based elements give their point.
        /// Any other location yields null.
        /// </summary>
        private static XYZ[] LocationAnchors(Element element)
        {
            if (element == null) return null;
            var curve = element.Location as LocationCurve;
            if (curve != null) return new[] { curve.Curve.GetEndPoint(0), curve.Curve.GetEndPoint(1) };
            var point = element.Location as LocationPoint;
            if (point != null) return new[] { point.Point };
            return null;
        }

        /// <summary>
        /// A missing snapshot or a change in the number of anchors counts as movement. Otherwise
        /// the anchors are compared pairwise in order against the tolerance.
        /// </summary>
        private static bool AnchorsMoved(XYZ[] before, XYZ[] after)
        {
            if (before == null || after == null || before.Length != after.Length) return true;
            for (var i = 0; i < before.Length; i++)
            {
                if (before[i].DistanceTo(after[i]) > PositionTolerance) return true;
            }
            return false;
        }

        /// <summary>
        /// Each skip increments the count and adds a line naming the element id and the reason.
        /// </summary>
        private static void Skip(DuctAssistReport report, ElementId id, string reason)
        {
            report.Skipped++;
            report.Details.Add("Element " + id + ": " + reason);
        }
    }
}
