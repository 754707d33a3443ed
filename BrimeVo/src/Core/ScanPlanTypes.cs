/*
 * Holds the data shapes for scan planning: the options that set the scanner's height, range and
 * spacing and which sources to include, and a result made of stations, the connections between
 * them and a text report.
 */
using System.Collections.Generic;
using RevitViewPlan = Autodesk.Revit.DB.ViewPlan;
using RevitXYZ = Autodesk.Revit.DB.XYZ;

namespace BrimeVo.Core
{
    public sealed class ScanPlanOptions
    {
        public bool IncludeHost;
        public bool AllLoadedSources;
        public bool DoorsBlock;
        public bool IncludeFurniture;
        public bool SuggestGrid;
        public bool OfferPdf;
        public double ScannerHeightFeet;
        public double EffectiveRangeFeet;
        public double StationSpacingFeet;
        /// <summary>
        /// Starts as an empty set, so callers can add link Ids without a null check.
        /// </summary>
        public HashSet<Autodesk.Revit.DB.ElementId> LinkIds = new HashSet<Autodesk.Revit.DB.ElementId>();
    }

    public sealed class ScanStation
    {
        public RevitXYZ Position;
        public int ColorIndex;
        /// <summary>
        /// Boundary and SurfaceCells start empty and are filled in per station.
        /// </summary>
        public List<RevitXYZ> Boundary = new List<RevitXYZ>();
        public HashSet<string> SurfaceCells = new HashSet<string>();
    }

    public sealed class ScanConnection
    {
        public int From;
        public int To;
        public int SharedCells;
        public int SharedElements;
        public double DistanceFeet;
        public bool Weak;
    }

    public sealed class ScanPlanResult
    {
        public RevitViewPlan View;
        public List<ScanStation> Stations = new List<ScanStation>();
        public List<ScanConnection> Connections = new List<ScanConnection>();
        /// <summary>
        /// Kept apart from Connections as a count, next to the per-connection Weak flag.
        /// </summary>
        public int WeakConnections;
        public string Report;
    }
}
