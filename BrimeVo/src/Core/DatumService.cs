using System;
using System.Collections.Generic;
using Autodesk.Revit.DB;

namespace BrimeVo.Core
{
    /// <summary>Which end of a datum is being moved — Revit datums have exactly two.</summary>
    public enum EndChoice
    {
        /// <summary>Let the tool choose the end.</summary>
        Auto,
        /// <summary>The top or right-hand end.</summary>
        TopOrRight,
        /// <summary>The bottom or left-hand end.</summary>
        BottomOrLeft,
        /// <summary>Move both ends together.</summary>
        Both
    }

    /// <summary>How a new end is worked out.</summary>
    public enum AdjustMode
    {
        /// <summary>From a picked point.</summary>
        PickPoint,
        /// <summary>By a typed distance.</summary>
        Offset
    }

    /// <summary>Whether edits reach every view or stay on the active one.</summary>
    public enum ExtentScope
    {
        /// <summary>
        /// Applies the edit to the datum's extents in the active view only.
        /// </summary>
        ThisViewOnly,
        /// <summary>
        /// Carries the edit to every view that shows the datum.
        /// </summary>
        AllViews
    }

    /// <summary>How battens are laid out along a wall.</summary>
    public enum BattenLayout
    {
        /// <summary>
        /// Battens start from the middle of the run and repeat outward on both sides.
        /// </summary>
        CenterOut,
        LeftOut,
        RightOut,
        /// <summary>
        /// Spacing is laid out so the leftover space is split equally between the two ends.
        /// </summary>
        EqualMargins
    }

    /// <summary>What to do with a datum end's bubble.</summary>
    public enum BubbleAction
    {
        /// <summary>
        /// Leave keeps the bubble's current state, so one bulk action can set some ends and leave
        /// others untouched.
        /// </summary>
        Leave,
        Show,
        Hide
    }

    /// <summary>How CMU bars are laid out along a wall.</summary>
    public enum CmuRebarLayout
    {
        FromStart,
        CenterOut,
        EqualMargins
    }

    /// <summary>Which walls receive CMU bars.</summary>
    public enum CmuRebarScope
    {
        /// <summary>
        /// Walls come from an interactive pick, not from detection or from a list.
        /// </summary>
        PickWalls,
        AllDetected,
        CheckedWallTypes,
        CheckedWalls
    }

    /// <summary>Which duct face the entered elevation refers to.</summary>
    public enum DuctElevationFace
    {
        /// <summary>
        /// The entered height is measured above the duct's Reference Level to the face chosen here.
        /// </summary>
        Bottom,
        Center,
        Top
    }

    /// <summary>Which face of a duct transition is made flat.</summary>
    public enum DuctTransitionFace
    {
        FlatTop,
        FlatBottom
    }

    /// <summary>How fireproofing follows a member.</summary>
    public enum FireproofingCoverage
    {
        /// <summary>
        /// The value name leaves the coverage shape to the tool, as opposed to the two explicit
        /// shapes below.
        /// </summary>
        Smart,
        FollowProfile,
        BoxEnclosure
    }

    /// <summary>Which members receive fireproofing.</summary>
    public enum FireproofingMemberMode
    {
        AllMatching,
        /// <summary>
        /// Covers only members that do not already have this tool's geometry.
        /// </summary>
        RemainingOnly,
        PickSpecific
    }

    /// <summary>Where a king stud is anchored at an opening.</summary>
    public enum KingStudAnchorMode
    {
        Auto,
        OpeningCenter,
        JambHand,
        JambOpposite
    }

    /// <summary>How deep a king stud is modeled.</summary>
    public enum KingStudDepthMode
    {
        WallCore,
        FullWall,
        Custom
    }

    /// <summary>Which doors receive king studs.</summary>
    public enum KingStudDoorMode
    {
        CheckedDoorTypes,
        RemainingOnly,
        PickSpecific
    }

    /// <summary>How tall a king stud is modeled.</summary>
    public enum KingStudHeightMode
    {
        /// <summary>
        /// The value name bounds the stud's height by the level above.
        /// </summary>
        NextLevel,
        WallExtents
    }

    /// <summary>Which host walls qualify for king studs.</summary>
    public enum KingStudWallMode
    {
        FramedOnly,
        AnyWall,
        AnyDoor
    }

