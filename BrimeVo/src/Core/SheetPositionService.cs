/*
 * Aligns viewports on other sheets so their model content sits where it sits under a chosen
 * reference viewport. Describe turns a viewport into a ViewportFrame holding its box centre, its
 * scale and view directions, a composed model-to-sheet transform when Revit reports one, and a
 * crop rectangle chosen by how well its scaled size fits the box. BuildTargets goes through every
 * other non-placeholder sheet in sheet-number order and decides whether to align that sheet's
 * single viewport, place a name-matched unplaced view of the same type, or skip the sheet. Apply
 * then works through those targets, each in its own SubTransaction, so it must run inside an open
 * Transaction. For each target it measures the viewport again with Describe and moves the box
 * centre to what RequiredBoxCentre returns.
 */
using System;
using System.Collections.Generic;
using System.Text;
using Autodesk.Revit.DB;

namespace BrimeVo.Core
{
    // Sheet Position Tool - service layer.
    //
    // This file deliberately holds NO Revit.UI reference: the matching and
    // alignment logic is pure geometry on top of the Revit DB API.
    //
    // THE POSITIONING RULE:
    //
    //   A selected viewport's BOX is the alignment unit. The view's crop and
    //   scale decide how the model content is positioned INSIDE that box.
    //   Viewport.GetBoxCenter() / SetBoxCenter() are the sheet coordinates of
    //   exactly that box.
    public static class SheetPositionService
    {
        // ------------------------------------------------------------ reference

        public static ViewportFrame Describe(Document doc, Viewport viewport)
        {
            // Each failure returns early with Problem set, so callers check Valid, which holds
            // while Problem is empty, before they use the later fields.
            ViewportFrame f = new ViewportFrame();
            f.Viewport = viewport;
            if (viewport == null) { f.Problem = "No viewport."; return f; }

            View view = doc.GetElement(viewport.ViewId) as View;
            if (view == null) { f.Problem = "Viewport has no view."; return f; }
            f.View = view;

            // Scale is the view's scale denominator, for example 100 for 1:100. Model lengths are
            // divided by it to get sheet lengths later, so zero or a negative value stops the
            // frame here.
            f.Scale = view.Scale;
            if (f.Scale <= 0) { f.Problem = "View has no usable scale."; return f; }

            // GetBoxCenter can throw. Its message goes into Problem, so the caller can show why
            // this viewport was rejected.
            try { f.BoxCentre = viewport.GetBoxCenter(); }
            catch (Exception ex) { f.Problem = "Could not read the viewport position: " + ex.Message; return f; }

            f.Right = view.RightDirection;
            f.Up = view.UpDirection;

            // If the read fails, the crop is treated as off rather than failing the whole frame.
            try { f.CropActive = view.CropBoxActive; } catch { f.CropActive = false; }
            // The transform and the rectangle are worked out independently, and either one alone
            // lets RequiredBoxCentre work. MappingProblem keeps the reason the transform is
            // missing, for the fallback warning.
            f.ModelToSheet = ReadModelToSheetTransform(view, viewport, out f.MappingProblem);
            double sizeError;
            f.Rect = ChooseRect(view, viewport, f.Right, f.Up, f.Scale, out sizeError);
            f.SizeError = sizeError;
            // The frame is invalid only when both sources are missing. A null transform with a
            // usable Rect is still a valid frame.
            if (f.ModelToSheet == null && f.Rect == null)
            {
                f.Problem = "Could not read this view's model-to-sheet mapping or crop geometry.";
                return f;
            }
            return f;
        }

