/*
 * Plain data holders for placing king studs beside door jambs. A source names the model or link
 * that holds the doors and walls, options carry the user's modes, sizes and filters, and a result
 * counts outcomes and gathers report lines. Lengths are in feet, so inch defaults are divided by
 * twelve. Door records and view bounds are internal to the assembly.
 */
using System.Collections.Generic;
using Autodesk.Revit.DB;

namespace BrimeVo.Core
{
    // Where the doors and walls live: this model, or a link.
    public class KingStudSource
    {
        public Document Document;
        public RevitLinkInstance Link;
        public bool IsIfc;
        /// <summary>
        /// Identity by default, so coordinates from the host model pass through unchanged.
        /// </summary>
        public Transform ToHost = Transform.Identity;
        /// <summary>
        /// A null Link marks the host model. Setting Link changes this without touching StableKey
        /// or DisplayName.
        /// </summary>
        public bool IsHost { get { return Link == null; } }
        public string DisplayName = string.Empty;
        public string StableKey = "HOST";
        public override string ToString() { return DisplayName; }
    }

    public class KingStudDoorType
    {
        public string Key;
        public string DisplayName;
        public int Count;
        public bool Recommended;
        public bool Ticked;
        /// <summary>
        /// Puts two spaces before the count, so DisplayName "Single" with Count 12 shows as "Single
        /// (12)".
        /// </summary>
        public override string ToString() { return DisplayName + "  (" + Count + ")"; }
    }

    public class KingStudOptions
    {
        public KingStudSource Source;
        public KingStudDoorMode DoorMode;
        public KingStudWallMode WallMode;
        public KingStudDepthMode DepthMode;
        public KingStudHeightMode HeightMode;
        public KingStudAnchorMode AnchorMode;
        public HashSet<string> SelectedElementIds;
        public HashSet<string> IncludedTypeKeys = new HashSet<string>();
        public bool IncludeIfcGenericDoors;
        public double JambClearanceFeet;
        /// <summary>
        /// 1.625 / 12 is about 0.135 ft, a stud face of 1 5/8 inches.
        /// </summary>
        public double StudWidthFeet = 1.625 / 12.0;
        /// <summary>
        /// 3.625 / 12 is about 0.302 ft.
        /// </summary>
        public double CustomDepthFeet = 3.625 / 12.0;
        public double BottomInsetFeet;
        public double TopInsetFeet;
        public int StudsPerJamb = 1;
        public ElementId MaterialId = ElementId.InvalidElementId;
        public bool ReplacePrevious = true;
        public bool DiagnosticOnly;
        public bool ActiveViewOnly = true;
        public string LevelFilter = string.Empty;
    }

    public class KingStudResult
    {
        public int Candidates;
        public int InScope;
        public int Created;
        public int Replaced;
        public int Studs;
        public int Failed;
        public readonly List<string> Report = new List<string>();
        /// <summary>
        /// Only creations and replacements count as a change, so nonzero Studs or Failed alone
        /// leave this false.
        /// </summary>
        public bool Changed { get { return Created > 0 || Replaced > 0; } }
    }

    internal class KingStudDoor
    {
        public Element Element;
        public Wall Wall;
        public string SourceKey;
        public string Description;
        public string Level;
        public XYZ Point;
        public XYZ WallDirection;
        public XYZ WallNormal;
        public double DepthCenterOffset;
        public double DoorWidth;
        public double Bottom;
        public double Top;
        public double StudDepth;
    }

    // The active view's box in model coordinates; a point on its faces counts as inside.
    internal class KingStudViewBounds
    {
        public double MinX, MinY, MinZ, MaxX, MaxY, MaxZ;
        public bool Contains(XYZ point)
        {
            // Each axis is inclusive at both ends. If Min exceeds Max on any axis, no point is
            // contained.
            return point.X >= MinX && point.X <= MaxX && point.Y >= MinY && point.Y <= MaxY && point.Z >= MinZ && point.Z <= MaxZ;
        }
    }
}
