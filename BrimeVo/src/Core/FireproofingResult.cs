/*
 * Holds the data a fireproofing run passes around: where members come from and how their
 * coordinates map into the host, the options that choose and size the wrap, the tallies and report
 * lines it returns, and each gathered member with its solids and points. Only the bounds class has
 * logic, an axis-aligned box overlap test.
 */
using System;
using System.Collections.Generic;

namespace BrimeVo.Core
{
    // Where the members live: this model, or a link.
    public class FireproofingSource
    {
        public Autodesk.Revit.DB.Document Document;
        public Autodesk.Revit.DB.RevitLinkInstance Link;
        /// <summary>
        /// Defaults to the identity transform, so host coordinates pass through unchanged.
        /// </summary>
        public Autodesk.Revit.DB.Transform ToHost = Autodesk.Revit.DB.Transform.Identity;
        public bool IsIfc;
        public string StableKey = "HOST";
        public string DisplayName = string.Empty;
        /// <summary>
        /// A source with no link instance counts as the host model itself.
        /// </summary>
        public bool IsHost { get { return Link == null; } }
        public override string ToString() { return DisplayName; }
    }

    public class FireproofingOptions
    {
        public FireproofingSource Source;
        public FireproofingMemberMode MemberMode;
        public bool IncludeBeams = true;
        public bool IncludeColumns = true;
        public bool IncludeBraces = true;
        public bool IncludeJoists = true;
        public bool IncludeIfcGenericModels;
        public bool ActiveViewOnly;
        public string ShapeFilter = string.Empty;
        public string LevelFilter = string.Empty;
        /// <summary>
        /// The default thickness is 1.5 inches expressed in feet, which is 0.125.
        /// </summary>
        public double ThicknessFeet = 1.5 / 12.0;
        public double EndExtensionFeet;
        public FireproofingCoverage Coverage;
        public Autodesk.Revit.DB.ElementId MaterialId = Autodesk.Revit.DB.ElementId.InvalidElementId;
        public bool SubtractMember;
        public bool ReplacePrevious = true;
        public bool DiagnosticOnly;
        /// <summary>Null unless members were picked; an empty set skips everything.</summary>
        public HashSet<string> SelectedElementIds;
    }

    public class FireproofingResult
    {
        public int Candidates;
        public int InScope;
        public int Created;
        public int Replaced;
        public int Skipped;
        public int Failed;
        public int ShapeParts;
        public readonly List<string> Report = new List<string>();
        /// <summary>
        /// Skipped or failed counts on their own do not mark the run as changed.
        /// </summary>
        public bool Changed { get { return Created > 0 || Replaced > 0; } }
    }
    internal class FireproofingMember
    {
        public Autodesk.Revit.DB.Element Element;
        public string SourceKey;
        public string Description;
        public string Role;
        public string Level;
        public List<Autodesk.Revit.DB.Solid> Solids;
        public List<Autodesk.Revit.DB.XYZ> Points;
    }
    internal class FireproofingBounds
    {
        public double MinX, MinY, MinZ, MaxX, MaxY, MaxZ;
        public bool Overlaps(IList<Autodesk.Revit.DB.XYZ> points)
        {
            // A null or empty point list never overlaps, so a member without points is treated as
            // outside.
            if (points == null || points.Count == 0) return false;
            double mnx = Double.MaxValue, mny = Double.MaxValue, mnz = Double.MaxValue;
            double mxx = Double.MinValue, mxy = Double.MinValue, mxz = Double.MinValue;
            foreach (var p in points)
            {
                mnx = Math.Min(mnx, p.X); mny = Math.Min(mny, p.Y); mnz = Math.Min(mnz, p.Z);
                mxx = Math.Max(mxx, p.X); mxy = Math.Max(mxy, p.Y); mxz = Math.Max(mxz, p.Z);
            }
            // Boxes that only touch still overlap because the comparisons are strict. For example,
            // points with a largest X of 5 against a MinX of 5 pass.
            return !(mxx < MinX || mnx > MaxX || mxy < MinY || mny > MaxY || mxz < MinZ || mnz > MaxZ);
        }
    }
}
