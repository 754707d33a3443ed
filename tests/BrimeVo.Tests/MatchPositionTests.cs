/*
 * Checks the match-position command. With sheet view 30 active, it must align the other sheets so
 * that every viewport puts the model origin at the same sheet point. With a plan view active, it
 * must cancel, and the saved viewports stay at two.
 */
using System.Linq;
using DialogResult = System.Windows.Forms.DialogResult;
using System.Xml.Linq;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using BrimeVo.UI;
using Xunit;

namespace BrimeVo.Tests
{
    public class MatchPositionTests
    {
        [Fact]
        public void AlignsA102AndPlacesLevel3OnA103WithTheModelOriginOnTheSameSheetPoint()
        {
            Session session = new Session("sample.xml");
            // Element 30 is made the active view, and the saved viewports are keyed by sheet id,
            // 30 among them.
            session.Document.ActiveView = (View)session.Document.GetElement(new ElementId(30));
            string summary = null;
            Result result = session.Click("Match Position", Dialogs.Accept<MatchSheetPositionForm>(), Session.Report((s, body) => summary = s));
            Assert.Equal(Result.Succeeded, result);
            Assert.Contains("2 of 2 sheets matched", summary);
            // Maps each saved viewport's sheet id to its modelOriginOnSheet string, and the
            // strings are compared as text.
            var viewports = session.Saved().Elements("Viewport").ToDictionary(v => (string)v.Attribute("sheet"), v => (string)v.Attribute("modelOriginOnSheet"));
            Assert.Equal(new[] { "30", "31", "32" }, viewports.Keys.OrderBy(k => k));
            Assert.Equal("1.395833,0.84375,0", viewports["30"]);
            Assert.All(viewports.Values, origin => Assert.Equal(viewports["30"], origin));
        }

        [Fact]
        public void APlanViewIsRefused()
        {
            Session session = new Session("sample.xml");
            Assert.Equal(Result.Cancelled, session.Click("Match Position", Dialogs.Press(DialogResult.OK)));
            Assert.Equal(2, session.Saved().Elements("Viewport").Count());
        }
    }
}
