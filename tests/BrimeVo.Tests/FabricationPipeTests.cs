/*
 * Runs "Fabrication to Pipe" on a host model, always choosing the last listed source. It checks
 * the pipes, the elbow and the gaps the command reports. The second test replaces the model's
 * picks through Session, then runs a preview and a pipe type without elbows in the same session.
 */
using System.Linq;
using System.Windows.Forms;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Plumbing;
using Autodesk.Revit.UI;
using BrimeVo.UI;
using Xunit;

namespace BrimeVo.Tests
{
    public class FabricationPipeTests
    {
        [Fact]
        public void LinkedRunBecomesTwoPipesAndAnElbowWithTheValveAsAGap()
        {
            Session session = new Session("fabhost.xml");
            string body = null;
            Assert.Equal(Result.Succeeded, session.Click("Fabrication to Pipe", Dialogs.Accept<FabricationPipeTraceForm>(f =>
            {
                ComboBox source = Dialogs.Field<ComboBox>(f, "_source");
                source.SelectedIndex = source.Items.Count - 1;
            }), Session.Report((s, b) => body = b)));
            var pipes = session.Document.AllElements.OfType<Pipe>().Select(p => ((LocationCurve)p.Location).Curve).ToList();
            // The first pipe ends at x = 110 and the second starts at (110.25, 0.25), leaving the
            // corner between them to the elbow.
            Assert.Equal(new[] { "(100,0,10)-(110,0,10)", "(110.25,0.25,10)-(110.25,10,10)" },
                pipes.Select(c => "(" + XYZText(c.GetEndPoint(0)) + ")-(" + XYZText(c.GetEndPoint(1)) + ")"));
            // Every pipe has a diameter of 1/12 ft, one inch.
            Assert.All(session.Document.AllElements.OfType<Pipe>(), p => Assert.Equal(1.0 / 12, p.Diameter, 5));
            FamilyInstance elbow = session.Document.AllElements.OfType<FamilyInstance>().Single();
            Assert.Equal(PartType.Elbow, ((MechanicalFitting)elbow.MEPModel).PartType);
            // Exactly two of the elbow's connectors reference a Pipe, one for each straight.
            Assert.Equal(2, elbow.MEPModel.ConnectorManager.Connectors.Cast<Connector>().Count(c => c.AllRefs.Cast<Connector>().Any(r => r.Owner is Pipe)));
            // The valve is not modelled; the report lists it as a GAP with its element id, name
            // and position.
            Assert.Contains("GAP 23 'Ball Valve' at (110.25, 10.25, 10)", body);
        }

        [Fact]
        public void PreviewCreatesNothingAndAMissingElbowRuleIsAGap()
        {
            // The model's picks become element 20 in link 30, given twice.
            Session session = new Session("fabhost.xml", "<Element link=\"30\" id=\"20\" /><Element link=\"30\" id=\"20\" />");
            string summary = null, body = null;
            System.Action<Form> choose = f =>
            {
                ComboBox source = Dialogs.Field<ComboBox>(f, "_source");
                source.SelectedIndex = source.Items.Count - 1;
            };
            Assert.Equal(Result.Succeeded, session.Click("Fabrication to Pipe", Dialogs.Accept<FabricationPipeTraceForm>(f => { choose(f); Dialogs.Field<CheckBox>(f, "_preview").Checked = true; }),
                Session.Report((s, b) => summary = s)));
            // The preview counts two straights and one gap but creates no pipes or fittings.
            Assert.Contains("2 straight(s), 0 pipe(s), 0 fitting(s), 1 gap(s) - preview", summary);
            Assert.Empty(session.Document.AllElements.OfType<Pipe>());

            Assert.Equal(Result.Succeeded, session.Click("Fabrication to Pipe", Dialogs.Accept<FabricationPipeTraceForm>(f =>
            {
                choose(f);
                ComboBox types = Dialogs.Field<ComboBox>(f, "_pipeType");
                // Selects the first pipe type whose text contains "no elbows".
                types.SelectedIndex = Enumerable.Range(0, types.Items.Count).First(i => types.Items[i].ToString().Contains("no elbows"));
            }), Session.Report((s, b) => body = b)));
            Assert.Equal(2, session.Document.AllElements.OfType<Pipe>().Count());
            // Both pipes are still created, and the corner elbow is reported as a gap with
            // "fitting failed".
            Assert.Contains("GAP 21 'Elbow 90' at (110.125, 0.125, 10) - fitting failed", body);
        }

        /// <summary>
        /// Rounds each coordinate to 6 places so the joined text compares equal despite
        /// floating-point noise.
        /// </summary>
        private static string XYZText(XYZ p) { return System.Math.Round(p.X, 6) + "," + System.Math.Round(p.Y, 6) + "," + System.Math.Round(p.Z, 6); }
    }
}
