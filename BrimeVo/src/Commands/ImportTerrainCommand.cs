using System;
using System.Collections.Generic;
using System.Globalization;
using System.Windows.Forms;
using Autodesk.Revit.Attributes;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using BrimeVo.Core;
using BrimeVo.UI;

namespace BrimeVo.Commands
{
    /// <summary>Site panel: builds terrain from USGS 3DEP elevations or a local XYZ/CSV file.</summary>
    [Transaction(TransactionMode.Manual)]
    public class ImportTerrainCommand : IExternalCommand
    {
        private const string Title = "Existing Terrain";

        public Result Execute(ExternalCommandData commandData, ref string message, ElementSet elements)
        {
            UIDocument uidoc = commandData.Application.ActiveUIDocument;
            Document doc = uidoc.Document;
            TerrainImportOptions options;
            using (var form = new TerrainImportForm(doc))
            {
                if (form.ShowDialog() != DialogResult.OK) return Result.Cancelled;
                options = form.Options;
            }

            XYZ anchor;
            try { anchor = uidoc.Selection.PickPoint("Pick the model point for the terrain anchor"); }
            catch (Autodesk.Revit.Exceptions.OperationCanceledException) { return Result.Cancelled; }

            TerrainImportData data;
            try { data = TerrainImportService.Load(options, null); }
            catch (Exception ex)
            {
                TaskDialog.Show(Title, ex.Message);
                message = ex.Message;
                return Result.Failed;
            }

            CultureInfo inv = CultureInfo.InvariantCulture;
            List<string> review = new List<string>
            {
                "Source: " + data.Source,
                data.Detail,
                "Points: " + data.LocalPoints.Count,
                "Elevation: " + data.MinElevationFeet.ToString("0.##", inv) + " to " + data.MaxElevationFeet.ToString("0.##", inv) + " ft",
                "Anchor source elevation: " + data.AnchorElevationFeet.ToString("0.##", inv) + " ft, placed at model Z " + anchor.Z.ToString("0.##", inv) + " ft",
                "Resolution: " + (data.MaxResolution > 0 ? data.MinResolution.ToString("0.##", inv) + " to " + data.MaxResolution.ToString("0.##", inv) + " m" : "n/a")
            };
            if (TaskDialog.Show(Title, "Review the elevations, then create the terrain.\n\n" + string.Join("\n", review),
                TaskDialogCommonButtons.Ok | TaskDialogCommonButtons.Cancel) != TaskDialogResult.Ok)
                return Result.Cancelled;

            Element terrain;
            using (var transaction = new Transaction(doc, "BrimeVo Existing Terrain"))
            {
                transaction.Start();
                try
                {
                    terrain = TerrainImportService.CreateTerrain(doc, data, anchor);
                    transaction.Commit();
                }
                catch (Exception ex)
                {
                    transaction.RollBack();
                    message = ex.Message;
                    return Result.Failed;
                }
            }
            using (var report = new ReportForm(Title, "Created " + terrain.GetType().Name + " " + terrain.Id + " from " + data.LocalPoints.Count + " points", review))
            {
                report.ShowDialog();
            }
            return Result.Succeeded;
        }
    }
}
