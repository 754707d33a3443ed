using System.Collections.Generic;
using Autodesk.Revit.DB;

namespace BrimeVo.Core
{
    /// <summary>What the Ceiling Grid dialog chose.</summary>
    public class CeilingGridOptions
    {
        public FamilySymbol Symbol;
        public bool ActiveViewOnly = true;
        public bool IncludeLinks;
        /// <summary>The link to read ceilings from; empty means the host model.</summary>
        public string SelectedLinkUniqueId = string.Empty;
        public bool ReplacePrevious = true;
        public bool Flip180;
    }

    /// <summary>Counts and report lines of one Ceiling Grid run.</summary>
    public class CeilingGridResult
    {
        public readonly List<string> Report = new List<string>();
        public int CeilingsFound;
        public int Placed;
        public int Failed;
        public int RemovedPrevious;
        public int CeilingsWithGrid;
    }
}