        /// <summary>
        /// Builds a single transform that takes a model point straight to sheet coordinates. It
        /// returns null, with problem set to a short reason, whenever Revit cannot give one
        /// unambiguous mapping.
        /// </summary>
        private static Transform ReadModelToSheetTransform(View view, Viewport viewport,
                                                           out string problem)
        {
            problem = string.Empty;
            try
            {
                // Non-view sheet content, such as a schedule legend, has no
                // model-to-projection mapping. It remains manually positionable.
                if (!view.HasViewTransforms())
                {
                    problem = "this view type does not report model transforms";
                    return null;
                }
                if (!viewport.HasViewportTransforms())
                {
                    problem = "this viewport does not report a sheet transform";
                    return null;
                }

                // Revit gives one entry for each crop region. More than one means the regions have
                // moved apart, and no single transform covers them.
                IList<TransformWithBoundary> modelTransforms = view.GetModelToProjectionTransforms();
                if (modelTransforms == null || modelTransforms.Count == 0)
                {
                    problem = "Revit returned no model transform";
                    return null;
                }
                if (modelTransforms.Count != 1)
                {
                    problem = "the view has a split crop with independently moved regions";
                    return null;
                }

                Transform modelToProjection = modelTransforms[0].GetModelToProjectionTransform();
                Transform projectionToSheet = viewport.GetProjectionToSheetTransform();
                if (modelToProjection == null || projectionToSheet == null)
                {
                    problem = "Revit returned an incomplete viewport transform";
                    return null;
                }
                // projectionToSheet.Multiply(modelToProjection) applies modelToProjection first,
                // so OfPoint on the result takes a model point to the sheet in one step.
                return projectionToSheet.Multiply(modelToProjection);
            }
            catch (Exception ex)
            {
                problem = ex.Message;
                return null;
            }
        }

        /// <summary>
        /// Returns whichever crop outline, divided by the scale, best matches the viewport box
        /// size. sizeError is the larger of its width and height mismatches, in sheet feet. For
        /// example, at scale 100 an annotation crop 60 ft wide becomes 0.6 ft, and against a 0.62
        /// ft box that gives an error of 0.02.
        /// </summary>
        private static ViewRect ChooseRect(View view, Viewport viewport, XYZ right, XYZ up,
                                           int scale, out double sizeError)
        {
            sizeError = 0;
            ViewRect fromCropBox = RectFromCropBox(view, right, up);
            ViewRect fromAnnotationCrop = RectFromAnnotationCrop(view, right, up);

            double boxWidth = 0, boxHeight = 0;
            bool boxKnown = false;
            try
            {
                // GetBoxOutline is in sheet units, so it compares with model
                // sizes divided by the view scale.
                Outline outline = viewport.GetBoxOutline();
                if (outline != null)
                {
                    XYZ min = outline.MinimumPoint, max = outline.MaximumPoint;
                    boxWidth = Math.Abs(max.X - min.X);
                    boxHeight = Math.Abs(max.Y - min.Y);
                    // A zero-size outline gives nothing to compare against, so it counts as
                    // unknown.
                    boxKnown = boxWidth > 1e-9 && boxHeight > 1e-9;
                }
            }
            catch { boxKnown = false; }

            // With no box size to test, the crop box is preferred and sizeError stays 0.
            if (!boxKnown)
                return fromCropBox ?? fromAnnotationCrop;

            ViewRect chosen = null;
            double chosenMismatch = double.MaxValue;
            // The annotation crop comes first and replacement needs a strictly smaller mismatch,
            // so on an exact tie the annotation crop wins.
            ViewRect[] candidates = new ViewRect[] { fromAnnotationCrop, fromCropBox };
            foreach (ViewRect candidate in candidates)
            {
                if (candidate == null || candidate.Width <= 1e-9 || candidate.Height <= 1e-9)
                    continue;
                double widthError = Math.Abs(candidate.Width / scale - boxWidth);
                double heightError = Math.Abs(candidate.Height / scale - boxHeight);
                double mismatch = Math.Max(widthError, heightError);
                if (mismatch < chosenMismatch)
                {
                    chosenMismatch = mismatch;
                    chosen = candidate;
                }
            }
            // Both candidates were missing or degenerate. sizeError stays 0 and the caller relies
            // on ModelToSheet alone.
            if (chosen == null) return null;
            sizeError = chosenMismatch;
            return chosen;
        }

