/*
 * Runs the duct commands on the MEP model and reads each element's height from the Z of its
 * location curve's start point. Summaries are split into lines, so Assert.Contains on the array
 * needs a whole line to match exactly.
 */
using System.Linq;
using System.Windows.Forms;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using BrimeVo.UI;
using Xunit;

namespace BrimeVo.Tests
{
    public class DuctTests
    {
        /// <summary>
        /// The assertions treat this start-point Z as the duct's centre height.
        /// </summary>
        private static double CenterZ(Session session, int id)
        {
            return ((LocationCurve)session.Document.GetElement(new ElementId(id)).Location).Curve.GetEndPoint(0).Z;
        }

        [Fact]
        public void BottomAtNineFeetMovesTheFreeDuctAndRollsBackTheOneThatDragsANeighbour()
        {
            Session session = new Session("mep.xml");
            string summary = null, body = null;
            Assert.Equal(Result.Succeeded, session.Click("Set Duct Elevation", Dialogs.Accept<DuctAssistForm>(f =>
            {
                Dialogs.Field<TextBox>(f, "_height").Text = "9'-0\"";
                Dialogs.Field<RadioButton>(f, "_bottom").Checked = true;
            }), Session.Report((s, b) => { summary = s; body = b; })));
            Assert.Contains("1 changed, 0 unchanged, 2 skipped", summary.Split('\n'));
            Assert.Contains("Element 34: pinned or in a model group", body);
            // Duct 30 ends with its centre at 9.5 for a bottom at 9 ft. Ducts 31 and 33 stay at 8,
            // and element 31 is named in the report body.
            Assert.Equal(9.5, CenterZ(session, 30), 9);
            Assert.Equal(8, CenterZ(session, 31), 9);
            Assert.Equal(8, CenterZ(session, 33), 9);
            Assert.Contains("Element 31", body);
        }

        [Fact]
        public void FlatTopLiftsTheSmallEndAndTheDuctBehindIt()
        {
            Session session = new Session("mep.xml");
            string summary = null, body = null;
            Assert.Equal(Result.Succeeded, session.Click("Flat Transition", Dialogs.Accept<DuctAssistForm>(f => Dialogs.Field<RadioButton>(f, "_top").Checked = true),
                Session.Report((s, b) => { summary = s; body = b; })));
            Assert.Contains("1 changed, 0 unchanged, 1 skipped", summary.Split('\n'));
            Assert.Contains("Element 32: not a duct transition fitting", body);
            // Transition 42 moves to 8.5 while element 40 stays at 8. Element 32 is skipped
            // because it is not a transition fitting.
            Assert.Equal(8.5, CenterZ(session, 42), 9);
            Assert.Equal(8, CenterZ(session, 40), 9);
        }
    }
}
