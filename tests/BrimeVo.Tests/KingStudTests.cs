/*
 * Runs the king-stud command on the sample model. It checks which door hosts get two full-height
 * stud solids, where those studs sit, and that a rerun replaces the shapes rather than duplicating
 * them. A second test preselects one element and uses the pick-specific mode, so only that host
 * gets studs.
 */
using System.Linq;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using BrimeVo.UI;
using Xunit;

namespace BrimeVo.Tests
{
    public class KingStudTests
    {
        [Fact]
        public void ModelsTwoFullHeightStudsBesideTheFramedDoorOnly()
        {
            Session session = new Session("sample.xml");
            string body = null;
            // The same mode index is used for both runs, so the rerun hits the same doors and must
            // report replacements.
            System.Action<KingStudForm> checkedTypes = f => Dialogs.Field<System.Windows.Forms.ComboBox>(f, "_mode").SelectedIndex = 0;
            Assert.Equal(Result.Succeeded, session.Click("King Studs", Dialogs.Accept(checkedTypes), Session.Report((s, b) => body = b)));
            // The partition's door and the framed siding wall's door get studs; the CMU wall's door does not.
            Assert.Equal(new[] { "HOST|uid-112", "HOST|uid-118" }, session.Document.AllElements.OfType<DirectShape>().Select(d => d.ApplicationDataId).OrderBy(k => k));
            DirectShape shape = session.Document.AllElements.OfType<DirectShape>().First(d => d.ApplicationDataId == "HOST|uid-112");
            Assert.Equal("BrimeVo.KingStuds", shape.ApplicationId);
            Assert.Contains("wall solid gap", body);
            var boxes = shape.get_Geometry(new Options()).OfType<Solid>().Select(s => s.GetBoundingBox()).OrderBy(b => b.Min.X).ToList();
            Assert.Equal(2, boxes.Count);
            // 1.625 inches in feet is about 0.1354. So the left stud's outer edge is expected at
            // 8.5 minus one stud, about 8.3646, and the right stud's at 11.5 plus one, about
            // 11.6354.
            double stud = 1.625 / 12;
            Assert.Equal(10 - 1.5 - stud / 2 - stud / 2, boxes[0].Min.X, 6);
            Assert.Equal(10 + 1.5 + stud, boxes[1].Max.X, 6);
            // Each stud runs from Z 0 to 10 and is 3.625 inches deep in Y, checked to four places.
            Assert.All(boxes, b => { Assert.Equal(0, b.Min.Z, 6); Assert.Equal(10, b.Max.Z, 6); Assert.Equal(3.625 / 12, b.Max.Y - b.Min.Y, 4); });

            Assert.Equal(Result.Succeeded, session.Click("King Studs", Dialogs.Accept(checkedTypes), Session.Report((s, b) => body = b)));
            Assert.Contains("Replaced: 2", body);
            Assert.Equal(2, session.Document.AllElements.OfType<DirectShape>().Count());
        }
    
        [Fact]
        public void PickSpecificModelsOnlyThePickedDoor()
        {
            // The second argument is the pick list the session answers with, here element 118
            // alone.
            Session session = new Session("sample.xml", "<Elements><Element id=\"118\" /></Elements>");
            // The combo index comes from the enum value, so this relies on the list order matching
            // KingStudDoorMode.
            Assert.Equal(Result.Succeeded, session.Click("King Studs", Dialogs.Accept<KingStudForm>(f =>
                Dialogs.Field<System.Windows.Forms.ComboBox>(f, "_mode").SelectedIndex = (int)BrimeVo.Core.KingStudDoorMode.PickSpecific), Session.Report((s, b) => { })));
            Assert.Equal("HOST|uid-118", session.Document.AllElements.OfType<DirectShape>().Single().ApplicationDataId);
        }
    }
}
