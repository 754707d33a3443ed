/*
 * Exercises "Adjust Extents" and "Grid/Level Bubbles" on the datums model, reading datum ends in a
 * chosen view through End. The three Adjust Extents runs share one session, so each run starts
 * from the ends the previous one left. The second run relies on the dialog reopening in Pick mode.
 */
using System.Linq;
using System.Windows.Forms;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using BrimeVo.UI;
using Xunit;
using View = Autodesk.Revit.DB.View;

namespace BrimeVo.Tests
{
    public class DatumTests
    {
        /// <summary>
        /// Takes the first view-specific curve of datum id in the given view and returns its end 0
        /// or end 1.
        /// </summary>
        private static XYZ End(Session s, int id, int view, int end)
        {
            return ((DatumPlane)s.Document.GetElement(new ElementId(id))).GetCurvesInView(DatumExtentType.ViewSpecific, (View)s.Document.GetElement(new ElementId(view)))[0].GetEndPoint(end);
        }

        [Fact]
        public void PickThenOffsetMovesOnlyTheTopEndsInThisView()
        {
            Session session = new Session("datums.xml");
            // Pick mode, top/right end, the picked point (10,40): A and B reach y = 40; grid 1's right end goes to x = 10.
            Assert.Equal(Result.Succeeded, session.Click("Adjust Extents",
                Dialogs.Accept<AdjustExtentsForm>(f => Dialogs.Field<RadioButton>(f, "_rbEndTopRight").Checked = true), Session.Report((s, b) => { })));
            Assert.Equal(40, End(session, 50, 10, 1).Y, 9);
            Assert.Equal(10, End(session, 52, 10, 1).X, 9);

            // The dialog reopens in Pick mode; switch to a distance of 2' 6", lengthen.
            Assert.Equal(Result.Succeeded, session.Click("Adjust Extents", Dialogs.Accept<AdjustExtentsForm>(f =>
            {
                Assert.True(Dialogs.Field<RadioButton>(f, "_rbPick").Checked);
                Dialogs.Field<RadioButton>(f, "_rbOffset").Checked = true;
                Dialogs.Field<TextBox>(f, "_txtDistance").Text = "2' 6\"";
                Dialogs.Field<RadioButton>(f, "_rbLengthen").Checked = true;
            }), Session.Report((s, b) => { Assert.Contains("3 of 4 datums adjusted", s); Assert.Contains("Grid C: skipped - arc grids are not adjusted", b); })));
            // Lengthening by 2' 6" (2.5 ft) moves the top ends from 40 to 42.5 and grid 1's right
            // end from 10 to 12.5. Arc grid C is skipped, so 3 of 4 datums change.
            Assert.Equal(42.5, End(session, 50, 10, 1).Y, 9);
            Assert.Equal(42.5, End(session, 51, 10, 1).Y, 9);
            Assert.Equal(12.5, End(session, 52, 10, 1).X, 9);
            // Grid A's end 0 stays at 0 and its end in view 11 stays at 30. Only the chosen end,
            // in this view, moved.
            Assert.Equal(0, End(session, 50, 10, 0).Y, 9);
            Assert.Equal(30, End(session, 50, 11, 1).Y, 9);

            // Shortening both ends by 25 ft would collapse or flip every straight grid: nothing moves.
            Assert.Equal(Result.Succeeded, session.Click("Adjust Extents", Dialogs.Accept<AdjustExtentsForm>(f =>
            {
                Dialogs.Field<TextBox>(f, "_txtDistance").Text = "25'";
                Dialogs.Field<RadioButton>(f, "_rbShorten").Checked = true;
                Dialogs.Field<RadioButton>(f, "_rbEndBoth").Checked = true;
            }), Session.Report((s, b) => { Assert.Contains("0 of 4 datums adjusted", s); Assert.Contains("Grid A: skipped - the move would collapse or flip it", b); })));
            // Grid A is 42.5 ft long, and cutting 25 ft off each end would remove 50 ft. The run
            // adjusts none of the 4 datums, and A's top stays at 42.5.
            Assert.Equal(42.5, End(session, 50, 10, 1).Y, 9);
        }

        [Fact]
        public void BubblesShowTopAndHideBottomInTheActiveViewOnly()
        {
            Session session = new Session("datums.xml");
            View plan = (View)session.Document.GetElement(new ElementId(10)), other = (View)session.Document.GetElement(new ElementId(11));
            Assert.Equal(Result.Succeeded, session.Click("Grid/Level Bubbles", Dialogs.Accept<BubbleForm>(f =>
            {
                Dialogs.Field<RadioButton>(f, "_topShow").Checked = true;
                Dialogs.Field<RadioButton>(f, "_botHide").Checked = true;
            }), Session.Report((s, b) => { })));
            DatumPlane a = (DatumPlane)session.Document.GetElement(new ElementId(50));
            // In plan view 10, top show and bottom hide leave the End1 bubble visible and the End0
            // bubble hidden.
            Assert.True(a.IsBubbleVisibleInView(DatumEnds.End1, plan));
            Assert.False(a.IsBubbleVisibleInView(DatumEnds.End0, plan));
            // In view 11, End1 is also visible after the run.
            Assert.True(a.IsBubbleVisibleInView(DatumEnds.End1, other));

            // Nothing selected: a message, no change.
            Assert.Equal(Result.Cancelled, new Session("terrain.xml").Click("Grid/Level Bubbles", Dialogs.Press(DialogResult.OK)));
        }
    }
}