        private static ViewRect RectFromCropBox(View view, XYZ right, XYZ up)
        {
            try
            {
                BoundingBoxXYZ box = view.CropBox;
                if (box == null) return null;

                // Project all four corners - the box may be rotated in the
                // source view.
                List<XYZ> corners = new List<XYZ>();
                // Corners are given in the crop box's own coordinates at z 0. box.Transform takes
                // them into model space before FromPoints projects them.
                corners.Add(box.Transform.OfPoint(new XYZ(box.Min.X, box.Min.Y, 0)));
                corners.Add(box.Transform.OfPoint(new XYZ(box.Max.X, box.Min.Y, 0)));
                corners.Add(box.Transform.OfPoint(new XYZ(box.Min.X, box.Max.Y, 0)));
                corners.Add(box.Transform.OfPoint(new XYZ(box.Max.X, box.Max.Y, 0)));
                ViewRect rect = FromPoints(corners, right, up);
                if (rect != null) rect.Source = "crop box";
                return rect;
            }
            catch { return null; }
        }

        private static ViewRect RectFromAnnotationCrop(View view, XYZ right, XYZ up)
        {
            try
            {
                // The annotation crop is the boundary as drawn on the sheet.
                ViewCropRegionShapeManager manager = view.GetCropRegionShapeManager();
                if (manager == null) return null;

                CurveLoop loop = manager.GetAnnotationCropShape();
                if (loop == null) return null;

                List<XYZ> points = new List<XYZ>();
                foreach (Curve curve in loop)
                {
                    if (curve == null) continue;
                    // Tessellating lets arcs add their bulge to the extents, not only their
                    // endpoints.
                    IList<XYZ> tessellated = curve.Tessellate();
                    if (tessellated != null)
                        foreach (XYZ p in tessellated) points.Add(p);
                }
                ViewRect rect = FromPoints(points, right, up);
                if (rect != null) rect.Source = "annotation crop";
                return rect;
            }
            catch { return null; }
        }

        /// <summary>
        /// Returns the axis-aligned bounds of the points in the view's right/up coordinates, where
        /// u is the dot product with right and v with up. For example, points (0,0,0) and (10,5,0)
        /// with right = X and up = Y give U 0..10 and V 0..5. Rectangles from different views are
        /// only comparable when their directions match, which SameOrientation checks. The result is
        /// null only for an empty list.
        /// </summary>
        private static ViewRect FromPoints(IList<XYZ> points, XYZ right, XYZ up)
        {
            if (points == null || points.Count == 0) return null;

            ViewRect rect = new ViewRect();
            bool first = true;
            foreach (XYZ p in points)
            {
                double u = p.DotProduct(right);
                double v = p.DotProduct(up);
                if (first)
                {
                    rect.UMin = rect.UMax = u;
                    rect.VMin = rect.VMax = v;
                    first = false;
                    continue;
                }
                if (u < rect.UMin) rect.UMin = u;
                if (u > rect.UMax) rect.UMax = u;
                if (v < rect.VMin) rect.VMin = v;
                if (v > rect.VMax) rect.VMax = v;
            }
            return rect;
        }

        // ------------------------------------------------------- target placement

