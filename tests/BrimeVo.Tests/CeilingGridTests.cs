/*
 * Runs "Ceiling Grid" and checks the family instances of type 71 it places along ceiling pattern
 * lines. It covers their height, positions and lengths, their Mark, replacement on a rerun,
 * active-view scoping, clipping at a ceiling edge, and a ceiling found through a link. Placed
 * filters the model's FamilyInstances by that type id, so only these are counted.
 */
using System.Linq;
using System.Windows.Forms;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using BrimeVo.UI;
using Xunit;

namespace BrimeVo.Tests
{
    public class CeilingGridTests
    {
        private static System.Collections.Generic.IEnumerable<FamilyInstance> Placed(Session session)
        {
            return session.Document.AllElements.OfType<FamilyInstance>().Where(i => i.GetTypeId() == new ElementId(71));
        }

        [Fact]
        public void PlacesTheFamilyOnEveryPatternLineAndReplacesOnRerun()
        {
            Session session = new Session("sample.xml");
            string summary = null, body = null;
            Assert.Equal(Result.Succeeded, session.Click("Ceiling Grid", Dialogs.Accept<CeilingGridForm>(f => Dialogs.Field<ComboBox>(f, "_sourceCombo").SelectedIndex = 0),
                Session.Report((s, b) => { summary = s; body = b; })));
            // The 25 lines on the one ceiling are 15 of constant Y and 10 others, as the checks
            // below split them.
            Assert.Contains("25 placed on 1 of 1 ceilings", summary);
            var lines = Placed(session).Select(i => ((LocationCurve)i.Location).Curve).ToList();
            Assert.Equal(25, lines.Count);
            // Both ends of every line sit at z = 9.
            Assert.All(lines, c => { Assert.Equal(9, c.GetEndPoint(0).Z, 6); Assert.Equal(9, c.GetEndPoint(1).Z, 6); });
            var alongX = lines.Where(c => System.Math.Abs(c.GetEndPoint(0).Y - c.GetEndPoint(1).Y) < 1e-6).ToList();
            // The constant-Y lines sit at y = 2, 4, …, 30, one every 2 ft, fifteen in all, each 20
            // ft long; the other ten are 30 ft long.
            Assert.Equal(Enumerable.Range(1, 15).Select(k => 2.0 * k), alongX.Select(c => System.Math.Round(c.GetEndPoint(0).Y, 6)).OrderBy(y => y));
            Assert.All(alongX, c => Assert.Equal(20, c.Length, 6));
            Assert.All(lines.Except(alongX), c => Assert.Equal(30, c.Length, 6));
            // Every placed instance carries exactly the same Mark text.
            Assert.All(Placed(session), i => Assert.Equal("BRIMEVO_CEILING_GRID:80", i.LookupParameter("Mark").AsString()));

            // The rerun accepts the form as it opens. It removes the 25 earlier instances and
            // places 25 again, so the count stays at 25 and does not double.
            Assert.Equal(Result.Succeeded, session.Click("Ceiling Grid", Dialogs.Accept<CeilingGridForm>(), Session.Report((s, b) => summary = s)));
            Assert.Contains("25 previous removed", summary);
            Assert.Equal(25, Placed(session).Count());
        }

        [Fact]
        public void ActiveViewScopeTakesOnlyTheCeilingsThePlanShows()
        {
            Session session = new Session("sample.xml");
            string summary = null;
            // Element 12 becomes the active view before the command runs. With active-view-only
            // checked, the command finds no ceilings in that view and places nothing.
            session.Document.ActiveView = (Autodesk.Revit.DB.View)session.Document.GetElement(new ElementId(12));
            Assert.Equal(Result.Succeeded, session.Click("Ceiling Grid", Dialogs.Accept<CeilingGridForm>(f => Dialogs.Field<CheckBox>(f, "_activeViewOnly").Checked = true),
                Session.Report((s, b) => summary = s)));
            Assert.Contains("0 placed on 0 of 0 ceilings", summary);
            Assert.Empty(Placed(session));
        }

        [Fact]
        public void PatternLinesOnTheEdgesStopAtTheCeiling()
        {
            Session session = new Session("ceilingedge.xml");
            Assert.Equal(Result.Succeeded, session.Click("Ceiling Grid", Dialogs.Accept<CeilingGridForm>(), Session.Report((s, b) => { })));
            var lines = Placed(session).Select(i => ((LocationCurve)i.Location).Curve).ToList();
            // One line runs along y = -8 and is cut to 10 ft. Every tessellated point lies within
            // x 0..10 and y -8..0, to 1e-6.
            Assert.Contains(lines, c => System.Math.Abs(c.GetEndPoint(0).Y + 8) < 1e-6 && System.Math.Abs(c.Length - 10) < 1e-6);
            Assert.All(lines.SelectMany(c => c.Tessellate()), p => { Assert.InRange(p.X, -1e-6, 10 + 1e-6); Assert.InRange(p.Y, -8 - 1e-6, 1e-6); });
        }

        [Fact]
        public void FindsTheCeilingOfATranslatedLink()
        {
            Session session = new Session("ceilinglink.xml");
            string summary = null;
            Assert.Equal(Result.Succeeded, session.Click("Ceiling Grid", Dialogs.Accept<CeilingGridForm>(f =>
            {
                ComboBox source = Dialogs.Field<ComboBox>(f, "_sourceCombo");
                // Chooses the last source entry. The placed lines then reach no lower than x =
                // 101.
                source.SelectedIndex = source.Items.Count - 1;
            }), Session.Report((s, b) => summary = s)));
            Assert.Contains("25 placed", summary);
            var xs = Placed(session).SelectMany(i => ((LocationCurve)i.Location).Curve.Tessellate()).Select(p => p.X).ToList();
            Assert.Equal(101, xs.Min(), 6);
        }
    }
}
