/*
 * Builds terrain points relative to an anchor and turns them into a Revit terrain element. Load
 * picks one of two sources. The first is a local XYZ/CSV file whose X/Y are already offsets in
 * feet. The second is a grid of WGS84 locations around a latitude/longitude, filled with USGS 3DEP
 * elevations from batched getSamples requests, with per-point EPQS queries taking over once a
 * batch fails. Both paths subtract the anchor's source elevation from each Z, track the elevation
 * range and run ValidatePointSet. CreateTerrain then adds a picked model point to every local
 * point and creates a Toposolid where the API has one, or a TopographySurface otherwise.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Net;
using System.Runtime.Serialization;
using System.Runtime.Serialization.Json;
using System.Text;
using System.Threading.Tasks;
using Autodesk.Revit.DB;

namespace BrimeVo.Core
{
    internal static class TerrainImportService
    {
        private const string UsgsUrl = "https://elevation.nationalmap.gov/arcgis/rest/services/3DEPElevation/ImageServer/getSamples";
        private const string EpqsUrl = "https://epqs.nationalmap.gov/v1/json";
        /// <summary>
        /// Exact inverse of 0.3048 m per foot; used both to turn sampled meters into feet and to
        /// turn grid offsets in feet into meters before converting to degrees.
        /// </summary>
        private const double FeetPerMeter = 3.280839895013123;
        /// <summary>
        /// Number of query points per getSamples request and per EPQS parallel run; progress is
        /// reported once per batch.
        /// </summary>
        private const int BatchSize = 35;
        /// <summary>
        /// Cap for the CSV path only; the online grid is capped separately by OnlinePointLimit.
        /// </summary>
        private const int PointLimit = 2500;
        /// <summary>
        /// With the anchor added, a full 900-point grid queries 901 locations, which is 26 batches
        /// (25 of 35 and one of 26).
        /// </summary>
        internal const int OnlinePointLimit = 900;

        /// <summary>
        /// The progress callback is only used by the USGS path and may be null; it receives (points
        /// done, points total).
        /// </summary>
        internal static TerrainImportData Load(TerrainImportOptions options, Action<int, int> progress)
        {
            return options.UseUsgs
                ? LoadUsgs(options, progress)
                : LoadCsv(options);
        }

        /// <summary>
        /// Reads one point per line. Blank lines and lines starting with '#' are skipped. Only the
        /// first remaining line may be a non-numeric header.
        /// </summary>
        private static TerrainImportData LoadCsv(TerrainImportOptions options)
        {
            // A missing file is reported before any parsing starts, so no partial data is
            // returned.
            if (string.IsNullOrWhiteSpace(options.CsvPath) || !File.Exists(options.CsvPath))
                throw new InvalidOperationException("Choose an existing XYZ/CSV point file.");
            var data = new TerrainImportData
            {
                Source = "Local XYZ: " + Path.GetFileName(options.CsvPath),
                AnchorElevationFeet = options.CsvAnchorElevationFeet,
                Detail = "X/Y are local east/north offsets in feet from the picked point. Z is source elevation in feet; source anchor Z = " +
                    options.CsvAnchorElevationFeet.ToString("0.###", CultureInfo.InvariantCulture) + " ft."
            };
            int lineNumber = 0;
            bool headerAllowed = true;
            foreach (var rawLine in File.ReadLines(options.CsvPath))
            {
                lineNumber++;
                // Strips surrounding whitespace and then a leading byte order mark, so the first
                // line of a UTF-8 file with a BOM still parses.
                string line = rawLine.Trim().TrimStart('\uFEFF');
                if (line.Length == 0 || line.StartsWith("#")) continue;
                // Any run of commas, semicolons, tabs or spaces counts as one separator, so "1, 2,
                // 3" and "1 2 3" both give three fields; fields after the third are ignored.
                string[] values = line.Split(new[] { ',', ';', '\t', ' ' }, StringSplitOptions.RemoveEmptyEntries);
                // This count check runs before the header check, so a header must itself have at
                // least three fields (for example "X,Y,Z") or it is rejected.
                if (values.Length < 3)
                    throw new FormatException("Line " + lineNumber + " needs X,Y,Z.");
                double east, north, elevation;
                if (!TryNumber(values[0], out east) || !TryNumber(values[1], out north) || !TryNumber(values[2], out elevation))
                {
                    // The first non-numeric line is treated as a header and skipped. The flag is
                    // also cleared after any good data line, so a later non-numeric line is always
                    // an error.
                    if (headerAllowed) { headerAllowed = false; continue; }
                    throw new FormatException("Invalid XYZ values on line " + lineNumber + ".");
                }
                headerAllowed = false;
                // TryNumber accepts the invariant "NaN" and "Infinity" spellings, which this check
                // then rejects.
                if (!Finite(east) || !Finite(north) || !Finite(elevation))
                    throw new FormatException("Non-finite XYZ values on line " + lineNumber + ".");
                if (Math.Abs(east) > 100000 || Math.Abs(north) > 100000)
                    throw new FormatException("Line " + lineNumber + " is over 100,000 ft from the anchor. Convert projected survey coordinates to local offsets first.");
                // Z is stored relative to the anchor elevation. For example, with an anchor of 500
                // ft, a line "10,20,512.5" becomes (10, 20, 12.5), while the min/max below keep
                // the source value 512.5.
                data.LocalPoints.Add(new XYZ(east, north, elevation - options.CsvAnchorElevationFeet));
                data.MinElevationFeet = Math.Min(data.MinElevationFeet, elevation);
                data.MaxElevationFeet = Math.Max(data.MaxElevationFeet, elevation);
                // Checked after the add, so exactly 2,500 points pass and the 2,501st throws.
                if (data.LocalPoints.Count > PointLimit)
                    throw new FormatException("The point-file limit is " + PointLimit + ". Thin the points or import a smaller area.");
            }
            ValidatePointSet(data.LocalPoints);
            return data;
        }

        /// <summary>
        /// Samples a grid centered on the given latitude/longitude plus the anchor itself. It then
        /// rotates the grid's local XY by RotationDegrees and returns Z relative to the anchor's
        /// sampled elevation. Any missing elevation aborts the import.
        /// </summary>
        private static TerrainImportData LoadUsgs(TerrainImportOptions options, Action<int, int> progress)
        {
            if (!Finite(options.Latitude) || !Finite(options.Longitude) ||
                options.Latitude < -90 || options.Latitude > 90 ||
                options.Longitude < -180 || options.Longitude > 180)
                throw new ArgumentException("Enter a valid WGS84 latitude and longitude.");
            // Near the poles a longitude degree shrinks toward zero, so the east offset divided by
            // metersPerLongitudeDegree would grow without bound.
            if (Math.Abs(options.Latitude) > 85)
                throw new ArgumentException("This local site grid is not supported above 85 degrees latitude.");
            if (options.WidthFeet < 10 || options.DepthFeet < 10 || options.SpacingFeet < 2 || options.SpacingFeet > 500)
                throw new ArgumentException("Area width/height must be at least 10 ft and point interval must be 2-500 ft.");
            // The grid always spans the full width, so spacing acts as an upper bound. For
            // example, 100 ft at 30 ft gives ceil(3.33) + 1 = 5 columns spaced 25 ft apart. Since
            // width ≥ 10 and spacing ≤ 500, there are at least 2 columns, so columns − 1 is never
            // zero.
            int columns = (int)Math.Ceiling(options.WidthFeet / options.SpacingFeet) + 1;
            int rows = (int)Math.Ceiling(options.DepthFeet / options.SpacingFeet) + 1;
            // The product is taken in long so a tiny spacing over a huge area cannot overflow
            // before the comparison.
            if ((long)columns * rows > OnlinePointLimit)
                throw new ArgumentException("This grid needs " + ((long)columns * rows) + " samples; the online limit is " + OnlinePointLimit + ". Increase spacing or reduce the area.");
            if (options.WidthFeet > 10000 || options.DepthFeet > 10000)
                throw new ArgumentException("Limit a run to 10,000 ft per side.");

            var points = new List<QueryPoint>();
            double latRad = options.Latitude * Math.PI / 180d;
            // Series lengths of one degree of latitude and longitude at this latitude. At the
            // equator they give 110,574.275 m and 111,319.34 m, so a point 100 ft (30.48 m) north
            // is about 0.0002757 degrees north.
            double metersPerLatitudeDegree = 111132.92 - 559.82 * Math.Cos(2d * latRad) + 1.175 * Math.Cos(4d * latRad);
            double metersPerLongitudeDegree = 111412.84 * Math.Cos(latRad) - 93.5 * Math.Cos(3d * latRad);
            for (int row = 0; row < rows; row++)
            {
                for (int column = 0; column < columns; column++)
                {
                    // Offsets run from −W/2 to +W/2 in equal steps, so the anchor is the grid's
                    // center. For example, 100 ft with 5 columns gives −50, −25, 0, 25, 50.
                    double east = -options.WidthFeet / 2d + column * options.WidthFeet / (columns - 1);
                    double north = -options.DepthFeet / 2d + row * options.DepthFeet / (rows - 1);
                    points.Add(new QueryPoint
                    {
                        EastFeet = east,
                        NorthFeet = north,
                        Latitude = options.Latitude + north / FeetPerMeter / metersPerLatitudeDegree,
                        Longitude = options.Longitude + east / FeetPerMeter / metersPerLongitudeDegree
                    });
                }
            }

            // The anchor is queried separately, at the exact input coordinate, because its
            // elevation becomes the zero of every local Z. It is placed first, so it is always in
            // the first batch.
            var anchor = new QueryPoint { Latitude = options.Latitude, Longitude = options.Longitude };
            var allPoints = new List<QueryPoint> { anchor };
            allPoints.AddRange(points);
            bool usedFallback = false;
            // Once a batch request fails, every later batch goes straight to EPQS. The failing
            // batch itself is also re-queried through EPQS, because usedFallback is checked again
            // after the try. Errors from EPQS are not caught here and end the import.
            for (int start = 0; start < allPoints.Count; start += BatchSize)
            {
                int count = Math.Min(BatchSize, allPoints.Count - start);
                var batch = allPoints.GetRange(start, count);
                if (!usedFallback)
                {
                    try { QueryBatch(batch); }
                    catch (Exception) { usedFallback = true; }
                }
                if (usedFallback) QueryEpqs(batch);
                if (progress != null) progress(Math.Min(start + count, allPoints.Count), allPoints.Count);
            }
            // A missing anchor elevation would leave nothing to measure the other points from, so
            // nothing is built.
            if (!anchor.ElevationMeters.HasValue)
                throw new InvalidOperationException("USGS has no DEM elevation at the anchor coordinate. No terrain was created.");
            var result = new TerrainImportData
            {
                Source = usedFallback ? "USGS 3DEP point query (fallback)" : "USGS 3DEP bare-earth DEM",
                AnchorElevationFeet = anchor.ElevationMeters.Value * FeetPerMeter,
                Detail = "WGS84 anchor " + options.Latitude.ToString("F7", CultureInfo.InvariantCulture) + ", " +
                    options.Longitude.ToString("F7", CultureInfo.InvariantCulture) + "; area " +
                    options.WidthFeet.ToString("0.#", CultureInfo.InvariantCulture) + " x " +
                    options.DepthFeet.ToString("0.#", CultureInfo.InvariantCulture) + " ft; spacing " +
                    options.SpacingFeet.ToString("0.#", CultureInfo.InvariantCulture) + " ft; rotation " +
                    options.RotationDegrees.ToString("0.#", CultureInfo.InvariantCulture) + " degrees; grid " +
                    columns + " x " + rows + "; source elevation values in meters. XY is a local east/north approximation, not survey control." +
                    (usedFallback ? " Batch service was unavailable; EPQS was used." : "")
            };
            // Rotation is applied to the local XY only, after sampling; the sampled locations stay
            // on the north-aligned grid. The turn is counterclockwise for positive angles: at 90
            // degrees, (10, 0) becomes about (0, 10).
            double angle = options.RotationDegrees * Math.PI / 180d;
            double cos = Math.Cos(angle), sin = Math.Sin(angle);
            foreach (var point in points)
            {
                // Only grid points are checked here; the anchor was checked above.
                if (!point.ElevationMeters.HasValue)
                    throw new InvalidOperationException("USGS returned no-data at one or more grid points. Reduce or move the area; nothing was created.");
                double localEast = point.EastFeet * cos - point.NorthFeet * sin;
                double localNorth = point.EastFeet * sin + point.NorthFeet * cos;
                double absoluteElevation = point.ElevationMeters.Value * FeetPerMeter;
                result.LocalPoints.Add(new XYZ(localEast, localNorth, absoluteElevation - result.AnchorElevationFeet));
                result.MinElevationFeet = Math.Min(result.MinElevationFeet, absoluteElevation);
                result.MaxElevationFeet = Math.Max(result.MaxElevationFeet, absoluteElevation);
                // Resolution stays 0 when the service reported none, and such points do not affect
                // the resolution range.
                if (point.Resolution > 0)
                {
                    result.MinResolution = Math.Min(result.MinResolution, point.Resolution);
                    result.MaxResolution = Math.Max(result.MaxResolution, point.Resolution);
                }
            }
            ValidatePointSet(result.LocalPoints);
            return result;
        }

        /// <summary>
        /// Mutable per-location record shared between grid building and the query methods, which
        /// fill ElevationMeters and Resolution in place. A null elevation means not yet sampled or
        /// no data. The anchor keeps East/North at 0.
        /// </summary>
        private sealed class QueryPoint
        {
            internal double EastFeet;
            internal double NorthFeet;
            internal double Latitude;
            internal double Longitude;
            internal double? ElevationMeters;
            internal double Resolution;
        }

        /// <summary>
        /// JSON shape of a getSamples reply. If the reply lacks "samples", as in an error object,
        /// Samples stays null and QueryBatch throws.
        /// </summary>
        [DataContract]
        private sealed class SampleResponse
        {
            [DataMember(Name = "samples")]
            public ElevationSample[] Samples { get; set; }
        }

        /// <summary>
        /// Used for both getSamples entries and the top level of an EPQS reply. Value is object so
        /// it can be converted to text and parsed whichever JSON type the deserializer produced.
        /// </summary>
        [DataContract]
        private sealed class ElevationSample
        {
            [DataMember(Name = "location")]
            public SampleLocation Location { get; set; }
            [DataMember(Name = "value")]
            public object Value { get; set; }
            [DataMember(Name = "resolution")]
            public double Resolution { get; set; }
        }

        [DataContract]
        private sealed class SampleLocation
        {
            [DataMember(Name = "x")]
            public double X { get; set; }
            [DataMember(Name = "y")]
            public double Y { get; set; }
            [DataMember(Name = "spatialReference")]
            public SpatialReferenceInfo SpatialReference { get; set; }
        }

        [DataContract]
        private sealed class SpatialReferenceInfo
        {
            [DataMember(Name = "wkid")]
            public int Wkid { get; set; }
        }

        /// <summary>
        /// Sends one multipoint getSamples request and matches each returned sample back to the
        /// nearest query point. It throws if any point in the batch is left without an elevation,
        /// which LoadUsgs treats as the signal to switch to EPQS.
        /// </summary>
        private static void QueryBatch(IList<QueryPoint> points)
        {
            var geometry = new StringBuilder("{\"points\":[");
            for (int i = 0; i < points.Count; i++)
            {
                if (i != 0) geometry.Append(',');
                // Coordinates go out as [longitude, latitude] because the multipoint uses x/y
                // order in WKID 4326, with 8 decimals and invariant formatting so a comma locale
                // cannot corrupt the JSON.
                geometry.Append('[').Append(points[i].Longitude.ToString("F8", CultureInfo.InvariantCulture)).Append(',')
                    .Append(points[i].Latitude.ToString("F8", CultureInfo.InvariantCulture)).Append(']');
            }
            geometry.Append("],\"spatialReference\":{\"wkid\":4326}}");
            string url = UsgsUrl + "?f=json&geometryType=esriGeometryMultipoint" +
                "&returnFirstValueOnly=true&interpolation=RSP_BilinearInterpolation&geometry=" + Uri.EscapeDataString(geometry.ToString());
            var request = (HttpWebRequest)WebRequest.Create(url);
            request.Timeout = 30000;
            request.ReadWriteTimeout = 30000;
            request.UserAgent = "BrimeVo Terrain Import";
            string json;
            using (var response = request.GetResponse())
            using (var reader = new StreamReader(response.GetResponseStream()))
                json = reader.ReadToEnd();
            SampleResponse parsed;
            using (var stream = new MemoryStream(Encoding.UTF8.GetBytes(json)))
                parsed = (SampleResponse)new DataContractJsonSerializer(typeof(SampleResponse)).ReadObject(stream);
            if (parsed == null || parsed.Samples == null)
                throw new InvalidOperationException("USGS returned an error or an unexpected response: " + json.Substring(0, Math.Min(240, json.Length)));
            foreach (var sample in parsed.Samples)
            {
                // Samples without a location or value are dropped. Their points then stay empty,
                // which triggers the incomplete-grid exception below.
                if (sample.Location == null || sample.Value == null) continue;
                string valueText = Convert.ToString(sample.Value, CultureInfo.InvariantCulture);
                double value;
                // Values at or below −9999, or at or above 100,000 m, are treated as no-data
                // markers rather than heights.
                if (!TryNumber(valueText, out value) || !Finite(value) || value <= -9999 || value >= 100000)
                    continue;
                // A location without a spatial reference is assumed to be in WGS84 degrees.
                int wkid = sample.Location.SpatialReference == null ? 4326 : sample.Location.SpatialReference.Wkid;
                double longitude, latitude;
                if (wkid == 3857 || wkid == 102100)
                {
                    // Inverse spherical Web Mercator on a 6,378,137 m sphere, turning x/y meters
                    // back into longitude/latitude degrees for matching.
                    longitude = sample.Location.X / 6378137d * 180d / Math.PI;
                    latitude = (2 * Math.Atan(Math.Exp(sample.Location.Y / 6378137d)) - Math.PI / 2) * 180 / Math.PI;
                }
                else if (wkid == 4326)
                {
                    longitude = sample.Location.X;
                    latitude = sample.Location.Y;
                }
                else
                {
                    throw new InvalidOperationException("USGS returned unsupported coordinate reference WKID " + wkid + ".");
                }
                QueryPoint nearest = null;
                double nearestDistance = double.MaxValue;
                foreach (var point in points)
                {
                    // Squared distance in degrees, with the longitude difference scaled by
                    // cos(latitude) so east and north degrees are comparable. It is used for
                    // ranking only, so no square root is taken.
                    double dx = (point.Longitude - longitude) * Math.Cos(point.Latitude * Math.PI / 180d);
                    double dy = point.Latitude - latitude;
                    double distance = dx * dx + dy * dy;
                    if (distance < nearestDistance)
                    {
                        nearestDistance = distance;
                        nearest = point;
                    }
                }
                // A match must lie within 0.001 degree (1e-6 squared), roughly 110 m of latitude.
                // Closely spaced points rely on the nearest-point ranking rather than this
                // threshold.
                if (nearest != null && nearestDistance < 0.000001d)
                {
                    nearest.ElevationMeters = value;
                    nearest.Resolution = sample.Resolution;
                }
            }
            foreach (var point in points)
                if (!point.ElevationMeters.HasValue)
                    throw new InvalidOperationException("Batch service returned an incomplete grid; trying the point-query fallback.");
        }

        /// <summary>
        /// Queries each point of the batch with its own EPQS request, at most 6 at a time. Each
        /// task writes only to its own QueryPoint, so no locking is needed. Any failure ends the
        /// whole run.
        /// </summary>
        private static void QueryEpqs(IList<QueryPoint> points)
        {
            try
            {
                Parallel.ForEach(points, new ParallelOptions { MaxDegreeOfParallelism = 6 }, point =>
                {
                    string url = EpqsUrl + "?x=" + point.Longitude.ToString("F8", CultureInfo.InvariantCulture) +
                        "&y=" + point.Latitude.ToString("F8", CultureInfo.InvariantCulture) +
                        "&units=Meters&wkid=4326&includeDate=false";
                    var request = (HttpWebRequest)WebRequest.Create(url);
                    request.Timeout = 30000;
                    request.ReadWriteTimeout = 30000;
                    request.UserAgent = "BrimeVo Terrain Import";
                    string json;
                    using (var response = request.GetResponse())
                    using (var reader = new StreamReader(response.GetResponseStream()))
                        json = reader.ReadToEnd();
                    ElevationSample sample;
                    using (var stream = new MemoryStream(Encoding.UTF8.GetBytes(json)))
                        sample = (ElevationSample)new DataContractJsonSerializer(typeof(ElevationSample)).ReadObject(stream);
                    // Unlike the batch path, a point without a valid value throws here instead of
                    // being skipped, because there is no further fallback.
                    if (sample == null || sample.Value == null)
                        throw new InvalidOperationException("USGS EPQS returned an invalid elevation: " + json.Substring(0, Math.Min(180, json.Length)));
                    double value;
                    if (!TryNumber(Convert.ToString(sample.Value, CultureInfo.InvariantCulture), out value) || !Finite(value) || value <= -9999 || value >= 100000)
                    {
                        throw new InvalidOperationException("USGS EPQS has no valid elevation near " +
                            point.Latitude.ToString("F6", CultureInfo.InvariantCulture) + ", " +
                            point.Longitude.ToString("F6", CultureInfo.InvariantCulture) + ".");
                    }
                    point.ElevationMeters = value;
                    point.Resolution = sample.Resolution;
                });
            }
            catch (AggregateException ex)
            {
                // Parallel.ForEach wraps task exceptions in an AggregateException; only the first
                // inner message is shown, and the rest remain reachable through the inner
                // exception.
                throw new InvalidOperationException("USGS point-query fallback failed: " + ex.Flatten().InnerExceptions[0].Message, ex);
            }
        }

        /// <summary>
        /// Like any Revit model change, this needs an open transaction on document. Each local
        /// point is shifted by the picked anchor, so a point with local Z 0 lands at anchor.Z, the
        /// height of the source anchor elevation.
        /// </summary>
        internal static Element CreateTerrain(Document document, TerrainImportData data, XYZ anchor)
        {
            var absolutePoints = new List<XYZ>(data.LocalPoints.Count);
            foreach (var point in data.LocalPoints)
                absolutePoints.Add(new XYZ(anchor.X + point.X, anchor.Y + point.Y, anchor.Z + point.Z));
            Element terrain;
            // Toposolid is looked up by reflection so the same code loads against Revit assemblies
            // that lack it. When either type is missing, the older TopographySurface path is used.
            var toposolidClass = typeof(Element).Assembly.GetType("Autodesk.Revit.DB.Toposolid");
            var toposolidTypeClass = typeof(Element).Assembly.GetType("Autodesk.Revit.DB.ToposolidType");
            if (toposolidClass != null && toposolidTypeClass != null)
            {
                Element typeElement = null;
                // The first ToposolidType found is used; no particular type is chosen.
                foreach (Element candidate in new FilteredElementCollector(document).OfClass(toposolidTypeClass))
                {
                    typeElement = candidate;
                    break;
                }
                if (typeElement == null) throw new InvalidOperationException("No Toposolid type exists in this project. Add one and run the import again.");
                // The level nearest the anchor height is passed as the Toposolid's host level.
                Level level = NearestLevel(document, anchor.Z);
                if (level == null) throw new InvalidOperationException("A project level is required to create a Toposolid.");
                var method = toposolidClass.GetMethod("Create", new Type[] { typeof(Document), typeof(IList<XYZ>), typeof(ElementId), typeof(ElementId) });
                if (method == null) throw new InvalidOperationException("This Revit version does not expose the expected Toposolid point-creation API.");
                try { terrain = (Element)method.Invoke(null, new object[] { document, absolutePoints, typeElement.Id, level.Id }); }
                catch (System.Reflection.TargetInvocationException ex) { throw ex.InnerException ?? ex; }
            }
            else
            {
                terrain = Autodesk.Revit.DB.Architecture.TopographySurface.Create(document, absolutePoints);
            }
            // Provenance goes into the instance Comments parameter when it exists and is writable;
            // otherwise the element is returned without a note.
            Parameter comments = terrain.get_Parameter(BuiltInParameter.ALL_MODEL_INSTANCE_COMMENTS);
            if (comments != null && !comments.IsReadOnly)
            {
                string note = "BrimeVo existing terrain | " + data.Source + " | anchor source elevation " +
                    data.AnchorElevationFeet.ToString("F2", CultureInfo.InvariantCulture) + " ft | " + data.Detail +
                    " | imported " + DateTime.Now.ToString("yyyy-MM-dd");
                // The note is cut to 500 characters, so a long Detail text can lose its tail.
                comments.Set(note.Length <= 500 ? note : note.Substring(0, 500));
            }
            return terrain;
        }

        /// <summary>
        /// Returns null when the project has no levels. With equal distances, the first level found
        /// wins because the comparison is strict.
        /// </summary>
        private static Level NearestLevel(Document document, double z)
        {
            Level best = null;
            double bestDistance = double.MaxValue;
            foreach (Level level in new FilteredElementCollector(document).OfClass(typeof(Level)))
            {
                double distance = Math.Abs(level.Elevation - z);
                if (distance < bestDistance) { bestDistance = distance; best = level; }
            }
            return best;
        }

        /// <summary>
        /// Rejects sets Revit cannot triangulate: fewer than three points, repeated XY locations,
        /// or all points on one line. Only X and Y are compared; Z plays no part.
        /// </summary>
        private static void ValidatePointSet(IList<XYZ> points)
        {
            if (points.Count < 3) throw new FormatException("At least three terrain points are required.");
            var set = new HashSet<string>();
            foreach (var p in points)
            {
                // XY is rounded to 6 decimals before comparing. For example, (1.0000004, 2) and
                // (1.0000001, 2) both give "1.000000,2.000000" and count as duplicates.
                string key = Math.Round(p.X, 6).ToString("F6", CultureInfo.InvariantCulture) + "," +
                    Math.Round(p.Y, 6).ToString("F6", CultureInfo.InvariantCulture);
                if (!set.Add(key)) throw new FormatException("Terrain contains duplicate XY points. Keep only one elevation at each XY location.");
            }
            XYZ a = points[0];
            bool nonCollinear = false;
            // Each point is tested against the first point. When every point is collinear, every
            // pair is checked, which for 2,500 points is about three million pairs.
            for (int i = 1; i < points.Count && !nonCollinear; i++)
                for (int j = i + 1; j < points.Count; j++)
                {
                    // The cross product of (i − a) and (j − a) is twice the XY area of the
                    // triangle a, i, j in square feet. The loop stops at the first pair above
                    // 0.01.
                    double cross = (points[i].X - a.X) * (points[j].Y - a.Y) - (points[j].X - a.X) * (points[i].Y - a.Y);
                    if (Math.Abs(cross) > 0.01) { nonCollinear = true; break; }
                }
            if (!nonCollinear) throw new FormatException("Terrain points must include at least three non-collinear XY locations.");
        }

        private static bool TryNumber(string text, out double value)
        {
            // Invariant culture with NumberStyles.Float accepts a sign, a decimal point and an
            // exponent but no thousands separators, so "1.5e3" parses and "1,500" does not.
            return double.TryParse(text, NumberStyles.Float, CultureInfo.InvariantCulture, out value);
        }

        private static bool Finite(double value)
        {
            // Rejects NaN and both infinities; every finite double passes.
            return !double.IsNaN(value) && !double.IsInfinity(value);
        }
    }
}
