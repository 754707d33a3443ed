/*
 * Checks start-up and the installer. The first class starts a session and expects two ribbon tabs,
 * their panels in this order and fifteen command buttons. It then starts the application a second
 * time and expects it to fail with a titled dialog, and it opens the About form to read its texts.
 * The second class drives the setup form: it asks which build serves a given host year, then
 * installs and removes the add-in in a temporary app-data folder, restoring the environment
 * afterwards.
 */
using System;
using System.IO;
using System.Linq;
using System.Windows.Forms;
using Autodesk.Revit.UI;
using Xunit;

namespace BrimeVo.Tests
{
    public class FoundationTests
    {
        [Fact]
        public void RibbonLoadsOnceAndASecondStartupFails()
        {
            Session session = new Session("sample.xml");
            Assert.Equal(Result.Succeeded, session.Host.StartupResult);
            var tabs = session.Host.Ribbon.Tabs;
            Assert.Equal(new[] { "BrimeVo", "BrimeVo - MEP" }, tabs.Select(t => t.Key));
            Assert.Equal(new[] { "Coordination", "Grids and Levels", "Sheets", "Ceilings", "Framing", "Masonry", "Siding", "Fireproofing", "Field", "Site", "Help", "Duct & Pipe" },
                tabs.SelectMany(t => t.Value).Select(p => p.Name));
            // Only push buttons whose class name starts with the commands namespace are counted,
            // so other ribbon items don't change the fifteen.
            Assert.Equal(15, tabs.SelectMany(t => t.Value).SelectMany(p => p.Items).OfType<PushButton>().Count(b => b.ClassName.StartsWith("BrimeVo.Commands.")));

            // The panels already exist, so the second start reports the failure through TaskDialog.
            IExternalApplication app = (IExternalApplication)session.Host.AddIn.CreateInstance("BrimeVo.App");
            // The scripted OK answers the failure dialog, and Shown keeps what was displayed so
            // its title can be checked.
            Dialogs dialogs = Dialogs.Answer(Dialogs.Press(DialogResult.OK));
            Assert.Equal(Result.Failed, dialogs.Run(() => app.OnStartup(session.Host.Ribbon)));
            Assert.Equal("BrimeVo", dialogs.Shown.Single().Text);
        }

        [Fact]
        public void AboutShowsTheVersions()
        {
            Session session = new Session("sample.xml");
            string[] labels = null;
            // Gathers the texts Session.All returns for the form, plus the form's own title, into
            // one array so the checks can match any label wherever it sits.
            Result result = session.Click("About BrimeVo", Dialogs.Accept<Form>(f => labels = Session.All(f).Select(c => c.Text).Append(f.Text).ToArray()));
            Assert.Equal(Result.Succeeded, result);
            Assert.Contains("About BrimeVo", labels);
            Assert.Contains("VERSION 1.0.0", labels);
            Assert.Contains("Autodesk Revit 2024", labels);
        }
    }

    public class InstallerTests
    {
        [Fact]
        public void PicksTheClosestBuildOnTheSameRuntime()
        {
            Dialogs.Answer().Run(() =>
            {
                using (var form = new BrimeVoSetup.SetupForm())
                {
                    // Calls the private PickBuildFor with the year and with the runtime code the
                    // static FallbackRuntimeCode gives for that year. Per the checks, 2023 falls
                    // back to the 2024 build and 2025 finds none, returned as 0.
                    Func<int, int> pick = year => (int)Dialogs.Call(form, "PickBuildFor", year, (int)Dialogs.Call(typeof(BrimeVoSetup.SetupForm), "FallbackRuntimeCode", year));
                    Assert.Equal(2024, pick(2024));
                    Assert.Equal(2024, pick(2023));
                    Assert.Equal(0, pick(2025));
                }
                return 0;
            });
        }

        [Fact]
        public void InstallsThenRemovesInTheUsersAppData()
        {
            string appData = Path.Combine(Path.GetTempPath(), "brimevo-appdata-" + Guid.NewGuid().ToString("N"));
            string old = Environment.GetEnvironmentVariable("XDG_CONFIG_HOME");
            // On Mono, ApplicationData follows XDG_CONFIG_HOME, so pointing it at a fresh
            // temporary folder makes the install land there. The finally block restores the old
            // value even if an assertion fails.
            Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", appData);
            try
            {
                string addins = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), @"Autodesk\Revit\Addins\" + 2024);
                // Two queued answers, OK then Yes, serve in turn the dialogs that the clicks below
                // raise.
                Dialogs.Answer(Dialogs.Press(DialogResult.OK), Dialogs.Press(DialogResult.Yes)).Run(() =>
                {
                    using (var form = new BrimeVoSetup.SetupForm())
                    {
                        CheckedListBox list = Dialogs.Field<CheckedListBox>(form, "_list");
                        TextBox log = Dialogs.Field<TextBox>(form, "_log");
                        form.Show();
                        // The test relies on the 2024 entry being the first row of the list.
                        Assert.Equal("Revit 2024  not on this PC    exact build, .NET Framework", list.Items[0].ToString());
                        for (int i = 0; i < list.Items.Count; i++) list.SetItemChecked(i, false);
                        Dialogs.Field<Button>(form, "_install").PerformClick(); // nothing ticked: a message, no install
                        Assert.False(File.Exists(Path.Combine(addins, "BrimeVo.addin")));

                        list.SetItemChecked(0, true);
                        Dialogs.Field<Button>(form, "_install").PerformClick();
                        Assert.Contains("1 of 1 installed.", log.Text);
                        Assert.True(File.Exists(Path.Combine(addins, "BrimeVo.addin")));
                        Assert.True(File.Exists(Path.Combine(Path.Combine(addins, "BrimeVo"), "BrimeVo.dll")));
                        // The installed manifest must start a host successfully, which shows the
                        // copied files load and not just that they exist.
                        Assert.Equal(Result.Succeeded, RevitHost.Host.Start(Path.Combine(addins, "BrimeVo.addin")).StartupResult);

                        Dialogs.Field<Button>(form, "_remove").PerformClick();
                        Assert.Contains("Revit 2024  removed.", log.Text);
                        Assert.False(File.Exists(Path.Combine(addins, "BrimeVo.addin")));
                        Assert.False(Directory.Exists(Path.Combine(addins, "BrimeVo")));
                    }
                    return 0;
                });
            }
            finally { Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", old); }
        }
    }
}
