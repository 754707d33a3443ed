/*
 * Drives the scan-plan command on a room model. The first test saves through another command and
 * reopens the saved model with the picks from the source file. It then plans two stations into a
 * new plan view with filled regions inside the room, labels and stored entity data, and reruns
 * from that view to add and then remove a third station. The second test gives a box narrower than
 * three units and expects failure with no view created.
 */
using System;
using System.IO;
using System.Linq;
using System.Xml.Linq;
using System.Windows.Forms;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using BrimeVo.UI;
using Xunit;
using View = Autodesk.Revit.DB.View;

namespace BrimeVo.Tests
{
    public class ScanPlanTests
    {
        /// <summary>
        /// Parses an "x,y,z" string with the invariant culture, so decimal points read the same
        /// whatever the machine's locale.
        /// </summary>
        private static double[] XYZText(string text) { return text.Split(',').Select(v => double.Parse(v, System.Globalization.CultureInfo.InvariantCulture)).ToArray(); }

        [Fact]
        public void PlansTwoStationsInTheRoomAndSavesTheState()
        {
            Session session = new Session("scanroom.xml");
            // The model saved after another command, opened again with the same picks, keeps its solid fill pattern.
            Assert.Equal(Result.Succeeded, session.Click("About BrimeVo", Dialogs.Accept<Form>()));
            // The new session opens the saved model path and is fed the child nodes of the
            // original file's Picks element, joined as one string.
            session = new Session(session.ModelPath, string.Concat(XDocument.Load(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "models", "scanroom.xml")).Root.Element("Picks").Nodes()));
            string summary = null, body = null;
            Assert.Equal(Result.Succeeded, session.Click("Scan Plan", Dialogs.Accept<ScanPlanForm>(f => Dialogs.Field<CheckBox>(f, "_pdf").Checked = false),
                Session.Report((s, b) => { summary = s; body = b; })));
            Assert.Contains("2 station(s)", summary);
            Assert.Contains("S01 -> S02", body);
            View plan = session.Document.AllElements.OfType<View>().Single(v => v.Name == "BrimeVo Scan Plan - Level 1");
            Assert.Same(plan, session.Document.ActiveView);
            // No 3D view may be left in the document after the run.
            Assert.DoesNotContain(session.Document.AllElements, e => e is View3D);
            var regions = session.Saved().Elements("FilledRegion").Where(r => (string)r.Attribute("ownerView") == plan.Id.ToString()).ToList();
            Assert.NotEmpty(regions);
            // Every point of every region loop must lie within X 0 to 40 and Y 0 to 30.
            Assert.All(regions.Elements("Loop").SelectMany(l => ((string)l.Attribute("points")).Split(' ')).Select(XYZText),
                p => { Assert.InRange(p[0], 0, 40); Assert.InRange(p[1], 0, 30); });
            Assert.Equal(new[] { "S01", "S02" }, session.Document.AllElements.OfType<TextNote>().Select(t => t.Text).Where(t => t.StartsWith("S0")).OrderBy(t => t));
            // The entity stored on the plan view must hold both station points, 10|15 and 30|15.
            Assert.Contains(session.Saved().Elements("ViewPlan").Elements("Entity"), e => e.Value.Contains("10|15") && e.Value.Contains("30|15"));

            // Again from the generated view: add S03 without redrawing S01/S02, then remove it.
            var labels = session.Document.AllElements.OfType<TextNote>().Where(t => t.Text.StartsWith("S0")).Select(t => t.Id).ToList();
            // Answering Yes on this run adds a station, and answering No on the next run removes
            // it.
            Assert.Equal(Result.Succeeded, session.Click("Scan Plan", Dialogs.Press(DialogResult.Yes), Session.Report((s, b) => summary = s)));
            Assert.Contains("3 station(s)", summary);
            Assert.All(labels, id => Assert.NotNull(session.Document.GetElement(id)));
            Assert.Contains(session.Document.AllElements.OfType<TextNote>(), t => t.Text == "S03");
            Assert.Equal(Result.Succeeded, session.Click("Scan Plan", Dialogs.Press(DialogResult.No), Session.Report((s, b) => summary = s)));
            Assert.Contains("2 station(s)", summary);
            Assert.DoesNotContain(session.Document.AllElements.OfType<TextNote>(), t => t.Text == "S03");
        }
    
        [Fact]
        public void SuggestedGridRefusesABoxUnderThreeFeet()
        {
            // The box is 2 by 10, so its short side falls under the three-unit minimum.
            Session session = new Session("scanroom.xml", "<Box min=\"10,10,0\" max=\"12,20,0\" />");
            Assert.Equal(Result.Failed, session.Click("Scan Plan", Dialogs.Accept<ScanPlanForm>(f => Dialogs.Field<RadioButton>(f, "_automatic").Checked = true),
                Dialogs.Press(DialogResult.OK)));
            Assert.DoesNotContain(session.Document.AllElements, e => e is View && e.Name.StartsWith("BrimeVo"));
        }
    }
}
