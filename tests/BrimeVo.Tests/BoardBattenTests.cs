/*
 * Runs "Board & Batten" on test models and checks the batten solids it creates by their bounding
 * boxes. It covers centre-out spacing, depth on the wall face, splits at openings, a preview run,
 * and one grid shared by parallel walls.
 */
using System;
using System.Linq;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using BrimeVo.UI;
using Xunit;

namespace BrimeVo.Tests
{
    public class BoardBattenTests
    {
        /// <summary>
        /// Each solid of every DirectShape becomes one row: rounded centre X, rounded bottom Z,
        /// rounded top Z, min Y and max Y. Rows are sorted by X, then by bottom, so a batten split
        /// at an opening gives neighbouring rows with the same X.
        /// </summary>
        private static double[][] Battens(Session session)
        {
            return session.Document.AllElements.OfType<DirectShape>().SelectMany(d => d.get_Geometry(new Options()).OfType<Solid>())
                .Select(s => s.GetBoundingBox()).Select(b => new[] { Math.Round((b.Min.X + b.Max.X) / 2, 4), Math.Round(b.Min.Z, 4), Math.Round(b.Max.Z, 4), b.Min.Y, b.Max.Y })
                .OrderBy(b => b[0]).ThenBy(b => b[1]).ToArray();
        }

        [Fact]
        public void CenterOutBattensOnTheExteriorFaceSplitAtOpenings()
        {
            Session session = new Session("sample.xml");
            string summary = null;
            Assert.Equal(Result.Succeeded, session.Click("Board & Batten", Dialogs.Accept<BoardBattenForm>(), Session.Report((s, b) => summary = s)));
            Assert.Contains("15 battens, 18 segments", summary);
            double[][] battens = Battens(session);
            // With k from -7 to 7 at 16 in (16/12 ft) about x = 10, there are 15 columns, from
            // 0.6667 to 19.3333.
            Assert.Equal(Enumerable.Range(-7, 15).Select(k => Math.Round(10 + k * 16.0 / 12, 4)), battens.Select(b => b[0]).Distinct());
            // Every solid lies between y = 20.25 and 20.3125, a depth of 0.0625 ft.
            Assert.All(battens, b => { Assert.Equal(20.25, b[3], 6); Assert.Equal(20.3125, b[4], 6); });
            Assert.Equal(new[] { 7.0, 7, 7 }, battens.Where(b => b[0] > 3 && b[0] < 7).Select(b => b[1]));
            // The columns at 12.6667, 14 and 15.3333 each split into 0–3 and 7–10. Those three
            // extra pieces turn 15 battens into 18 segments.
            Assert.Equal(new[] { 0.0, 7, 0, 7, 0, 7 }, battens.Where(b => b[0] > 12 && b[0] < 16).Select(b => b[1]));
            Assert.Equal(new[] { 3.0, 10, 3, 10, 3, 10 }, battens.Where(b => b[0] > 12 && b[0] < 16).Select(b => b[2]));

            Assert.Equal(Result.Succeeded, session.Click("Board & Batten", Dialogs.Accept<BoardBattenForm>(f => Dialogs.Field<System.Windows.Forms.CheckBox>(f, "_preview").Checked = true),
                Session.Report((s, b) => summary = s)));
            Assert.Contains("(preview)", summary);
            // Exactly one DirectShape remains after the preview run.
            Assert.Single(session.Document.AllElements.OfType<DirectShape>());
        }

        [Fact]
        public void ParallelWallsShareOneFacadeGrid()
        {
            Session session = new Session("facade.xml");
            string body = null;
            Assert.Equal(Result.Succeeded, session.Click("Board & Batten", Dialogs.Accept<BoardBattenForm>(), Session.Report((s, b) => body = b)));
            Assert.Contains("Wall 102 (Curved): skipped - straight walls only", body);
            double[][] battens = Battens(session);
            Assert.Contains(battens, b => b[1] >= 10);
            Assert.Contains(battens, b => b[1] < 10);
            // Every centre is a whole number of 16 in steps from x = 18.5, on both walls, with
            // bottoms both above and below z = 10.
            Assert.All(battens, b => { double k = (b[0] - 18.5) / (16.0 / 12); Assert.Equal(Math.Round(k), k, 3); });
        }
    }
}
