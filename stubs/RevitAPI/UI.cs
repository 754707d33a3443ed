// Part of the plain stand-in for Revit's API: the UI side (ribbon, commands, task dialogs),
// the add-in attributes, the application services, Revit's exceptions, and the two WPF image
// types the ribbon takes (Mono has no PresentationCore).
using System;
using System.Collections.Generic;
using MessageBox = System.Windows.Forms.MessageBox;
using MessageBoxButtons = System.Windows.Forms.MessageBoxButtons;
using DialogResult = System.Windows.Forms.DialogResult;
using Autodesk.Revit.DB;

namespace Autodesk.Revit.Attributes
{
    public enum TransactionMode { Manual, ReadOnly }

    [AttributeUsage(AttributeTargets.Class)]
    public sealed class TransactionAttribute : Attribute
    {
        public TransactionAttribute(TransactionMode mode) { Mode = mode; }
        public TransactionMode Mode { get; private set; }
    }
}

namespace Autodesk.Revit.Exceptions
{
    public class ApplicationException : System.Exception
    {
        public ApplicationException(string message) : base(message) { }
    }
    public class ArgumentException : ApplicationException { public ArgumentException(string message) : base(message) { } }
    public class ArgumentNullException : ArgumentException { public ArgumentNullException(string message) : base(message) { } }
    public class ArgumentsInconsistentException : ArgumentException { public ArgumentsInconsistentException(string message) : base(message) { } }
    public class InvalidOperationException : ApplicationException { public InvalidOperationException(string message) : base(message) { } }
    public class ModificationOutsideTransactionException : InvalidOperationException { public ModificationOutsideTransactionException() : base("Attempt to modify the model outside of transaction.") { } }
    public class OperationCanceledException : ApplicationException { public OperationCanceledException() : base("The user aborted the pick operation.") { } }
}

namespace Autodesk.Revit.ApplicationServices
{
    public class Application
    {
        /// <summary>
        /// These are fixed values here, whereas Revit reports the release and build that is
        /// running.
        /// </summary>
        public string VersionName { get { return "Autodesk Revit " + VersionNumber; } }
        public string VersionNumber { get { return "2024"; } }
        public string VersionBuild { get { return "24.0.0.0"; } }
        public double ShortCurveTolerance { get { return 1.0 / 256.0; } }
    }
}

namespace Autodesk.Revit.UI
{
    public enum Result { Failed = -1, Succeeded = 0, Cancelled = 1 }

    public interface IExternalApplication
    {
        Result OnStartup(UIControlledApplication application);
        Result OnShutdown(UIControlledApplication application);
    }

    public interface IExternalCommand
    {
        Result Execute(ExternalCommandData commandData, ref string message, ElementSet elements);
    }

    public class ExternalCommandData
    {
        public ExternalCommandData(UIApplication application) { Application = application; }
        public UIApplication Application { get; private set; }
    }

    public class UIApplication
    {
        public UIApplication(Autodesk.Revit.ApplicationServices.Application application, UIDocument document)
        {
            Application = application;
            ActiveUIDocument = document;
        }
        public Autodesk.Revit.ApplicationServices.Application Application { get; private set; }
        public UIDocument ActiveUIDocument { get; private set; }
    }

    public class UIDocument
    {
        public UIDocument(Document document) { Document = document; Selection = new Selection.Selection(document); }
        public Document Document { get; private set; }
        public Selection.Selection Selection { get; private set; }
        public View ActiveView { get { return Document.ActiveView; } set { Document.ActiveView = value; } }
    }

    /// <summary>The ribbon as the host draws it: tabs in order, each with its panels.</summary>
    public class UIControlledApplication
    {
        public readonly List<KeyValuePair<string, List<RibbonPanel>>> Tabs = new List<KeyValuePair<string, List<RibbonPanel>>>();

        public void CreateRibbonTab(string tabName)
        {
            if (string.IsNullOrEmpty(tabName)) throw new Autodesk.Revit.Exceptions.ArgumentException("tabName is empty.");
            if (FindTab(tabName) != null) throw new Autodesk.Revit.Exceptions.ArgumentException("Tab " + tabName + " already exists.");
            Tabs.Add(new KeyValuePair<string, List<RibbonPanel>>(tabName, new List<RibbonPanel>()));
        }

        public RibbonPanel CreateRibbonPanel(string tabName, string panelName)
        {
            List<RibbonPanel> panels = FindTab(tabName);
            if (panels == null) throw new Autodesk.Revit.Exceptions.ArgumentException("Tab " + tabName + " does not exist.");
            if (panels.Exists(p => p.Name == panelName)) throw new Autodesk.Revit.Exceptions.ArgumentException("Panel " + panelName + " already exists.");
            RibbonPanel panel = new RibbonPanel(panelName);
            panels.Add(panel);
            return panel;
        }

        private List<RibbonPanel> FindTab(string name)
        {
            foreach (var tab in Tabs) if (tab.Key == name) return tab.Value;
            return null;
        }
    }

