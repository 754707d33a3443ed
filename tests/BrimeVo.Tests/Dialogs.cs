using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading;
using System.Windows.Forms;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace BrimeVo.Tests
{
    /// <summary>
    /// Answers the modal dialogs a command opens, in order: each answer sets what the test asks
    /// on the form and presses its accept button (or, for a message box, the given button).
    /// Everything runs on one UI thread, as in Revit.
    /// </summary>
    public sealed class Dialogs
    {
        private static readonly Thread UiThread;
        private static readonly System.Collections.Concurrent.BlockingCollection<Action> Work = new System.Collections.Concurrent.BlockingCollection<Action>();
        private readonly Queue<Action<Form>> _answers;
        private readonly HashSet<Form> _handled = new HashSet<Form>();
        public readonly List<Form> Shown = new List<Form>();

        static Dialogs()
        {
            UiThread = new Thread(() => { foreach (Action a in Work.GetConsumingEnumerable()) a(); }) { IsBackground = true };
            UiThread.SetApartmentState(ApartmentState.STA);
            UiThread.Start();
        }

        private Dialogs(Action<Form>[] answers) { _answers = new Queue<Action<Form>>(answers); }

        public static Dialogs Answer(params Action<Form>[] answers) { return new Dialogs(answers); }

        /// <summary>Sets what the test asks, then presses the form's accept button.</summary>
        public static Action<Form> Accept<T>(Action<T> set = null) where T : Form
        {
            return form =>
            {
                Assert.IsAssignableFrom<T>(form);
                if (set != null) set((T)form);
                ((Button)form.AcceptButton).PerformClick();
            };
        }

        /// <summary>Closes a message box (or any form) with the given result.</summary>
        public static Action<Form> Press(DialogResult result) { return form => form.DialogResult = result; }

        /// <summary>Runs the action on the UI thread, answering each modal dialog it shows.</summary>
        public T Run<T>(Func<T> action)
        {
            T result = default(T);
            Exception error = null;
            using (ManualResetEventSlim done = new ManualResetEventSlim())
            {
                Work.Add(() =>
                {
                    System.Windows.Forms.Timer timer = new System.Windows.Forms.Timer { Interval = 50 };
                    timer.Tick += (s, e) => Tick();
                    timer.Start();
                    try { result = action(); }
                    catch (Exception ex) { error = ex; }
                    finally { timer.Stop(); timer.Dispose(); done.Set(); }
                });
                if (!done.Wait(TimeSpan.FromMinutes(2))) throw new TimeoutException("The command did not finish: a dialog was left open.");
            }
            if (error != null) throw new Exception("The command threw.", error);
            Assert.True(_answers.Count == 0, _answers.Count + " dialog answer(s) were not used.");
            return result;
        }

        private void Tick()
        {
            Form form = Application.OpenForms.Cast<Form>().LastOrDefault(f => f.Visible && f.Modal && !_handled.Contains(f));
            if (form == null) return;
            _handled.Add(form);
            Shown.Add(form);
            if (_answers.Count == 0) { form.DialogResult = DialogResult.Cancel; throw new InvalidOperationException("Unexpected dialog: " + form.Text); }
            _answers.Dequeue()(form);
        }

        public static T Field<T>(object owner, string name)
        {
            FieldInfo field = owner.GetType().GetField(name, BindingFlags.Instance | BindingFlags.NonPublic | BindingFlags.Public);
            return (T)field.GetValue(owner);
        }

        public static object Call(object owner, string name, params object[] args)
        {
            MethodInfo method = (owner as Type ?? owner.GetType()).GetMethod(name, BindingFlags.Instance | BindingFlags.Static | BindingFlags.NonPublic | BindingFlags.Public);
            return method.Invoke(owner is Type ? null : owner, args);
        }
    }

    /// <summary>The add-in loaded by the host example from its manifest, on a copy of a test model.</summary>
    public sealed class Session
    {
        public static readonly string Manifest = Path.Combine(Root(), "BrimeVo", "bin", "addin", "BrimeVo.addin");
        public readonly RevitHost.Host Host;
        public readonly string ModelPath;

        /// <param name="picks">When given, the answers to the command's picks, replacing the model's own.</param>
        public Session(string model, string picks = null)
        {
            string folder = Path.Combine(Path.GetTempPath(), "brimevo-tests", Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(folder);
            // The sample model and its links, then the tests' own models.
            foreach (string file in Directory.GetFiles(Path.Combine(Root(), "stubs", "RevitHost"), "*.xml")
                .Concat(Directory.GetFiles(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "models"))))
                File.Copy(file, Path.Combine(folder, Path.GetFileName(file)), true);
            ModelPath = Path.Combine(folder, model);
            if (picks != null)
            {
                var xml = System.Xml.Linq.XDocument.Load(ModelPath);
                System.Xml.Linq.Extensions.Remove(xml.Root.Elements("Picks"));
                xml.Root.AddFirst(System.Xml.Linq.XElement.Parse("<Picks>" + picks + "</Picks>"));
                xml.Save(ModelPath);
            }
            Host = RevitHost.Host.Start(Manifest);
            Host.Open(ModelPath);
        }

        public Document Document { get { return Host.Document; } }

        /// <summary>Clicks a ribbon button (by its text) and answers the dialogs it opens.</summary>
        public Result Click(string button, params Action<Form>[] answers)
        {
            return Dialogs.Answer(answers).Run(() => Host.Click(Host.Button(button)));
        }

        /// <summary>The saved model, as the host wrote it after the last command.</summary>
        public System.Xml.Linq.XElement Saved() { return System.Xml.Linq.XDocument.Load(ModelPath).Root; }

        /// <summary>Reads what a ReportForm shows: its summary line and body.</summary>
        public static Action<Form> Report(Action<string, string> read)
        {
            return Dialogs.Accept<BrimeVo.UI.ReportForm>(f => read(string.Join("\n", All(f).OfType<Label>().Select(c => c.Text)), All(f).OfType<TextBox>().Single().Text));
        }

        public static IEnumerable<Control> All(Control parent)
        {
            foreach (Control c in parent.Controls) { yield return c; foreach (Control d in All(c)) yield return d; }
        }

        public static string Root()
        {
            string dir = AppDomain.CurrentDomain.BaseDirectory;
            while (!File.Exists(Path.Combine(dir, "BrimeVo", "BrimeVo.csproj"))) dir = Path.GetDirectoryName(dir);
            return dir;
        }
    }
}