    /// <summary>How a linked file is aligned to the reference link.</summary>
    public enum LinkAlignmentMode
    {
        /// <summary>
        /// Matches both the insertion point and the rotation; OriginOnly moves the link without
        /// rotating it.
        /// </summary>
        OriginAndRotation,
        OriginOnly,
        /// <summary>
        /// Aligns the centers of the two links' visible extents rather than their origins.
        /// </summary>
        ExtentsCenter
    }

    /// <summary>What to do with a sheet when matching view positions.</summary>
    public enum SheetAction
    {
        /// <summary>
        /// Moves a view that is already on the sheet; PlaceView puts the view onto a sheet that
        /// does not yet have it.
        /// </summary>
        AlignExisting,
        PlaceView,
        Skip
    }
    /// <summary>What Adjust Extents does; OffsetFeet is signed: + lengthens, - shortens.</summary>
    public class AdjustOptions
    {
        public AdjustMode Mode;
        public EndChoice End;
        public ExtentScope Scope;
        public double OffsetFeet;
    }

    /// <summary>What to do with each end's bubble.</summary>
    public class BubbleOptions
    {
        public BubbleAction TopOrRight = BubbleAction.Leave;
        public BubbleAction BottomOrLeft = BubbleAction.Leave;

        public bool DoesNothing
        {
            get { return TopOrRight == BubbleAction.Leave && BottomOrLeft == BubbleAction.Leave; }
        }
    }

    /// <summary>How many datums show the bubble at each end in the view, of those that could be read.</summary>
    public class BubbleTally
    {
        public int TopOrRightOn;
        public int BottomOrLeftOn;
        public int Readable;
    }

    /// <summary>
    /// Moves the ends of selected grids and levels and sets their bubbles, in the active view or in
    /// the model, touching only the selected datums.
    /// </summary>
    public static class DatumService
    {
        /// <summary>
        /// The "top or right" end: for a datum that runs more up than right, the end higher along
        /// the view's Up; otherwise the end further along Right.
        /// </summary>
        public static DatumEnds TopOrRightEnd(Curve curve, View view)
        {
            XYZ p0 = curve.GetEndPoint(0), p1 = curve.GetEndPoint(1);
            XYZ d = p1 - p0;
            bool vertical = Math.Abs(d.DotProduct(view.UpDirection)) > Math.Abs(d.DotProduct(view.RightDirection));
            double along = d.DotProduct(vertical ? view.UpDirection : view.RightDirection);
            return along >= 0 ? DatumEnds.End1 : DatumEnds.End0;
        }

        public static DatumEnds Other(DatumEnds end)
        {
            return end == DatumEnds.End0 ? DatumEnds.End1 : DatumEnds.End0;
        }

