/*
 * Holds plain data for a terrain import: options that choose USGS or CSV input and set the grid
 * size, spacing and rotation, plus the collected points and their elevation and resolution ranges.
 */
using System.Collections.Generic;
using Autodesk.Revit.DB;

namespace BrimeVo.Core
{
    internal sealed class TerrainImportOptions
    {
        internal bool UseUsgs;
        internal double Latitude;
        internal double Longitude;
        internal double WidthFeet;
        internal double DepthFeet;
        internal double SpacingFeet;
        internal double RotationDegrees;
        internal string CsvPath;
        internal double CsvAnchorElevationFeet;
    }

    internal sealed class TerrainImportData
    {
        internal string Source;
        internal string Detail;
        internal double AnchorElevationFeet;
        internal readonly List<XYZ> LocalPoints = new List<XYZ>();
        /// <summary>
        /// The minimums start at double.MaxValue and the maximums at double.MinValue, so the first
        /// value compared replaces them.
        /// </summary>
        internal double MinElevationFeet = double.MaxValue;
        internal double MaxElevationFeet = double.MinValue;
        internal double MaxResolution;
        internal double MinResolution = double.MaxValue;
    }
}
