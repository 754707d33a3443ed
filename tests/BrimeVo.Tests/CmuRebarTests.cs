/*
 * Runs "CMU Rebar" and checks the bars it models as solids in a DirectShape. It covers X spacing
 * along the wall, bottoms and tops where a door and a window interrupt the bars, Y on the masonry
 * layer, and replacement on a rerun. The second test uses scope 2 and the "_checkShown" button,
 * and checks bars placed in the masonry layer of one wall and at the centre of another.
 */
using System.Linq;
using System.Windows.Forms;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using BrimeVo.UI;
using Xunit;

namespace BrimeVo.Tests
{
    public class CmuRebarTests
    {
        [Fact]
        public void BarsFromWallStartSplitAtTheDoorAndWindow()
        {
            Session session = new Session("sample.xml");
            Assert.Equal(Result.Succeeded, session.Click("CMU Rebar",
                Dialogs.Accept<CmuRebarForm>(f => Dialogs.Field<ComboBox>(f, "_scope").SelectedIndex = 1), Session.Report((s, b) => { })));
            // Single asserts that the command made exactly one DirectShape, tagged with the
            // command's ApplicationId.
            DirectShape shape = session.Document.AllElements.OfType<DirectShape>().Single();
            Assert.Equal("BrimeVo.CmuRebar", shape.ApplicationId);
            // Each bar becomes its rounded centre X, centre Y, and rounded bottom and top, ordered
            // by X and then by bottom.
            var bars = shape.get_Geometry(new Options()).OfType<Solid>().Select(s => s.GetBoundingBox())
                .Select(b => new { X = System.Math.Round((b.Min.X + b.Max.X) / 2, 3), Y = (b.Min.Y + b.Max.Y) / 2, Low = System.Math.Round(b.Min.Z, 3), High = System.Math.Round(b.Max.Z, 3) })
                .OrderBy(b => b.X).ThenBy(b => b.Low).ToList();
            // Bars run every 4 ft from x = 0.667. The bar at 4.667 keeps only 7..10, and the bar
            // at 12.667 splits into 0..3 and 7..10, so two entries share that X.
            Assert.Equal(new[] { 0.667, 4.667, 8.667, 12.667, 12.667, 16.667 }, bars.Select(b => b.X));
            Assert.Equal(new[] { 0.0, 7, 0, 0, 7, 0 }, bars.Select(b => b.Low));
            Assert.Equal(new[] { 10.0, 10, 10, 3, 10, 10 }, bars.Select(b => b.High));
            // On the CMU layer's centre: the wall's exterior face is at y = 10 + 0.3958, the layer 0.0729 .. 0.7396 in.
            Assert.All(bars, b => Assert.Equal(10 + 0.395833 - 0.072917 - 0.333333, b.Y, 4));

            string summary = null;
            Assert.Equal(Result.Succeeded, session.Click("CMU Rebar",
                Dialogs.Accept<CmuRebarForm>(f => Dialogs.Field<ComboBox>(f, "_scope").SelectedIndex = 1), Session.Report((s, b) => summary = s)));
            // A second identical run reports one replaced result.
            Assert.Contains("1 replaced", summary);
        }

        [Fact]
        public void VerticallyCompoundWallsOnTheirFaceGetBarsInTheMasonryOrAtTheirCentre()
        {
            Session session = new Session("cmuface.xml");
            string body = null;
            Assert.Equal(Result.Succeeded, session.Click("CMU Rebar", Dialogs.Accept<CmuRebarForm>(f =>
            {
                Dialogs.Field<ComboBox>(f, "_scope").SelectedIndex = 2;
                Dialogs.Field<Button>(f, "_checkShown").PerformClick();
            }), Session.Report((s, b) => body = b)));
            Assert.Contains("reviewed wall-center override", body);
            var bars = session.Document.AllElements.OfType<DirectShape>().SelectMany(d => d.get_Geometry(new Options()).OfType<Solid>())
                .Select(s => s.GetBoundingBox()).Select(b => (b.Min.Y + b.Max.Y) / 2).ToList();
            // The CMU layer's centre lies 0.0729 + 0.3333 behind the exterior face; the other wall's centre 0.3 behind it.
            Assert.Equal(2, bars.Count(y => System.Math.Abs(y + 0.40625) < 1e-4));
            Assert.Equal(2, bars.Count(y => System.Math.Abs(y - 19.7) < 1e-4));
        }
    }
}