        /// <summary>Moves the chosen ends; returns how many datums changed, one report line per datum.</summary>
        public static int AdjustExtents(View view, IList<DatumPlane> datums, AdjustOptions options, XYZ picked, List<string> report)
        {
            int changed = 0;
            DatumExtentType extent = options.Scope == ExtentScope.ThisViewOnly ? DatumExtentType.ViewSpecific : DatumExtentType.Model;
            foreach (DatumPlane datum in datums)
            {
                string name = Label(datum);
                Grid grid = datum as Grid;
                if (grid != null && grid.IsCurved) { report.Add(name + ": skipped - arc grids are not adjusted"); continue; }
                IList<Curve> curves = datum.GetCurvesInView(extent, view);
                if (curves.Count != 1 || !(curves[0] is Line)) { report.Add(name + ": skipped - no straight extent in this view"); continue; }

                Line line = (Line)curves[0];
                XYZ[] ends = { line.GetEndPoint(0), line.GetEndPoint(1) };
                DatumEnds top = TopOrRightEnd(line, view);
                List<DatumEnds> moving = new List<DatumEnds>();
                if (options.End == EndChoice.Both) { moving.Add(DatumEnds.End0); moving.Add(DatumEnds.End1); }
                else if (options.End == EndChoice.TopOrRight) moving.Add(top);
                else if (options.End == EndChoice.BottomOrLeft) moving.Add(Other(top));
                else moving.Add(picked != null && picked.DistanceTo(ends[1]) < picked.DistanceTo(ends[0]) ? DatumEnds.End1 : DatumEnds.End0);

                XYZ[] moved = (XYZ[])ends.Clone();
                XYZ direction = line.Direction;
                foreach (DatumEnds end in moving)
                {
                    int i = (int)end;
                    if (options.Mode == AdjustMode.PickPoint)
                    {
                        // The picked point projected onto the datum's own line.
                        moved[i] = ends[0] + direction * (picked - ends[0]).DotProduct(direction);
                    }
                    else
                    {
                        XYZ outward = end == DatumEnds.End1 ? direction : -direction;
                        moved[i] = ends[i] + outward * options.OffsetFeet;
                    }
                }

                XYZ newDirection = moved[1] - moved[0];
                if (newDirection.GetLength() < 1.0 / 256.0 || newDirection.DotProduct(direction) <= 0)
                {
                    report.Add(name + ": skipped - the move would collapse or flip it");
                    continue;
                }

                if (extent == DatumExtentType.ViewSpecific)
                    foreach (DatumEnds end in moving) datum.SetDatumExtentType(end, view, DatumExtentType.ViewSpecific);
                datum.SetCurveInView(extent, view, Line.CreateBound(moved[0], moved[1]));
                changed++;
                foreach (DatumEnds end in moving)
                    report.Add(name + ": " + (end == top ? "top/right" : "bottom/left") + " end " + Point(ends[(int)end]) + " -> " + Point(moved[(int)end]));
            }
            return changed;
        }

        /// <summary>Shows, hides or leaves each end's bubble in the view; returns how many datums changed.</summary>
        public static int SetBubbles(View view, IList<DatumPlane> datums, BubbleOptions options, List<string> report)
        {
            int changed = 0;
            foreach (DatumPlane datum in datums)
            {
                IList<Curve> curves = datum.CanBeVisibleInView(view) ? datum.GetCurvesInView(DatumExtentType.ViewSpecific, view) : null;
                if (curves == null || curves.Count == 0) { report.Add(Label(datum) + ": skipped - not shown in this view"); continue; }
                DatumEnds top = TopOrRightEnd(curves[0], view);
                bool a = Apply(datum, top, view, options.TopOrRight);
                bool b = Apply(datum, Other(top), view, options.BottomOrLeft);
                if (a || b) changed++;
                report.Add(Label(datum) + ": top/right " + State(datum, top, view) + ", bottom/left " + State(datum, Other(top), view));
            }
            return changed;
        }

        public static BubbleTally Tally(View view, IList<DatumPlane> datums)
        {
            BubbleTally tally = new BubbleTally();
            foreach (DatumPlane datum in datums)
            {
                try
                {
                    IList<Curve> curves = datum.GetCurvesInView(DatumExtentType.ViewSpecific, view);
                    if (curves.Count == 0) continue;
                    DatumEnds top = TopOrRightEnd(curves[0], view);
                    bool topOn = datum.IsBubbleVisibleInView(top, view);
                    bool bottomOn = datum.IsBubbleVisibleInView(Other(top), view);
                    if (topOn) tally.TopOrRightOn++;
                    if (bottomOn) tally.BottomOrLeftOn++;
                    tally.Readable++;
                }
                catch (Exception) { }
            }
            return tally;
        }

        private static bool Apply(DatumPlane datum, DatumEnds end, View view, BubbleAction action)
        {
            if (action == BubbleAction.Leave) return false;
            bool on = datum.IsBubbleVisibleInView(end, view);
            if (action == BubbleAction.Show && !on) { datum.ShowBubbleInView(end, view); return true; }
            if (action == BubbleAction.Hide && on) { datum.HideBubbleInView(end, view); return true; }
            return false;
        }

        private static string State(DatumPlane datum, DatumEnds end, View view)
        {
            return datum.IsBubbleVisibleInView(end, view) ? "shown" : "hidden";
        }

        private static string Label(DatumPlane datum)
        {
            return (datum is Grid ? "Grid " : "Level ") + datum.Name;
        }

        private static string Point(XYZ p)
        {
            return "(" + p.X.ToString("0.###") + ", " + p.Y.ToString("0.###") + ", " + p.Z.ToString("0.###") + ")";
        }
    }
}
