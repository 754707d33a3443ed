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
}
