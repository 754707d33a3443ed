/*
 * Runs the fireproofing command twice on the sample model through the simulated session. The first
 * run must create two generic-model direct shapes: a box around one member and four thin slabs
 * around another. The second run uses the mode that treats only unprotected members, so it must
 * skip both and leave the count at two.
 */
using System.Linq;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using BrimeVo.UI;
using Xunit;

namespace BrimeVo.Tests
{
    public class FireproofingTests
    {
        [Fact]
        public void BoxesTheColumnAndSlabsTheBeamThenSkipsThemAsRemaining()
        {
            Session session = new Session("sample.xml");
            string summary = null, body = null;
            // The report handler captures the result dialog's summary and body, and only the body
            // is checked, for the created count.
            Assert.Equal(Result.Succeeded, session.Click("Model Fireproofing", Dialogs.Accept<FireproofingForm>(), Session.Report((s, b) => { summary = s; body = b; })));
            Assert.Contains("Created: 2", body);
            var shapes = session.Document.AllElements.OfType<DirectShape>().Where(d => d.ApplicationId == "BrimeVo.Fireproofing").ToList();
            Assert.Equal(2, shapes.Count);
            Assert.All(shapes, s => Assert.Equal(BuiltInCategory.OST_GenericModel, s.Category.BuiltInCategory));

            // The shape is found by the suffix of its data id. Its box must measure 1.05 by 1.05
            // in plan and 12 high.
            BoundingBoxXYZ column = shapes.Single(s => s.ApplicationDataId.EndsWith("uid-125")).get_BoundingBox(null);
            Assert.Equal(1.05, column.Max.X - column.Min.X, 6);
            Assert.Equal(1.05, column.Max.Y - column.Min.Y, 6);
            Assert.Equal(12, column.Max.Z - column.Min.Z, 6);
            var slabs = shapes.Single(s => s.ApplicationDataId.EndsWith("uid-122")).get_Geometry(new Options()).OfType<Solid>().ToList();
            Assert.Equal(4, slabs.Count);
            // Each slab must be 0.125 thick in either Y or Z. Rounding to six places lets the
            // exact value match despite floating error.
            Assert.All(slabs, slab => { var b = slab.GetBoundingBox(); Assert.Contains(0.125, new[] { b.Max.Y - b.Min.Y, b.Max.Z - b.Min.Z }.Select(d => System.Math.Round(d, 6))); });

            // Only members without BrimeVo fireproofing: both are skipped.
            Assert.Equal(Result.Succeeded, session.Click("Model Fireproofing", Dialogs.Accept<FireproofingForm>(f =>
                Dialogs.Field<System.Windows.Forms.ComboBox>(f, "_mode").SelectedIndex = 1), Session.Report((s, b) => body = b)));
            Assert.Contains("already has BrimeVo fireproofing", body);
            Assert.Equal(2, session.Document.AllElements.OfType<DirectShape>().Count(d => d.ApplicationId == "BrimeVo.Fireproofing"));
        }
    }
}