        // Sheet coordinate of the viewport BOX centre needed for the content to
        // land under the reference.
        public static XYZ RequiredBoxCentre(ViewportFrame reference, ViewportFrame target,
                                            out string warning)
        {
            // The returned point keeps the target's Z on the primary path and uses 0 on the
            // fallback path.
            warning = null;

            // Primary rule: both viewports map the shared model/project origin
            // through their own sheet transform.
            if (reference.ModelToSheet != null && target.ModelToSheet != null)
            {
                // The model origin is the shared anchor. Its sheet position under each viewport
                // shows how far the target content is offset.
                XYZ referenceOrigin = reference.ModelToSheet.OfPoint(XYZ.Zero);
                XYZ targetOrigin = target.ModelToSheet.OfPoint(XYZ.Zero);
                if (target.Scale != reference.Scale)
                {
                    warning = "scale differs from the reference (" + target.Scale + " vs "
                              + reference.Scale + ") - the project-origin anchor is aligned, "
                              + "but differently scaled geometry cannot overlap";
                }
                // Moves the target box by the difference in origins. Example: reference origin at
                // sheet (1.0, 0.5), target origin at (1.2, 0.4), and target box centre at (1.5,
                // 1.0) give (1.3, 1.1), which shifts the target origin onto (1.0, 0.5).
                return new XYZ(target.BoxCentre.X + referenceOrigin.X - targetOrigin.X,
                               target.BoxCentre.Y + referenceOrigin.Y - targetOrigin.Y,
                               target.BoxCentre.Z);
            }

            // Fallback: compare the model content inside the crop/annotation
            // boundary when the direct mapping is unavailable.
            if (reference.Rect == null || target.Rect == null)
                throw new InvalidOperationException(
                    "Revit did not provide an exact model-to-sheet transform, and the "
                    + "crop-boundary fallback could not be calculated.");

            // This guards the divisions below against a zero or negative target scale.
            int targetScale = target.Scale > 0 ? target.Scale : reference.Scale;
            warning = "used crop-boundary fallback because a direct model-to-sheet "
                      + "transform was unavailable";
            string mappingProblem = Join(reference.MappingProblem, target.MappingProblem);
            if (!string.IsNullOrEmpty(mappingProblem))
                warning += " (" + mappingProblem + ")";
            if (target.Scale != reference.Scale)
            {
                warning += "; scale differs from the reference (" + target.Scale + " vs "
                           + reference.Scale + ")";
            }

            // The model-unit offset between crop centres, divided by the scale, gives a sheet
            // offset. For example, target CentreU 50 against reference CentreU 30 at scale 100
            // gives du = 0.2, so the box sits 0.2 ft to the right of the reference box.
            double du = (target.Rect.CentreU - reference.Rect.CentreU) / targetScale;
            double dv = (target.Rect.CentreV - reference.Rect.CentreV) / targetScale;
            // The u and v offsets are added straight to the sheet X and Y of the reference box
            // centre.
            return new XYZ(reference.BoxCentre.X + du, reference.BoxCentre.Y + dv, 0);
        }

        // Null when the box is about the size the tool assumes. An off box means
        // the fallback alignment is off by roughly half the error - say so
        // rather than pass as exact.
        public static string SizeWarning(ViewportFrame frame)
        {
            // The size check only matters on the crop-boundary path. Once a transform exists, Rect
            // is not used for placement.
            if (frame == null || frame.Rect == null) return null;
            if (frame.ModelToSheet != null) return null;
            const double tolerance = 1.0 / 384.0;        // 1/32" at scale 1
            if (frame.SizeError <= tolerance) return null;
            // SizeError is in feet, so 0.01 is reported as 0.12 in.
            double inches = frame.SizeError * 12.0;
            return "viewport box is " + Math.Round(inches, 3) + " in bigger or smaller than its "
                   + frame.Rect.Source + " - alignment may be out by about half that";
        }

        /// <summary>
        /// Compares the reference's stored directions with the target view's current ones. Any
        /// exception counts as a mismatch, so that sheet is skipped.
        /// </summary>
        public static bool SameOrientation(ViewportFrame reference, View target)
        {
            try
            {
                return reference.Right.IsAlmostEqualTo(target.RightDirection)
                    && reference.Up.IsAlmostEqualTo(target.UpDirection);
            }
            catch { return false; }
        }

        // ----------------------------------------------------------- sheet match

