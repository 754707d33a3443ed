/*
 * Saves and restores a scan plan's editor state as one line-based text payload, stored in an
 * extensible-storage entity on the plan view. Save builds the schema on first use, then writes the
 * options, link unique IDs, station points and owned annotation IDs, replacing the view's entity.
 * TryLoad reads the payload back through Parse, which turns link unique IDs into ElementIds in the
 * current document. TryLoad returns null when the schema, entity or payload is absent, and turns
 * any parse failure into an InvalidOperationException. Save needs Options to be set.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Text;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.ExtensibleStorage;

namespace BrimeVo.Core
{
    /// <summary>
    /// Durable editor state for one redrawable Scan Plan. Kept in a view-owned entity so that
    /// inspecting/editing a redrawn plan still deletes only its owned annotations.
    /// Links are stored by unique ID rather than Revit ElementId.
    /// </summary>
    public sealed class ScanPlanState
    {
        /// <summary>
        /// The schema is looked up by this GUID, so changing it would hide state already saved in
        /// existing views.
        /// </summary>
        static readonly Guid SchemaId = new Guid("4ad8f7b2-b0c5-46f8-a4c1-84bc04aa6b6e");
        const string FieldName = "PlanData";
        /// <summary>
        /// This is written as the first payload line, and Parse rejects a payload whose first line
        /// is anything else.
        /// </summary>
        const string FormatVersion = "1";

        public ScanPlanOptions Options;
        public List<XYZ> Points = new List<XYZ>();
        public List<string> MarkupUniqueIds = new List<string>();
        public bool AutoCrop;

        public static ScanPlanState TryLoad(ViewPlan view)
        {
            var schema = Schema.Lookup(SchemaId);
            if (schema == null) return null;
            var entity = view.GetEntity(schema);
            if (!entity.IsValid()) return null;
            var payload = entity.Get<string>(schema.GetField(FieldName));
            if (string.IsNullOrEmpty(payload)) return null;
            try { return Parse(view.Document, payload); }
            catch (Exception e)
            {
                // This wraps format errors, missing links and IndexOutOfRangeException from a
                // truncated payload, where lines[i++] runs past the array.
                throw new InvalidOperationException("This scan plan's saved station data cannot be read: " + e.Message, e);
            }
        }

        public void Save(ViewPlan view)
        {
            var schema = GetOrCreateSchema();
            var entity = new Entity(schema);
            entity.Set(schema.GetField(FieldName), Serialize(view.Document));
            // Setting an entity of the same schema replaces the previous one, so each save
            // overwrites the whole state.
            view.SetEntity(entity);
        }

        static Schema GetOrCreateSchema()
        {
            var existing = Schema.Lookup(SchemaId);
            if (existing != null) return existing;
            // The builder runs only when no schema with this GUID is registered yet.
            using (var builder = new SchemaBuilder(SchemaId))
            {
                builder.SetSchemaName("BrimeVoScanPlanState");
                builder.SetReadAccessLevel(AccessLevel.Public);
                builder.SetWriteAccessLevel(AccessLevel.Public);
                builder.AddSimpleField(FieldName, typeof(string))
                    .SetDocumentation("BrimeVo scan assumptions, stations, and owned annotations for editable plan redraws.");
                return builder.Finish();
            }
        }

        string Serialize(Document document)
        {
            var inv = CultureInfo.InvariantCulture;
            var sb = new StringBuilder();
            sb.AppendLine(FormatVersion);
            // The header has five 0/1 flags followed by three doubles, with AutoCrop at index 4.
            // Parse reads these by the same positions. The "R" format keeps the doubles exact when
            // they are parsed back.
            sb.Append(Options.IncludeHost ? "1" : "0").Append('|')
              .Append(Options.DoorsBlock ? "1" : "0").Append('|')
              .Append(Options.IncludeFurniture ? "1" : "0").Append('|')
              .Append(Options.OfferPdf ? "1" : "0").Append('|')
              .Append(AutoCrop ? "1" : "0").Append('|')
              .Append(Options.ScannerHeightFeet.ToString("R", inv)).Append('|')
              .Append(Options.EffectiveRangeFeet.ToString("R", inv)).Append('|')
              .Append(Options.StationSpacingFeet.ToString("R", inv)).AppendLine();
            // Link IDs that no longer resolve to a RevitLinkInstance are dropped without error.
            var links = new List<string>();
            foreach (var id in Options.LinkIds)
            {
                var link = document.GetElement(id) as RevitLinkInstance;
                if (link != null) links.Add(link.UniqueId);
            }
            sb.AppendLine(string.Join(";", links.ToArray()));
            sb.AppendLine(Points.Count.ToString(inv));
            // Only X and Y are written, and Parse rebuilds each point with Z set to 0.
            foreach (var p in Points) sb.Append(p.X.ToString("R", inv)).Append('|').Append(p.Y.ToString("R", inv)).AppendLine();
            sb.AppendLine(MarkupUniqueIds.Count.ToString(inv));
            foreach (var id in MarkupUniqueIds) sb.AppendLine(id);
            return sb.ToString();
        }

        static ScanPlanState Parse(Document document, string payload)
        {
            // Removing "\r" lets CRLF line endings from AppendLine split cleanly. The empty
            // element after the final newline is never read.
            var lines = payload.Replace("\r", string.Empty).Split('\n');
            int i = 0;
            if (lines[i++] != FormatVersion) throw new FormatException("unsupported saved format");
            var header = lines[i++].Split('|');
            if (header.Length != 8) throw new FormatException("incomplete scan assumptions");
            var inv = CultureInfo.InvariantCulture;
            var state = new ScanPlanState { Options = new ScanPlanOptions {
                IncludeHost = header[0] == "1", DoorsBlock = header[1] == "1", IncludeFurniture = header[2] == "1",
                OfferPdf = header[3] == "1",
                ScannerHeightFeet = double.Parse(header[5], inv), EffectiveRangeFeet = double.Parse(header[6], inv),
                StationSpacingFeet = double.Parse(header[7], inv) }, AutoCrop = header[4] == "1" };
            // An empty links line gives zero links because of RemoveEmptyEntries.
            var links = lines[i++].Split(new[] { ';' }, StringSplitOptions.RemoveEmptyEntries);
            foreach (var uid in links)
            {
                var link = document.GetElement(uid) as RevitLinkInstance;
                // A link that cannot be found, or whose document is not loaded, fails the whole
                // load.
                if (link == null || link.GetLinkDocument() == null) throw new InvalidOperationException("a selected model link is no longer loaded");
                state.Options.LinkIds.Add(link.Id);
            }
            // Only the counts are compared. For example, with the host included, two saved links
            // and two loaded links in the document, this gives true.
            state.Options.AllLoadedSources = state.Options.IncludeHost && state.Options.LinkIds.Count == ScanPlanService.CollectLoadedLinks(document).Count;
            int pointCount = int.Parse(lines[i++], inv);
            // Between 1 and 100 stations are accepted, so a payload with zero points is rejected.
            if (pointCount < 1 || pointCount > 100) throw new FormatException("invalid station count");
            for (int p = 0; p < pointCount; p++)
            {
                var value = lines[i++].Split('|');
                if (value.Length != 2) throw new FormatException("invalid station coordinates");
                state.Points.Add(new XYZ(double.Parse(value[0], inv), double.Parse(value[1], inv), 0));
            }
            int markupCount = int.Parse(lines[i++], inv);
            if (markupCount < 0 || markupCount > 10000) throw new FormatException("invalid annotation count");
            // Annotation unique IDs are kept as strings and are not resolved to elements here.
            for (int m = 0; m < markupCount; m++) state.MarkupUniqueIds.Add(lines[i++]);
            return state;
        }
    }
}
