/*
 * Lists the linked Revit/IFC instances and linked CAD imports in a document, works out the
 * translation and optional rotation that bring one link onto another, and applies that move. Run
 * calls Calculate, which checks the two chosen items, reads their placement transforms (and
 * bounding-box centers in extents mode) and hands them to CalculatePlacement to build a
 * LinkAlignmentPlan. Run then unpins the moving instance if needed, rotates it about a vertical
 * axis through its original origin, translates it, restores the pin and regenerates. Because Run
 * changes the document, Revit requires it to be called inside an open transaction.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using RevitElement = Autodesk.Revit.DB.Element;
using RevitDocument = Autodesk.Revit.DB.Document;
using RevitFilteredElementCollector = Autodesk.Revit.DB.FilteredElementCollector;
using RevitImportInstance = Autodesk.Revit.DB.ImportInstance;
using RevitInstance = Autodesk.Revit.DB.Instance;
using RevitLinkInstance = Autodesk.Revit.DB.RevitLinkInstance;
using RevitLine = Autodesk.Revit.DB.Line;
using RevitXYZ = Autodesk.Revit.DB.XYZ;
using RevitTransform = Autodesk.Revit.DB.Transform;
using RevitBoundingBoxXYZ = Autodesk.Revit.DB.BoundingBoxXYZ;
using RevitElementTransformUtils = Autodesk.Revit.DB.ElementTransformUtils;

namespace BrimeVo.Core
{
    /// <summary>
    /// Pairs a link element with its list label; Kind is the "RVT / IFC" or "CAD" tag that
    /// BuildItem also puts at the front of DisplayName.
    /// </summary>
    public sealed class LinkPlacementItem
    {
        public RevitElement Element;
        public string DisplayName;
        public string Kind;

        public override string ToString()
        {
            return DisplayName ?? string.Empty;
        }
    }

    public sealed class LinkPlacementOptions
    {
        public LinkPlacementItem Moving;
        public LinkPlacementItem Reference;
        public LinkAlignmentMode Mode;
        public bool MatchElevation;
    }

    /// <summary>
    /// Translation and the origins are in Revit internal units (feet), and RotationRadians is a
    /// turn about the vertical axis.
    /// </summary>
    public sealed class LinkAlignmentPlan
    {
        public RevitXYZ Translation;
        public double RotationRadians;
        public RevitXYZ MovingOrigin;
        public RevitXYZ ReferenceOrigin;
        public string Method;
        public bool MatchElevation;

        public bool HasMovement
        {
            get
            {
                // Uses the same thresholds Run uses to skip the rotate and move calls, so a null
                // or sub-1e-8 ft translation plus a rotation under 1e-10 rad counts as no change.
                return (Translation != null && Translation.GetLength() > 1e-8) || Math.Abs(RotationRadians) > 1e-10;
            }
        }
    }

    public sealed class LinkPlacementResult
    {
        public bool Changed;
        public string Summary;
        public readonly List<string> Report = new List<string>();
    }

    public static class LinkPlacementService
    {
        public static List<LinkPlacementItem> CollectMovableLinks(RevitDocument document)
        {
            // Builds a fresh list from the same collection, so the moving and reference pickers
            // offer the same candidates.
            return CollectReferenceLinks(document);
        }

        public static List<LinkPlacementItem> CollectReferenceLinks(RevitDocument document)
        {
            List<LinkPlacementItem> items = new List<LinkPlacementItem>();
            if (document == null) return items;

            RevitFilteredElementCollector links = new RevitFilteredElementCollector(document).OfClass(typeof(RevitLinkInstance));
            foreach (RevitElement element in links)
            {
                if (element != null) items.Add(BuildItem(document, element, "RVT / IFC"));
            }

            RevitFilteredElementCollector imports = new RevitFilteredElementCollector(document).OfClass(typeof(RevitImportInstance));
            foreach (RevitElement element in imports)
            {
                RevitImportInstance import = element as RevitImportInstance;
                // Only linked CAD is listed; CAD imported into the project itself has IsLinked
                // false and is skipped.
                if (import != null && import.IsLinked) items.Add(BuildItem(document, import, "CAD"));
            }

            // Sorts by display name, ordinal and case-insensitive, so the "[CAD]" and "[RVT /
            // IFC]" groups stay together.
            items.Sort(CompareItems);
            return items;
        }

        public static LinkAlignmentPlan Calculate(LinkPlacementOptions options)
        {
            if (options == null || options.Moving == null || options.Moving.Element == null)
                throw new InvalidOperationException("Choose the linked file to move.");
            if (options.Reference == null || options.Reference.Element == null)
                throw new InvalidOperationException("Choose the reference link.");
            // Comparing Ids stops the same instance from being chosen in both lists, which would
            // give a zero move.
            if (options.Moving.Element.Id.Equals(options.Reference.Element.Id))
                throw new InvalidOperationException("The moving link and reference link must be different instances.");

            RevitTransform moving = PlacementTransform(options.Moving.Element);
            RevitTransform reference = PlacementTransform(options.Reference.Element);

            RevitXYZ movingCenter = null;
            RevitXYZ referenceCenter = null;
            // Only extents mode needs bounding boxes; in the other modes the centers stay null and
            // CalculatePlacement ignores them.
            if (options.Mode == LinkAlignmentMode.ExtentsCenter)
            {
                movingCenter = BoundingCenter(options.Moving.Element);
                referenceCenter = BoundingCenter(options.Reference.Element);
            }

            return CalculatePlacement(moving, reference, options.Mode, options.MatchElevation, movingCenter, referenceCenter);
        }

        /// <summary>
        /// Works only on transforms and points, with no element access; the center arguments are
        /// required only for ExtentsCenter.
        /// </summary>
        internal static LinkAlignmentPlan CalculatePlacement(RevitTransform moving, RevitTransform reference, LinkAlignmentMode mode,
            bool matchElevation, RevitXYZ movingCenter, RevitXYZ referenceCenter)
        {
            if (moving == null || reference == null)
                throw new InvalidOperationException("Revit did not return placement information for both links.");

            LinkAlignmentPlan plan = new LinkAlignmentPlan();
            plan.MovingOrigin = moving.Origin;
            plan.ReferenceOrigin = reference.Origin;
            plan.MatchElevation = matchElevation;

            if (mode == LinkAlignmentMode.ExtentsCenter)
            {
                if (movingCenter == null || referenceCenter == null)
                    throw new InvalidOperationException("Revit could not calculate visible extents for both links. Use an insertion-origin method instead.");
                // Example: reference center (10, 5, 0) and moving center (4, 1, 2) give (6, 4,
                // -2), which becomes (6, 4, 0) if elevation is not matched.
                plan.Translation = referenceCenter - movingCenter;
                plan.RotationRadians = 0.0;
                plan.Method = "visible extents center; rotation preserved";
            }
            else
            {
                plan.Translation = reference.Origin - moving.Origin;
                if (mode == LinkAlignmentMode.OriginAndRotation)
                {
                    ValidateHorizontal(moving, "moving link");
                    ValidateHorizontal(reference, "reference link");
                    double movingAngle = HorizontalAngle(moving.BasisX);
                    double referenceAngle = HorizontalAngle(reference.BasisX);
                    // Example: a moving X axis at 170° and a reference at -170° differ by -340°,
                    // which normalizes to +20°, the shorter turn.
                    plan.RotationRadians = NormalizeAngle(referenceAngle - movingAngle);
                    plan.Method = "insertion origin and rotation";
                }
                else
                {
                    plan.RotationRadians = 0.0;
                    plan.Method = "insertion origin; rotation preserved";
                }
            }

            if (!matchElevation)
                plan.Translation = new RevitXYZ(plan.Translation.X, plan.Translation.Y, 0.0);
            return plan;
        }

        public static LinkPlacementResult Run(RevitDocument document, LinkPlacementOptions options)
        {
            if (document == null) throw new ArgumentNullException("document");
            LinkAlignmentPlan plan = Calculate(options);
            // Re-reading the element by Id makes sure it still exists in this document before it
            // is changed.
            RevitElement moving = document.GetElement(options.Moving.Element.Id);
            if (moving == null) throw new InvalidOperationException("The linked file instance is no longer available.");
            // The original pin state is kept so it can be put back after the move and also on
            // failure.
            bool pinned = moving.Pinned;
            try
            {
                if (pinned) moving.Pinned = false;
                // Rotating first, about the moving origin, leaves that origin where it was, so the
                // translation worked out from the original origins still lands it on the reference
                // origin.
                if (Math.Abs(plan.RotationRadians) > 1e-10)
                {
                    // CreateBound needs two distinct points; the axis runs one foot straight up
                    // from the moving origin.
                    RevitLine axis = RevitLine.CreateBound(plan.MovingOrigin, plan.MovingOrigin + RevitXYZ.BasisZ);
                    RevitElementTransformUtils.RotateElement(document, moving.Id, axis, plan.RotationRadians);
                }
                if (plan.Translation.GetLength() > 1e-8)
                    RevitElementTransformUtils.MoveElement(document, moving.Id, plan.Translation);
                if (pinned) moving.Pinned = true;
                // Regeneration updates the moved link's geometry and transform for any later reads
                // in the same transaction.
                document.Regenerate();
            }
            catch
            {
                // The inner catch swallows any error from restoring the pin, so the exception that
                // is rethrown is the original one.
                try { if (moving.Pinned != pinned) moving.Pinned = pinned; } catch { }
                throw;
            }

            LinkPlacementResult result = new LinkPlacementResult();
            // Changed comes from the plan's thresholds, not from measuring the element again after
            // the move.
            result.Changed = plan.HasMovement;
            result.Summary = result.Changed
                ? "Moved " + options.Moving.DisplayName + " to the reference link."
                : "The linked file already matches the requested placement.";
            result.Report.Add("Moved link: " + options.Moving.DisplayName);
            result.Report.Add("Reference: " + options.Reference.DisplayName);
            result.Report.Add("Method: " + plan.Method);
            result.Report.Add("Elevation: " + (plan.MatchElevation ? "matched to reference" : "preserved"));
            result.Report.Add(string.Empty);
            result.Report.Add("Original link origin: " + FormatPoint(plan.MovingOrigin));
            result.Report.Add("Reference origin: " + FormatPoint(plan.ReferenceOrigin));
            result.Report.Add("Translation: " + FormatVector(plan.Translation));
            result.Report.Add("Rotation: " + FormatDegrees(plan.RotationRadians));
            result.Report.Add("Pin state: " + (pinned ? "pinned before and restored after move" : "unpinned"));
            return result;
        }

        public static string FormatVector(RevitXYZ value)
        {
            if (value == null) return "Unavailable";
            return "X " + FormatFeet(value.X) + "   Y " + FormatFeet(value.Y) + "   Z " + FormatFeet(value.Z);
        }

        public static string FormatPoint(RevitXYZ value)
        {
            return FormatVector(value);
        }

        public static string FormatDegrees(double radians)
        {
            // Example: 0.3490659 rad prints as "20°"; the invariant culture always uses a dot as
            // the decimal mark.
            return (radians * 180.0 / Math.PI).ToString("0.###", CultureInfo.InvariantCulture) + "°";
        }

        private static LinkPlacementItem BuildItem(RevitDocument document, RevitElement element, string kind)
        {
            string name = SafeName(element);
            try
            {
                // The type name is preferred to the instance name; if the lookup fails, the
                // instance name from SafeName is kept.
                RevitElement type = document.GetElement(element.GetTypeId());
                string typeName = SafeName(type);
                if (!string.IsNullOrEmpty(typeName)) name = typeName;
            }
            catch { }
            // Adding the instance Id keeps the labels apart when several instances share one link
            // type.
            return new LinkPlacementItem { Element = element, Kind = kind, DisplayName = "[" + kind + "] " + name + "  (instance " + element.Id + ")" };
        }

        private static string SafeName(RevitElement element)
        {
            if (element == null) return "Unnamed link";
            try
            {
                string name = element.Name;
                return string.IsNullOrEmpty(name) ? "Unnamed link" : name;
            }
            catch { return "Unnamed link"; }
        }

        private static int CompareItems(LinkPlacementItem left, LinkPlacementItem right)
        {
            // Null items compare as empty strings, so they sort first and do not throw.
            return string.Compare(left == null ? string.Empty : left.DisplayName, right == null ? string.Empty : right.DisplayName, StringComparison.OrdinalIgnoreCase);
        }

        private static RevitTransform PlacementTransform(RevitElement element)
        {
            // Both RevitLinkInstance and ImportInstance derive from Instance, which provides
            // GetTransform.
            RevitInstance instance = element as RevitInstance;
            if (instance == null) throw new InvalidOperationException("The selected element does not expose link placement information.");
            RevitTransform value = instance.GetTransform();
            if (value == null) throw new InvalidOperationException("Revit did not return a placement transform for the selected link.");
            return value;
        }

        private static RevitXYZ BoundingCenter(RevitElement element)
        {
            // A null view asks for the element's model bounding box rather than one for a
            // particular view.
            RevitBoundingBoxXYZ box = element == null ? null : element.get_BoundingBox(null);
            if (box == null || box.Min == null || box.Max == null) return null;
            // Min and Max may be in the box's own coordinates, so the midpoint is mapped through
            // box.Transform into model space when one is present.
            RevitXYZ local = (box.Min + box.Max) * 0.5;
            RevitTransform transform = box.Transform;
            return transform == null ? local : transform.OfPoint(local);
        }

        private static void ValidateHorizontal(RevitTransform transform, string label)
        {
            RevitXYZ up = transform.BasisZ.Normalize();
            // A dot product under 0.9999 means the Z axis is tilted by more than about 0.81°; Abs
            // also accepts a link whose Z axis points straight down.
            if (Math.Abs(up.DotProduct(RevitXYZ.BasisZ)) < 0.9999)
                throw new InvalidOperationException("The " + label + " is tilted out of the horizontal plane. Use an origin-only or extents-center move.");
        }

        private static double HorizontalAngle(RevitXYZ axis)
        {
            // Gives the direction of the axis's XY projection in radians, in the range -π to π.
            return Math.Atan2(axis.Y, axis.X);
        }

        /// <summary>
        /// Brings the difference of two Atan2 angles into -π to π; exactly π is left as it is.
        /// </summary>
        private static double NormalizeAngle(double angle)
        {
            while (angle > Math.PI) angle -= 2.0 * Math.PI;
            while (angle < -Math.PI) angle += 2.0 * Math.PI;
            return angle;
        }

        private static string FormatFeet(double value)
        {
            // Example: 1234.5 prints "+1,234.5 ft" and -0.25 prints "-0.25 ft"; 0.0001 rounds to
            // zero and takes the third section, giving "0 ft".
            return value.ToString("+#,##0.###;-#,##0.###;0", CultureInfo.InvariantCulture) + " ft";
        }
    }
}