    public class RibbonPanel
    {
        public RibbonPanel(string name) { Name = name; }
        public string Name { get; private set; }
        public readonly List<RibbonItem> Items = new List<RibbonItem>();

        public RibbonItem AddItem(RibbonItemData data)
        {
            PushButtonData push = data as PushButtonData;
            // Pulldown, split and other item kinds are refused here, whereas Revit adds them to
            // the panel.
            if (push == null) throw new Autodesk.Revit.Exceptions.ArgumentException("Only push buttons are supported.");
            if (Items.Exists(i => i.Name == data.Name)) throw new Autodesk.Revit.Exceptions.ArgumentException("Item " + data.Name + " already exists.");
            PushButton button = new PushButton
            {
                Name = push.Name, ItemText = push.Text, AssemblyName = push.AssemblyName, ClassName = push.ClassName,
                ToolTip = push.ToolTip, LongDescription = push.LongDescription, LargeImage = push.LargeImage, Image = push.Image
            };
            Items.Add(button);
            return button;
        }
    }

    public abstract class RibbonItemData
    {
        protected RibbonItemData(string name) { Name = name; }
        public string Name { get; private set; }
        public string Text { get; set; }
        public string ToolTip { get; set; }
        public string LongDescription { get; set; }
    }

    public abstract class ButtonData : RibbonItemData
    {
        protected ButtonData(string name, string text) : base(name) { Text = text; }
        public System.Windows.Media.ImageSource LargeImage { get; set; }
        public System.Windows.Media.ImageSource Image { get; set; }
    }

    public class PushButtonData : ButtonData
    {
        public PushButtonData(string name, string text, string assemblyName, string className) : base(name, text)
        {
            AssemblyName = assemblyName;
            ClassName = className;
        }
        public string AssemblyName { get; private set; }
        public string ClassName { get; private set; }
    }

    public class RibbonItem
    {
        public string Name { get; internal set; }
        public string ItemText { get; set; }
        public string ToolTip { get; set; }
        public string LongDescription { get; set; }
    }

    public class PushButton : RibbonItem
    {
        public string AssemblyName { get; internal set; }
        public string ClassName { get; internal set; }
        public System.Windows.Media.ImageSource LargeImage { get; set; }
        public System.Windows.Media.ImageSource Image { get; set; }
    }

    [Flags]
    public enum TaskDialogCommonButtons { None = 0, Ok = 1, Yes = 2, No = 4, Cancel = 8, Retry = 16, Close = 32 }
    public enum TaskDialogResult { None = 0, Ok = 1, Cancel = 2, Retry = 4, Yes = 6, No = 7, Close = 8 }

    /// <summary>Shows a message box and writes its title and text to standard output.</summary>
    public class TaskDialog
    {
        public static TaskDialogResult Show(string title, string mainInstruction)
        {
            return Show(title, mainInstruction, TaskDialogCommonButtons.Close);
        }

        public static TaskDialogResult Show(string title, string mainInstruction, TaskDialogCommonButtons buttons)
        {
            Console.WriteLine("[TaskDialog] " + title + ": " + mainInstruction);
            // Only Yes and Cancel shape the box. Yes always brings No, and Cancel without Yes
            // brings OK. Retry, Close, and No without Yes are never shown, and Retry is never
            // returned, whereas Revit shows each button that is asked for.
            MessageBoxButtons boxButtons = MessageBoxButtons.OK;
            if ((buttons & TaskDialogCommonButtons.Yes) != 0)
                boxButtons = (buttons & TaskDialogCommonButtons.Cancel) != 0 ? MessageBoxButtons.YesNoCancel : MessageBoxButtons.YesNo;
            else if ((buttons & TaskDialogCommonButtons.Cancel) != 0) boxButtons = MessageBoxButtons.OKCancel;
            DialogResult answer = MessageBox.Show(mainInstruction, title, boxButtons);
            switch (answer)
            {
                case DialogResult.Yes: return TaskDialogResult.Yes;
                case DialogResult.No: return TaskDialogResult.No;
                case DialogResult.Cancel: return TaskDialogResult.Cancel;
                default: return (buttons & TaskDialogCommonButtons.Ok) != 0 ? TaskDialogResult.Ok : TaskDialogResult.Close;
            }
        }
    }
}

namespace System.Windows.Media
{
    public abstract class ImageSource
    {
        /// <summary>
        /// Does nothing, whereas WPF makes the object unmodifiable.
        /// </summary>
        public void Freeze() { }
    }
}

namespace System.Windows.Media.Imaging
{
    public enum BitmapCacheOption { Default, OnDemand, OnLoad, None }

    /// <summary>Keeps the source address only; the host draws text-only buttons.</summary>
    public class BitmapImage : System.Windows.Media.ImageSource
    {
        public BitmapCacheOption CacheOption { get; set; }
        public Uri UriSource { get; set; }
        public void BeginInit() { }
        public void EndInit() { }
    }
}
