// The host example: plays Revit's part and no more. It reads a .addin manifest as Revit does,
// loads the add-in, calls OnStartup, opens a model file, shows the ribbon, runs a clicked
// button's command class on the open document, prints the Result and saves the model.
using System;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Net;
using System.Reflection;
using System.Windows.Forms;
using System.Xml.Linq;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using View = Autodesk.Revit.DB.View;

namespace RevitHost
{
    /// <summary>
    /// Start loads the add-in named by the manifest and keeps the ribbon that its OnStartup fills.
    /// Open then reads the model, and Click, reached from a window button or through Button, runs a
    /// PushButton's command against that document. The window's view list sets the active view of
    /// the same UIApplication.
    /// </summary>
    public class Host
    {
        public UIControlledApplication Ribbon { get; private set; }
        public Assembly AddIn { get; private set; }
        public Result StartupResult { get; private set; }
        public Document Document { get; private set; }
        public UIApplication UIApplication { get; private set; }
        public string ModelPath { get; private set; }

        /// <summary>
        /// With BRIMEVO_TERRAIN_SERVER set (e.g. http://127.0.0.1:8765), the outside elevation and
        /// tile servers' addresses go to that local server instead.
        /// </summary>
        public static void RedirectOutsideServers()
        {
            string server = Environment.GetEnvironmentVariable("BRIMEVO_TERRAIN_SERVER");
            if (string.IsNullOrEmpty(server)) return;
            foreach (string prefix in new[] { "https://elevation.nationalmap.gov/", "https://epqs.nationalmap.gov/", "https://tile.openstreetmap.org/" })
                WebRequest.RegisterPrefix(prefix, new Redirect(server.TrimEnd('/')));
        }

        private sealed class Redirect : IWebRequestCreate
        {
            private readonly string _server;
            public Redirect(string server) { _server = server; }
            public WebRequest Create(Uri uri) { return WebRequest.CreateHttp(_server + uri.PathAndQuery); }
        }

        /// <summary>Reads the manifest (Assembly relative to it, FullClassName) and starts the application.</summary>
        public static Host Start(string manifestPath)
        {
            RedirectOutsideServers();
            // Only the first AddIn of Type Application is loaded, whereas Revit loads every AddIn
            // entry of every manifest, commands included.
            XElement addin = XDocument.Load(manifestPath).Root.Elements("AddIn").First(a => (string)a.Attribute("Type") == "Application");
            string assemblyPath = ((string)addin.Element("Assembly")).Replace('\\', Path.DirectorySeparatorChar);
            if (!Path.IsPathRooted(assemblyPath)) assemblyPath = Path.Combine(Path.GetDirectoryName(Path.GetFullPath(manifestPath)), assemblyPath);
            Host host = new Host { Ribbon = new UIControlledApplication() };
            host.AddIn = Assembly.LoadFrom(assemblyPath);
            IExternalApplication application = (IExternalApplication)host.AddIn.CreateInstance((string)addin.Element("FullClassName"));
            host.StartupResult = application.OnStartup(host.Ribbon);
            Console.WriteLine("OnStartup: " + host.StartupResult);
            return host;
        }

        public void Open(string modelPath)
        {
            ModelPath = modelPath;
            Document = ModelReader.Open(modelPath);
            UIApplication = new UIApplication(Document.Application, new UIDocument(Document));
        }

        public PushButton Button(string name)
        {
            return Ribbon.Tabs.SelectMany(t => t.Value).SelectMany(p => p.Items).OfType<PushButton>().First(b => b.Name == name || b.ItemText.Replace("\n", " ") == name);
        }

        /// <summary>Runs a button's command class from the add-in assembly, as Revit does, then saves the model.</summary>
        public Result Click(PushButton button)
        {
            string message = "";
            Result result;
            Type type = Assembly.LoadFrom(button.AssemblyName).GetType(button.ClassName);
            if (type == null || !typeof(IExternalCommand).IsAssignableFrom(type))
            {
                message = "External command class " + button.ClassName + " was not found in " + Path.GetFileName(button.AssemblyName) + ".";
                TaskDialog.Show("Revit", message);
                result = Result.Failed;
            }
            else
            {
                try
                {
                    IExternalCommand command = (IExternalCommand)Activator.CreateInstance(type);
                    result = command.Execute(new ExternalCommandData(UIApplication), ref message, new ElementSet());
                }
                catch (Exception ex)
                {
                    message = ex.GetType().Name + ": " + ex.Message;
                    Console.WriteLine(ex);
                    result = Result.Failed;
                }
            }
            Console.WriteLine("Result: " + result + (string.IsNullOrEmpty(message) ? "" : " (" + message + ")"));
            // The model is saved after every click whatever the Result, while Revit saves nothing
            // on its own and rolls back a command's changes when it returns Failed or Cancelled.
            if (ModelPath != null) ModelWriter.Save(Document, ModelPath);
            return result;
        }

        /// <summary>The ribbon window: the tabs, their panels in order, each button's text and tooltip.</summary>
        public Form CreateWindow()
        {
            Form window = new Form { Text = "Revit host - " + Document.Title, ClientSize = new Size(1000, 330) };
            TabControl tabs = new TabControl { Dock = DockStyle.Fill };
            ToolTip tips = new ToolTip { AutoPopDelay = 30000 };
            foreach (var tab in Ribbon.Tabs)
            {
                TabPage page = new TabPage(tab.Key);
                FlowLayoutPanel flow = new FlowLayoutPanel { Dock = DockStyle.Fill, AutoScroll = true };
                foreach (RibbonPanel panel in tab.Value)
                {
                    GroupBox box = new GroupBox { Text = panel.Name, Size = new Size(16 + 92 * panel.Items.Count, 86) };
                    FlowLayoutPanel buttons = new FlowLayoutPanel { AutoSize = true, Location = new Point(6, 18), WrapContents = false };
                    foreach (PushButton item in panel.Items.OfType<PushButton>())
                    {
                        PushButton captured = item;
                        Button b = new Button { Text = item.ItemText, Size = new Size(86, 56), Name = item.Name, UseMnemonic = false };
                        tips.SetToolTip(b, item.ToolTip + "\n\n" + item.LongDescription);
                        b.Click += (s, e) => Click(captured);
                        buttons.Controls.Add(b);
                    }
                    box.Controls.Add(buttons);
                    flow.Controls.Add(box);
                }
                page.Controls.Add(flow);
                tabs.TabPages.Add(page);
            }
            window.Controls.Add(tabs);
            // The project browser's part: which view is active.
            ComboBox views = new ComboBox { Dock = DockStyle.Top, DropDownStyle = ComboBoxStyle.DropDownList, FormattingEnabled = true };
            foreach (View view in new FilteredElementCollector(Document).OfClass(typeof(View)).Cast<View>().Where(v => !v.IsTemplate))
                views.Items.Add(view);
            views.Format += (s, e) => e.Value = ((View)e.ListItem).ViewType + ": " + ((View)e.ListItem).Name;
            views.SelectedItem = Document.ActiveView;
            views.SelectedIndexChanged += (s, e) => UIApplication.ActiveUIDocument.ActiveView = (View)views.SelectedItem;
            window.Controls.Add(views);
            return window;
        }

        [STAThread]
        public static int Main(string[] args)
        {
            if (args.Length < 2)
            {
                Console.Error.WriteLine("usage: RevitHost <manifest.addin> <model.xml>");
                return 2;
            }
            Application.EnableVisualStyles();
            Host host = Start(args[0]);
            host.Open(args[1]);
            Application.Run(host.CreateWindow());
            return 0;
        }
    }
}