        public static List<SheetTarget> BuildTargets(Document doc, ViewportFrame reference)
        {
            // Each returned entry carries an Action, and Apply acts only on AlignExisting and
            // PlaceView.
            List<SheetTarget> targets = new List<SheetTarget>();

            // Both lookups are built once, up front, and reused for every sheet.
            Dictionary<ElementId, List<Viewport>> bySheet = ViewportsBySheet(doc);
            List<View> unplaced = UnplacedViews(doc, reference.View);

            FilteredElementCollector sheets = new FilteredElementCollector(doc)
                .OfClass(typeof(ViewSheet));
            List<ViewSheet> ordered = new List<ViewSheet>();
            foreach (Element e in sheets)
            {
                ViewSheet sheet = e as ViewSheet;
                if (sheet == null || sheet.IsPlaceholder) continue;
                // The reference viewport's own sheet is never a target.
                if (sheet.Id.Equals(reference.Viewport.SheetId)) continue;    // not self
                ordered.Add(sheet);
            }
            // Ordinal comparison of sheet numbers, so "A10" sorts before "A2".
            ordered.Sort(delegate (ViewSheet a, ViewSheet b)
            {
                return string.Compare(SafeNumber(a), SafeNumber(b),
                                      StringComparison.OrdinalIgnoreCase);
            });

            foreach (ViewSheet sheet in ordered)
            {
                SheetTarget target = new SheetTarget();
                target.Sheet = sheet;

                List<Viewport> viewports;
                if (!bySheet.TryGetValue(sheet.Id, out viewports)) viewports = new List<Viewport>();

                // Only an unambiguous single viewport is aligned. An empty sheet may get a new
                // view, and a sheet with several viewports is skipped.
                if (viewports.Count == 1)
                {
                    ClassifyExisting(doc, reference, target, viewports[0]);
                }
                else if (viewports.Count == 0)
                {
                    ClassifyEmpty(doc, reference, target, unplaced);
                }
                else
                {
                    target.Action = SheetAction.Skip;
                    target.Note = "skipped - " + viewports.Count + " viewports, cannot tell which";
                }
                targets.Add(target);
            }
            return targets;
        }

        // 1 viewport with the same orientation -> align it to the box centre.
        private static void ClassifyExisting(Document doc, ViewportFrame reference,
                                             SheetTarget t, Viewport vp)
        {
            // The target view must share the reference's right and up directions, because both
            // alignment rules assume the same orientation.
            View view = doc.GetElement(vp.ViewId) as View;
            if (view == null) { t.Action = SheetAction.Skip; t.Note = "skipped - viewport has no view"; return; }

            if (!SameOrientation(reference, view))
            {
                t.Action = SheetAction.Skip;
                t.Note = "skipped - " + SafeName(view) + " is rotated differently";
                return;
            }

            t.Action = SheetAction.AlignExisting;
            t.ExistingViewport = vp;
            t.Note = "align  " + SafeName(view);
            // This only adds a note; the sheet is still aligned.
            if (!view.CropBoxActive)
                t.Note += "   (crop is off - position may be approximate)";
        }

        private static void ClassifyEmpty(Document doc, ViewportFrame reference,
                                          SheetTarget t, List<View> unplaced)
        {
            // BestNameMatch returns null both when nothing scores and when the best score is tied.
            // Either way the sheet is skipped.
            View match = BestNameMatch(t.Sheet, unplaced);
            if (match == null)
            {
                t.Action = SheetAction.Skip;
                t.Note = "empty - no unplaced " + reference.View.ViewType.ToString()
                         + " matches the name";
                return;
            }
            if (!SameOrientation(reference, match))
            {
                t.Action = SheetAction.Skip;
                t.Note = "empty - " + SafeName(match) + " is rotated differently";
                return;
            }
            t.Action = SheetAction.PlaceView;
            t.ViewToPlace = match;
            t.Note = "place  " + SafeName(match);
        }

        /// <summary>
        /// Groups every viewport in the document by the sheet it sits on. Sheets with no viewport
        /// get no entry.
        /// </summary>
        private static Dictionary<ElementId, List<Viewport>> ViewportsBySheet(Document doc)
        {
            Dictionary<ElementId, List<Viewport>> map = new Dictionary<ElementId, List<Viewport>>();
            FilteredElementCollector col = new FilteredElementCollector(doc).OfClass(typeof(Viewport));
            foreach (Element e in col)
            {
                Viewport vp = e as Viewport;
                if (vp == null) continue;
                List<Viewport> list;
                if (!map.TryGetValue(vp.SheetId, out list))
                {
                    list = new List<Viewport>();
                    map[vp.SheetId] = list;
                }
                list.Add(vp);
            }
            return map;
        }

