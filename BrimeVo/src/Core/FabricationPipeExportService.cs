/*
 * Converts fabrication pipework into native pipes and fittings in the host model. Convert gathers
 * the parts, either the picked ones or their whole connected run, and turns each round straight
 * into a Pipe. Straight parts that become pipes are recorded in a dictionary. The second loop
 * relies on that dictionary to find the new pipe connectors that a fitting must join. Parts that
 * cannot become a fitting are reported as gaps. In preview mode nothing is created and only report
 * lines are written.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Plumbing;

namespace BrimeVo.Core
{
    /// <summary>One host or linked document that pipes are read from.</summary>
    public sealed class FabricationPipeSource
    {
        public Document Document;
        public RevitLinkInstance Link;
        public string DisplayName;
        /// <summary>
        /// A source is the host model exactly when no link instance is attached.
        /// </summary>
        public bool IsHost { get { return Link == null; } }
        /// <summary>
        /// Maps linked-model coordinates into the host. For the host it is identity.
        /// </summary>
        public Transform ToHost = Transform.Identity;
        public override string ToString() { return DisplayName; }
    }

    public sealed class FabricationPipeTraceOptions
    {
        public FabricationPipeSource Source;
        public ElementId PipeTypeId;
        public ElementId SystemTypeId;
        /// <summary>
        /// When set, Convert only reports what it would create, and the type and system ids are not
        /// used.
        /// </summary>
        public bool PreviewOnly;
        /// <summary>
        /// Both options default to true, so tracing and fitting creation happen unless turned off.
        /// </summary>
        public bool TraceConnectedRun = true;
        public bool CreateFittings = true;
    }
    public sealed class FabricationPipeResult
    {
        /// <summary>
        /// Straights counts every round straight found, even in preview, while Pipes and Fittings
        /// count only elements actually created.
        /// </summary>
        public int Straights, Pipes, Fittings, Gaps;
        public bool Changed { get { return Pipes > 0 || Fittings > 0; } }
        /// <summary>
        /// The first line names the source, and Convert inserts the summary line at index 1 once
        /// all parts are processed.
        /// </summary>
        public readonly List<string> Report = new List<string>();
    }

    /// <summary>
    /// Rebuilds fabrication pipework as native Pipe: the connected run of the picked parts, each
    /// round straight as a Pipe at the transformed source points, standard fittings through the
    /// pipe type's routing preferences where straights meet, and every other part as a gap.
    /// </summary>
    public static class FabricationPipeExportService
    {
        public static List<FabricationPipeSource> CollectSources(Document host)
        {
            // The host is always the first entry and keeps the identity transform.
            var sources = new List<FabricationPipeSource> { new FabricationPipeSource { Document = host, DisplayName = "Host model - " + host.Title } };
            foreach (RevitLinkInstance link in new FilteredElementCollector(host).OfClass(typeof(RevitLinkInstance)))
            {
                Document linked = link.GetLinkDocument();
                // Links whose document is not loaded return no document and are left out.
                if (linked == null) continue;
                sources.Add(new FabricationPipeSource { Document = linked, Link = link, ToHost = link.GetTotalTransform(), DisplayName = "[RVT] " + link.Name });
            }
            return sources;
        }

        public static bool IsFabricationPipework(Element element)
        {
            return element is FabricationPart && element.Category != null && element.Category.Id == new ElementId(BuiltInCategory.OST_FabricationPipework);
        }

        /// <summary>Converts the picked parts (their whole connected run when tracing); needs an open Transaction unless previewing.</summary>
        public static FabricationPipeResult Convert(Document host, IList<Element> picked, FabricationPipeTraceOptions options)
        {
            var result = new FabricationPipeResult();
            // Without tracing, any picked element that is not a FabricationPart is dropped.
            List<FabricationPart> parts = options.TraceConnectedRun ? TraceRun(picked) : picked.OfType<FabricationPart>().ToList();
            result.Report.Add("Source: " + options.Source.DisplayName + "; " + parts.Count + " part(s)" + (options.TraceConnectedRun ? " in the connected run" : ""));

            // Each round straight becomes a Pipe between its end connectors, mapped into the host.
            var pipes = new Dictionary<FabricationPart, Pipe>();
            foreach (FabricationPart part in parts.Where(IsRoundStraight))
            {
                result.Straights++;
                List<Connector> ends = EndConnectors(part);
                // The order of ends[0] and ends[1] matters, because PipeEnd later finds the pipe
                // connector at the same index.
                XYZ start = options.Source.ToHost.OfPoint(ends[0].Origin), end = options.Source.ToHost.OfPoint(ends[1].Origin);
                if (options.PreviewOnly) { result.Report.Add("Straight " + Describe(part, options) + " -> Pipe " + Point(start) + " to " + Point(end)); continue; }
                // The level is the one under the lower of the two endpoints.
                Pipe pipe = Pipe.Create(host, options.SystemTypeId, options.PipeTypeId, LevelFor(host, Math.Min(start.Z, end.Z)).Id, start, end);
                // The diameter is taken from the first end, for example a radius of 0.0417 ft
                // gives a diameter of 0.0833 ft.
                pipe.get_Parameter(BuiltInParameter.RBS_PIPE_DIAMETER_PARAM).Set(ends[0].Radius * 2);
                pipes[part] = pipe;
                result.Pipes++;
            }

            // Where straights meet through a part, the native fitting for that meeting is tried.
            foreach (FabricationPart part in parts.Where(p => !IsRoundStraight(p)))
            {
                List<Connector> meeting = new List<Connector>();
                // Starting from CreateFittings means that, with fittings turned off, every part
                // that is not a straight is sent to the gaps.
                bool allStraights = options.CreateFittings;
                foreach (Connector connector in EndConnectors(part))
                {
                    // Only the first connected reference whose owner is a round fabrication
                    // straight is used for each end.
                    Connector other = connector.AllRefs.Cast<Connector>().FirstOrDefault(r => connector.IsConnectedTo(r) && r.Owner is FabricationPart && IsRoundStraight((FabricationPart)r.Owner));
                    // The straight must be in this run; otherwise no pipe was made for it and the
                    // dictionary lookup would fail.
                    if (other == null || !parts.Contains(other.Owner)) { allStraights = false; break; }
                    if (!options.PreviewOnly) meeting.Add(PipeEnd(pipes[(FabricationPart)other.Owner], other));
                }
                int count = EndConnectors(part).Count;
                // Only parts with 2 to 4 ends can become fittings. A one-ended cap, or a part with
                // no ends, is reported as a gap.
                if (!allStraights || count < 2 || count > 4)
                {
                    Gap(result, part, options, options.CreateFittings ? "specialty or unsupported part" : "fittings not requested");
                    continue;
                }
                if (options.PreviewOnly) { result.Report.Add("Fitting " + Describe(part, options) + " -> native fitting attempted on create"); continue; }
                // The sub-transaction lets a failed fitting roll back alone, leaving the pipes
                // already created in the outer transaction.
                using (SubTransaction sub = new SubTransaction(host))
                {
                    sub.Start();
                    try
                    {
                        FamilyInstance fitting = NewFitting(host, meeting);
                        sub.Commit();
                        result.Fittings++;
                        result.Report.Add("Fitting " + Describe(part, options) + " -> " + ((MechanicalFitting)fitting.MEPModel).PartType + " " + fitting.Id);
                    }
                    catch (Exception ex)
                    {
                        sub.RollBack();
                        Gap(result, part, options, "fitting failed: " + ex.Message);
                    }
                }
            }
            result.Report.Insert(1, result.Straights + " straight(s), " + result.Pipes + " pipe(s), " + result.Fittings + " fitting(s), " + result.Gaps + " gap(s)" + (options.PreviewOnly ? " - preview, nothing created" : ""));
            return result;
        }

        private static List<FabricationPart> TraceRun(IList<Element> picked)
        {
            var run = new List<FabricationPart>();
            // The walk is breadth-first from the picked parts. A part can be queued more than
            // once, so the check on the next line keeps each part to a single visit.
            var queue = new Queue<FabricationPart>(picked.OfType<FabricationPart>());
            while (queue.Count > 0)
            {
                FabricationPart part = queue.Dequeue();
                if (run.Contains(part)) continue;
                run.Add(part);
                foreach (Connector connector in part.ConnectorManager.Connectors)
                    foreach (Connector other in connector.AllRefs)
                        if (connector.IsConnectedTo(other) && IsFabricationPipework(other.Owner) && !run.Contains(other.Owner)) queue.Enqueue((FabricationPart)other.Owner);
            }
            return run;
        }

        private static FamilyInstance NewFitting(Document host, List<Connector> ends)
        {
            // The number of ends picks the fitting kind. Two ends give an elbow when their axes
            // are not parallel. Parallel ends give a union when the radii match and a transition
            // when they differ.
            if (ends.Count == 3) return host.Create.NewTeeFitting(ends[0], ends[1], ends[2]);
            if (ends.Count == 4) return host.Create.NewCrossFitting(ends[0], ends[1], ends[2], ends[3]);
            // A dot product above 0.9999 means the axes are within about 0.8 degrees of parallel,
            // in either direction.
            bool parallel = Math.Abs(ends[0].CoordinateSystem.BasisZ.DotProduct(ends[1].CoordinateSystem.BasisZ)) > 0.9999;
            if (!parallel) return host.Create.NewElbowFitting(ends[0], ends[1]);
            return Math.Abs(ends[0].Radius - ends[1].Radius) < 1e-6 ? host.Create.NewUnionFitting(ends[0], ends[1]) : host.Create.NewTransitionFitting(ends[0], ends[1]);
        }

        private static bool IsRoundStraight(FabricationPart part)
        {
            List<Connector> ends = EndConnectors(part);
            return part.IsAStraight() && ends.Count == 2 && ends.All(c => c.Shape == ConnectorProfileType.Round);
        }

        private static List<Connector> EndConnectors(FabricationPart part)
        {
            return part.ConnectorManager.Connectors.Cast<Connector>().Where(c => c.ConnectorType == ConnectorType.End).ToList();
        }

        // The pipe connector made from the straight's connector (same end, same order).
        private static Connector PipeEnd(Pipe pipe, Connector straightEnd)
        {
            List<Connector> ends = EndConnectors((FabricationPart)straightEnd.Owner);
            // This assumes the pipe enumerates its connectors in the same order as the straight's
            // end connectors.
            return pipe.ConnectorManager.Connectors.Cast<Connector>().ElementAt(ends.IndexOf(straightEnd));
        }

        private static Level LevelFor(Document host, double z)
        {
            List<Level> levels = new FilteredElementCollector(host).OfClass(typeof(Level)).Cast<Level>().OrderBy(l => l.Elevation).ToList();
            if (levels.Count == 0) throw new InvalidOperationException("A project level is required to create pipes.");
            // The result is the highest level at or below z. With levels at 0, 10 and 20, a z of
            // 15 gives 10, and a z of -3 falls back to the lowest level, 0.
            return levels.LastOrDefault(l => l.Elevation <= z + 1e-6) ?? levels[0];
        }

        private static void Gap(FabricationPipeResult result, FabricationPart part, FabricationPipeTraceOptions options, string why)
        {
            result.Gaps++;
            result.Report.Add("GAP " + Describe(part, options) + " - " + why);
        }

        private static string Describe(FabricationPart part, FabricationPipeTraceOptions options)
        {
            List<Connector> ends = EndConnectors(part);
            // The position is the average of the end origins, or the origin when there are no
            // ends, and it is mapped into host coordinates.
            XYZ centre = ends.Count == 0 ? XYZ.Zero : ends.Aggregate(XYZ.Zero, (a, c) => a + c.Origin) / ends.Count;
            return part.Id + " '" + part.Name + "' at " + Point(options.Source.ToHost.OfPoint(centre));
        }

        private static string Point(XYZ p)
        {
            // The invariant culture keeps the decimal point fixed whatever the user's locale, and
            // each coordinate shows at most three decimals.
            return "(" + p.X.ToString("0.###", CultureInfo.InvariantCulture) + ", " + p.Y.ToString("0.###", CultureInfo.InvariantCulture) + ", " + p.Z.ToString("0.###", CultureInfo.InvariantCulture) + ")";
        }
    }
}
