/*
 * Drives the "Align Links" command through its dialogs on a fresh copy of a test model. It then
 * checks the moved link instance, element 21, by its transform, its pin state and the report text.
 * Each Click answers the modal dialogs in the order they open, and any answer left unused fails
 * the run.
 */
using System;
using System.Linq;
using System.Windows.Forms;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using BrimeVo.UI;
using Xunit;

namespace BrimeVo.Tests
{
    public class AlignLinksTests
    {
        [Fact]
        public void MovesArchOntoStructOriginAndRotation()
        {
            Session session = new Session("sample.xml");
            string body = null;
            Result result = session.Click("Align Links", Dialogs.Accept<AlignLinkedCadForm>(f =>
            {
                ComboBox reference = Dialogs.Field<ComboBox>(f, "_reference");
                // Selects the first reference entry whose text contains "Struct" instead of a
                // fixed index, so the test does not depend on list order.
                reference.SelectedIndex = Enumerable.Range(0, reference.Items.Count).First(i => reference.Items[i].ToString().Contains("Struct"));
            }), Session.Report((summary, text) => body = text));
            Assert.Equal(Result.Succeeded, result);
            Assert.Contains("Rotation: -20°", body);
            Assert.Contains("Translation: X +30 ft   Y +20 ft   Z 0 ft", body);
            RevitLinkInstance arch = (RevitLinkInstance)session.Document.GetElement(new ElementId(21));
            Transform t = arch.GetTransform();
            // The start origin (10,0,5) from the cancel test, plus the reported translation (+30,
            // +20, 0), gives (40,20,5).
            Assert.True(t.Origin.IsAlmostEqualTo(new XYZ(40, 20, 5), 1e-9));
            // The link's X axis starts at -170°, which the origin-only test leaves unchanged.
            // Adding the -20° rotation gives -190°, which Atan2 reports as 170°.
            Assert.Equal(170, Math.Atan2(t.BasisX.Y, t.BasisX.X) * 180 / Math.PI, 6);
            Assert.True(arch.Pinned);
        }

        [Fact]
        public void OneLinkIsRefusedAndCancelChangesNothing()
        {
            Session one = new Session("onelink.xml");
            // The single answer presses OK on the one dialog a one-link model shows, and the
            // command still returns Cancelled.
            Assert.Equal(Result.Cancelled, one.Click("Align Links", Dialogs.Press(DialogResult.OK)));

            Session session = new Session("sample.xml");
            Assert.Equal(Result.Cancelled, session.Click("Align Links", f => ((Form)f).CancelButton.PerformClick()));
            Assert.True(((Instance)session.Document.GetElement(new ElementId(21))).GetTransform().Origin.IsAlmostEqualTo(new XYZ(10, 0, 5)));
        }
    
        [Fact]
        public void OriginOnlyMovesWithoutRotating()
        {
            Session session = new Session("sample.xml");
            Assert.Equal(Result.Succeeded, session.Click("Align Links", Dialogs.Accept<AlignLinkedCadForm>(f =>
            {
                ComboBox reference = Dialogs.Field<ComboBox>(f, "_reference");
                reference.SelectedIndex = Enumerable.Range(0, reference.Items.Count).First(i => reference.Items[i].ToString().Contains("Struct"));
                // Method index 1 moves without rotating: the report shows 0° and the angle below
                // stays at -170°.
                Dialogs.Field<ComboBox>(f, "_method").SelectedIndex = 1;
            }), Session.Report((s, b) => Assert.Contains("Rotation: 0°", b))));
            Transform t = ((Instance)session.Document.GetElement(new ElementId(21))).GetTransform();
            Assert.True(t.Origin.IsAlmostEqualTo(new XYZ(40, 20, 5), 1e-9));
            Assert.Equal(-170, Math.Atan2(t.BasisX.Y, t.BasisX.X) * 180 / Math.PI, 6);
        }
    }
}