        /// <summary>
        /// Collects views of the reference's ViewType that have no viewport on any sheet, leaving
        /// out templates and the reference view itself.
        /// </summary>
        private static List<View> UnplacedViews(Document doc, View reference)
        {
            HashSet<ElementId> placed = new HashSet<ElementId>();
            FilteredElementCollector vps = new FilteredElementCollector(doc).OfClass(typeof(Viewport));
            foreach (Element e in vps)
            {
                Viewport vp = e as Viewport;
                if (vp != null) placed.Add(vp.ViewId);
            }

            List<View> result = new List<View>();
            FilteredElementCollector views = new FilteredElementCollector(doc).OfClass(typeof(View));
            foreach (Element e in views)
            {
                View v = e as View;
                if (v == null) continue;
                if (v.IsTemplate) continue;
                if (v.ViewType != reference.ViewType) continue;
                if (placed.Contains(v.Id)) continue;
                if (v.Id.Equals(reference.Id)) continue;
                result.Add(v);
            }
            return result;
        }

        // Token-overlap matching: L1-03 <-> E3.03.00_EXTERNAL_LIGHTING_FIXTURES_LAYOUT_PLAN.
        // Numbers count for more than names; a tie gives no match.
        private static View BestNameMatch(ViewSheet sheet, List<View> candidates)
        {
            // Tokens come from the sheet's name, not its number.
            List<string> sheetTokens = Tokenise(SafeName(sheet));
            View best = null;
            int bestScore = 0;
            bool tied = false;

            foreach (View candidate in candidates)
            {
                int score = Score(sheetTokens, Tokenise(SafeName(candidate)));
                // A strictly higher score clears an earlier tie. For example, scores 5, 5, 6 pick
                // the third view, while 5, 5 return null.
                if (score > bestScore)
                {
                    bestScore = score;
                    best = candidate;
                    tied = false;
                }
                else if (score == bestScore && score > 0)
                {
                    tied = true;
                }
            }

            if (bestScore <= 0) return null;
            if (tied) return null;          // ambiguous
            return best;
        }

        /// <summary>
        /// Upper-cases the text and splits it on every character that is not a letter or digit. For
        /// example, "L1-03 plan" gives L1, 03 and PLAN, and empty or null text gives no tokens.
        /// </summary>
        private static List<string> Tokenise(string text)
        {
            List<string> tokens = new List<string>();
            if (string.IsNullOrEmpty(text)) return tokens;

            StringBuilder current = new StringBuilder();
            string upper = text.ToUpperInvariant();
            for (int i = 0; i < upper.Length; i++)
            {
                char c = upper[i];
                if (char.IsLetterOrDigit(c))
                {
                    current.Append(c);
                    continue;
                }
                if (current.Length > 0) { tokens.Add(current.ToString()); current.Length = 0; }
            }
            if (current.Length > 0) tokens.Add(current.ToString());
            return tokens;
        }

        // A number shared is worth four names shared.
        private static int Score(List<string> a, List<string> b)
        {
            int score = 0;
            foreach (string token in a)
            {
                if (!b.Contains(token)) continue;
                score += IsNumber(token) ? 4 : 1;
            }
            // a number the other side lacks, while it has numbers of its own,
            // is strong evidence AGAINST
            foreach (string token in a)
            {
                if (!IsNumber(token) || b.Contains(token)) continue;
                foreach (string other in b) if (IsNumber(other)) return 0;   // both have numbers, unequal
            }
            return score;
        }

        /// <summary>
        /// True only for a non-empty token made wholly of characters that char.IsDigit accepts. L1
        /// is therefore a name token, not a number.
        /// </summary>
        private static bool IsNumber(string token)
        {
            foreach (char c in token) if (!char.IsDigit(c)) return false;
            return token.Length > 0;
        }

        // --------------------------------------------------------------- aligning

