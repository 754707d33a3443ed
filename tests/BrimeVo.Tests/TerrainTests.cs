/*
 * Exercises the terrain command three ways and reads back the saved toposolid's points. A CSV
 * source with an anchor elevation of 100 yields four anchor-relative points and a comment. A
 * two-point CSV fails after a titled message and adds nothing. The remote route starts a local
 * server process on a free port, points the command at it through an environment variable, and
 * expects a four-by-four grid that rises to the north.
 */
using System.IO;
using System.Linq;
using System.Windows.Forms;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using Xunit;

namespace BrimeVo.Tests
{
    public class TerrainTests
    {
        // The terrain's points, as the host saved them.
        private static System.Collections.Generic.List<XYZ> Points(Session session)
        {
            // Splits each Point's "at" attribute on commas and parses it with the invariant
            // culture. Single() throws unless exactly one toposolid was saved.
            return session.Saved().Elements("Toposolid").Single().Elements("Point").Select(p => ((string)p.Attribute("at")).Split(','))
                .Select(v => new XYZ(double.Parse(v[0], System.Globalization.CultureInfo.InvariantCulture), double.Parse(v[1], System.Globalization.CultureInfo.InvariantCulture), double.Parse(v[2], System.Globalization.CultureInfo.InvariantCulture))).ToList();
        }

        [Fact]
        public void CsvPointsBecomeAToposolidRelativeToThePickedAnchor()
        {
            Session session = new Session("terrain.xml");
            string csv = Path.Combine(Path.GetDirectoryName(session.ModelPath), "terrain.csv");
            Assert.Equal(Result.Succeeded, session.Click("Existing Terrain", Dialogs.Accept<Form>(f =>
            {
                Dialogs.Field<ComboBox>(f, "_source").SelectedIndex = 1;
                Dialogs.Field<TextBox>(f, "_path").Text = csv;
                // This is the anchor elevation that the expected points are measured from.
                Dialogs.Field<TextBox>(f, "_anchorZ").Text = "100";
            }), Dialogs.Press(DialogResult.OK), Session.Report((s, b) => { })));
            Toposolid terrain = session.Document.AllElements.OfType<Toposolid>().Single();
            Assert.Equal(new[] { "10,10,0", "60,10,1", "10,60,2", "60,60,3" }, Points(session).Select(p => p.X + "," + p.Y + "," + p.Z));
            Assert.StartsWith("BrimeVo existing terrain", terrain.LookupParameter("Comments").AsString());
        }

        [Fact]
        public void ACsvWithTwoPointsIsRefusedWithTheServiceMessage()
        {
            Session session = new Session("terrain.xml");
            string csv = Path.Combine(Path.GetDirectoryName(session.ModelPath), "two.csv");
            // Writes only two rows, placed beside the model so the form can load them by path.
            File.WriteAllText(csv, "0,0,100\n50,0,101\n");
            string text = null;
            // The second handler records the refusal message's title before dismissing it with OK,
            // and the command must then return Failed.
            Assert.Equal(Result.Failed, session.Click("Existing Terrain", Dialogs.Accept<Form>(f =>
            {
                Dialogs.Field<ComboBox>(f, "_source").SelectedIndex = 1;
                Dialogs.Field<TextBox>(f, "_path").Text = csv;
            }), f => { text = f.Text; f.DialogResult = DialogResult.OK; }));
            Assert.Equal("Existing Terrain", text);
            Assert.Empty(session.Document.AllElements.OfType<Toposolid>());
        }

        [Fact]
        public void UsgsRouteAsksTheLocalServerAndFollowsItsGrid()
        {
            int port;
            var probe = new System.Net.Sockets.TcpListener(System.Net.IPAddress.Loopback, 0);
            // Binding to port 0 lets the OS choose a free port, which is read back and released
            // for the server to use.
            probe.Start(); port = ((System.Net.IPEndPoint)probe.LocalEndpoint).Port; probe.Stop();
            // The terrain server runs as its own process, as the README starts it.
            string exe = Path.Combine(Session.Root(), "stubs", "TerrainServer", "bin", "Debug", "net48", "TerrainServer.exe");
            // Starts the server under mono with redirected streams, so the test can wait on its
            // output and kill it at the end.
            using (var server = System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo("mono", "\"" + exe + "\" " + port) { UseShellExecute = false, RedirectStandardInput = true, RedirectStandardOutput = true }))
            {
                // Blocks until the server writes its first line, which serves as the ready signal
                // before any request.
                server.StandardOutput.ReadLine();
                // Points the terrain request at the local server's address.
                System.Environment.SetEnvironmentVariable("BRIMEVO_TERRAIN_SERVER", "http://127.0.0.1:" + port);
                Session session = new Session("terrain.xml");
                Assert.Equal(Result.Succeeded, session.Click("Existing Terrain", Dialogs.Accept<Form>(f =>
                {
                    Dialogs.Field<ComboBox>(f, "_source").SelectedIndex = 0;
                    Assert.Equal("39.0000000", Dialogs.Field<TextBox>(f, "_latitude").Text);
                    // A 90 by 90 area at 30 spacing gives four points per side (0, 30, 60, 90),
                    // hence the 16 points checked below.
                    Dialogs.Field<TextBox>(f, "_width").Text = "90";
                    Dialogs.Field<TextBox>(f, "_depth").Text = "90";
                    Dialogs.Field<TextBox>(f, "_spacing").Text = "30";
                    Dialogs.Field<TextBox>(f, "_rotation").Text = "0";
                }), Dialogs.Press(DialogResult.OK), Session.Report((s, b) => { })));
                var points = Points(session);
                Assert.Equal(16, points.Count);
                // The grid rises to the north and east, and the anchor (10,10) sits at the source elevation of (39, -98).
                XYZ south = points.OrderBy(p => p.Y).ThenBy(p => p.X).First(), north = points.OrderByDescending(p => p.Y).ThenBy(p => p.X).First();
                Assert.True(north.Z > south.Z);
                // An average near zero fits elevations taken relative to the anchor's source
                // height.
                Assert.InRange(points.Average(p => p.Z), -1, 1);
                // The process is killed explicitly, because disposing the Process object does not
                // stop it.
                server.Kill();
            }
        }
    }
}
