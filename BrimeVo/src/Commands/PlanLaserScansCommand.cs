using System;
using System.Collections.Generic;
using System.IO;
using System.Windows.Forms;
using Autodesk.Revit.Attributes;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using Autodesk.Revit.UI.Selection;
using BrimeVo.Core;
using BrimeVo.UI;

namespace BrimeVo.Commands
{
    /// <summary>
    /// Field panel: plans laser-scan stations on a floor plan, or, run again from its generated
    /// view, adds or removes stations. The service's writing methods open their own transactions.
    /// </summary>
    [Transaction(TransactionMode.Manual)]
    public class PlanLaserScansCommand : IExternalCommand
    {
        private const string Title = "Laser Scan Plan";

        public Result Execute(ExternalCommandData commandData, ref string message, ElementSet elements)
        {
            UIDocument uidoc = commandData.Application.ActiveUIDocument;
            Document doc = uidoc.Document;
            ViewPlan plan = uidoc.ActiveView as ViewPlan;
            if (plan == null || plan.ViewType != ViewType.FloorPlan)
            {
                TaskDialog.Show(Title, "Open a floor plan view first.");
                return Result.Cancelled;
            }
            ScanPlanState state;
            try { state = ScanPlanState.TryLoad(plan); }
            catch (InvalidOperationException ex)
            {
                TaskDialog.Show(Title, ex.Message);
                message = ex.Message;
                return Result.Failed;
            }

            ScanPlanOptions options;
            if (state == null)
            {
                using (var form = new ScanPlanForm(doc, ScanPlanService.CollectLoadedLinks(doc)))
                {
                    if (form.ShowDialog() != DialogResult.OK) return Result.Cancelled;
                    options = form.Options;
                }
            }
            else options = state.Options;

            ScanPlanResult result;
            View3D analysis = ScanPlanService.CreateAnalysisView(doc);
            try
            {
                if (state == null)
                {
                    List<XYZ> points;
                    if (options.SuggestGrid)
                    {
                        PickedBox box = uidoc.Selection.PickBox(PickBoxStyle.Enclosing, "Drag a rectangle over the area to plan");
                        points = ScanPlanService.SuggestStations(doc, plan, analysis, box.Min, box.Max, options);
                    }
                    else points = new List<XYZ> { uidoc.Selection.PickPoint("Pick the first scanner station") };
                    result = ScanPlanService.Analyze(doc, plan, analysis, points, options);
                    state = new ScanPlanState { Options = options, Points = points };
                    ScanPlanService.CreatePlanView(doc, plan, options, result, state);
                    uidoc.ActiveView = result.View;
                    AddStations(uidoc, result.View, analysis, options, state, ref result);
                }
                else
                {
                    result = ScanPlanService.Analyze(doc, plan, analysis, state.Points, options);
                    result.View = plan;
                    TaskDialogResult choice = TaskDialog.Show(Title, "Add stations to this scan plan?\n\nYes: pick new stations.  No: remove a station.",
                        TaskDialogCommonButtons.Yes | TaskDialogCommonButtons.No | TaskDialogCommonButtons.Cancel);
                    if (choice == TaskDialogResult.Yes) AddStations(uidoc, plan, analysis, options, state, ref result);
                    else if (choice == TaskDialogResult.No)
                    {
                        XYZ picked = uidoc.Selection.PickPoint("Pick near the station to remove");
                        if (state.Points.Count < 2)
                        {
                            TaskDialog.Show(Title, "The last station cannot be removed.");
                            return Result.Cancelled;
                        }
                        int nearest = 0;
                        for (int i = 1; i < state.Points.Count; i++)
                            if (Flat(state.Points[i]).DistanceTo(Flat(picked)) < Flat(state.Points[nearest]).DistanceTo(Flat(picked))) nearest = i;
                        state.Points.RemoveAt(nearest);
                        result = ScanPlanService.Analyze(doc, plan, analysis, state.Points, options);
                        ScanPlanService.UpdatePlanView(doc, plan, options, result, state);
                    }
                    else return Result.Cancelled;
                }
            }
            catch (Autodesk.Revit.Exceptions.OperationCanceledException)
            {
                return Result.Cancelled;
            }
            catch (InvalidOperationException ex)
            {
                TaskDialog.Show(Title, ex.Message);
                message = ex.Message;
                return Result.Failed;
            }
            finally
            {
                ScanPlanService.DeleteAnalysisView(doc, analysis.Id);
            }

            string[] lines = (result.Report ?? string.Empty).Split('\n');
            using (var report = new ReportForm(Title, result.Stations.Count + " station(s), " + result.WeakConnections + " connection(s) flagged for review", lines))
            {
                report.ShowDialog();
            }
            if (options.OfferPdf && TaskDialog.Show(Title, "Export the scan plan to PDF?", TaskDialogCommonButtons.Yes | TaskDialogCommonButtons.No) == TaskDialogResult.Yes)
            {
                using (var dialog = new SaveFileDialog { Filter = "PDF files (*.pdf)|*.pdf", FileName = result.View.Name + ".pdf" })
                {
                    if (dialog.ShowDialog() == DialogResult.OK)
                        doc.Export(Path.GetDirectoryName(dialog.FileName), new List<ElementId> { result.View.Id },
                            new PDFExportOptions { FileName = Path.GetFileNameWithoutExtension(dialog.FileName) });
                }
            }
            return Result.Succeeded;
        }

        // Picks stations one at a time, each analysed against the previous result and appended to
        // the plan view, until Esc.
        private static void AddStations(UIDocument uidoc, ViewPlan view, View3D analysis, ScanPlanOptions options, ScanPlanState state, ref ScanPlanResult result)
        {
            while (true)
            {
                XYZ point;
                try { point = uidoc.Selection.PickPoint("Pick the next scanner station (Esc to finish)"); }
                catch (Autodesk.Revit.Exceptions.OperationCanceledException) { return; }
                state.Points.Add(point);
                result = ScanPlanService.Analyze(uidoc.Document, view, analysis, state.Points, options, result);
                ScanPlanService.AppendStationToPlanView(uidoc.Document, view, options, result, state);
            }
        }

        private static XYZ Flat(XYZ point) { return new XYZ(point.X, point.Y, 0); }
    }
}