        public static List<MatchOutcome> Apply(Document doc, ViewportFrame reference,
                                               List<SheetTarget> targets)
        {
            // Every target adds exactly one outcome, either before a continue or at the end of the
            // loop body.
            List<MatchOutcome> outcomes = new List<MatchOutcome>();

            foreach (SheetTarget target in targets)
            {
                MatchOutcome outcome = new MatchOutcome();
                outcome.SheetLabel = SheetLabel(target.Sheet);

                // Each sheet is undone alone, so one failure leaves the other sheets' changes in
                // place.
                SubTransaction sub = new SubTransaction(doc);
                try
                {
                    sub.Start();

                    Viewport viewport = null;
                    // Skip targets leave viewport null and end up as "Nothing to move" with Done
                    // false.
                    if (target.Action == SheetAction.AlignExisting)
                    {
                        viewport = target.ExistingViewport;
                    }
                    else if (target.Action == SheetAction.PlaceView)
                    {
                        if (!Viewport.CanAddViewToSheet(doc, target.Sheet.Id, target.ViewToPlace.Id))
                        {
                            outcome.Note = "Revit will not allow that view on this sheet.";
                            sub.RollBack();
                            outcomes.Add(outcome);
                            continue;
                        }
                        // create at the reference box centre, then measure
                        viewport = Viewport.Create(doc, target.Sheet.Id, target.ViewToPlace.Id,
                                                   reference.BoxCentre);
                        if (viewport == null)
                        {
                            outcome.Note = "Viewport could not be created.";
                            sub.RollBack();
                            outcomes.Add(outcome);
                            continue;
                        }
                        // Regenerating before Describe makes the new viewport's outline and
                        // transforms readable from the document.
                        doc.Regenerate();
                    }

                    if (viewport == null)
                    {
                        outcome.Note = "Nothing to move.";
                        sub.RollBack();
                        outcomes.Add(outcome);
                        continue;
                    }

                    // Existing viewports are measured again here rather than relying on the frame
                    // from BuildTargets, so the values are current at move time.
                    ViewportFrame measured = Describe(doc, viewport);
                    if (!measured.Valid)
                    {
                        outcome.Note = measured.Problem;
                        sub.RollBack();
                        outcomes.Add(outcome);
                        continue;
                    }

                    string warning;
                    // A throw here, when there is neither a transform nor a rectangle, reaches the
                    // catch and rolls this sheet back.
                    XYZ centre = RequiredBoxCentre(reference, measured, out warning);
                    viewport.SetBoxCenter(centre);
                    // The commit happens only after the box has been moved, so a failed move
                    // leaves no half-placed viewport.
                    sub.Commit();

                    outcome.Done = true;
                    outcome.Note = Join(warning, SizeWarning(measured));
                }
                catch (Exception ex)
                {
                    // RollBack is wrapped because the sub-transaction may not have started, or may
                    // already be closed, when the exception is thrown.
                    try { sub.RollBack(); } catch { }
                    outcome.Done = false;
                    outcome.Note = ex.Message;
                }
                outcomes.Add(outcome);
            }
            return outcomes;
        }

        /// <summary>
        /// Joins two notes with "; ", leaving out an empty side. When both are empty it returns b,
        /// which may be null.
        /// </summary>
        private static string Join(string a, string b)
        {
            if (string.IsNullOrEmpty(a)) return b;
            if (string.IsNullOrEmpty(b)) return a;
            return a + "; " + b;
        }

        // ------------------------------------------------------------- utilities

        public static string SheetLabel(ViewSheet sheet)
        {
            // Gives "number - name", falling back to "(sheet)" if reading fails.
            try { return SafeNumber(sheet) + " - " + SafeName(sheet); }
            catch { return "(sheet)"; }
        }

        private static string SafeNumber(ViewSheet sheet)
        {
            // An empty or unreadable sheet number becomes "?". BuildTargets sorts on this value.
            try { return string.IsNullOrEmpty(sheet.SheetNumber) ? "?" : sheet.SheetNumber; }
            catch { return "?"; }
        }

        public static string SafeName(Element element)
        {
            // An empty or unreadable name becomes "(unnamed)", which then takes part in tokenising
            // and notes.
            try { return string.IsNullOrEmpty(element.Name) ? "(unnamed)" : element.Name; }
            catch { return "(unnamed)"; }
        }
    }
}
