// Part of the Revit stand-in (see README.md): stands in for Revit's UI API (Autodesk.Revit.UI,
// .UI.Events: applications, documents, external commands and applications, the ribbon, dialog
// events) and the command attributes (Autodesk.Revit.Attributes).
using System;
using System.Collections.Generic;
using System.Linq;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Events;
using Autodesk.Revit.UI.Events;
using RevitApp = Autodesk.Revit.ApplicationServices.Application;

namespace Autodesk.Revit.UI
{
    public enum Result { Failed = -1, Succeeded = 0, Cancelled = 1 }

    public interface IExternalCommand
    {
        Result Execute(ExternalCommandData commandData, ref string message, ElementSet elements);
    }

    public interface IExternalApplication
    {
        Result OnStartup(UIControlledApplication application);
        Result OnShutdown(UIControlledApplication application);
    }

    public class ExternalCommandData
    {
        internal ExternalCommandData(UIApplication app, View view) { Application = app; View = view; }
        public UIApplication Application { get; }
        public View View { get; }
        public IDictionary<string, string> JournalData { get; } = new Dictionary<string, string>();
    }

    public class UIDocument
    {
        internal UIDocument(Document d) { Document = d; }
        public Document Document { get; }
    }

    public class UIApplication
    {
        public UIApplication(RevitApp application) { Application = application ?? throw new ArgumentNullException(nameof(application)); }
        public RevitApp Application { get; }
        public UIDocument ActiveUIDocument => Application.Active;

        /// <summary>Loads the document file; raises DialogBoxShowing for each dialog it declares, makes it
        /// the active document, then raises DocumentOpened.</summary>
        public UIDocument OpenAndActivateDocument(string fileName)
        {
            var doc = Document.Load(fileName, Application);
            foreach (var (id, task) in doc.Dialogs)
                Application.UI?.RaiseDialog(this, task ? new TaskDialogShowingEventArgs(id) : new DialogBoxShowingEventArgs(id));
            Application.Active = new UIDocument(doc);
            Application.Controlled.Raise(new DocumentOpenedEventArgs(doc));
            return Application.Active;
        }
    }

    public class UIControlledApplication
    {
        /// <summary>A new application (Application and ControlledApplication) as the host starts it.</summary>
        public UIControlledApplication()
        {
            var app = new RevitApp();
            app.UI = this;
            ControlledApplication = app.Controlled;
            Application = app;
        }
        internal RevitApp Application { get; }
        public Autodesk.Revit.ApplicationServices.ControlledApplication ControlledApplication { get; }
        public event EventHandler<DialogBoxShowingEventArgs> DialogBoxShowing;
        public List<string> RibbonTabs { get; } = new List<string>();
        public List<RibbonPanel> RibbonPanels { get; } = new List<RibbonPanel>();

        public void CreateRibbonTab(string tabName)
        {
            if (RibbonTabs.Contains(tabName)) throw new ArgumentException("The tab already exists.");
            RibbonTabs.Add(tabName);
        }

        public RibbonPanel CreateRibbonPanel(string tabName, string panelName)
        {
            if (!RibbonTabs.Contains(tabName)) throw new ArgumentException("No such tab: " + tabName);
            var p = new RibbonPanel(tabName, panelName);
            RibbonPanels.Add(p);
            return p;
        }

        internal void RaiseDialog(object sender, DialogBoxShowingEventArgs e)
        {
            Application.RaisedEvents.Add(e);
            DialogBoxShowing?.Invoke(sender, e);
        }
    }

    public class RibbonPanel
    {
        internal RibbonPanel(string tab, string name) { Tab = tab; Name = name; }
        public string Tab { get; }
        public string Name { get; }
        /// <summary>The added buttons, and null for each separator.</summary>
        public List<RibbonItem> Items { get; } = new List<RibbonItem>();
        public RibbonItem AddItem(PushButtonData itemData)
        {
            var b = new PushButton(itemData);
            Items.Add(b);
            return b;
        }
        public void AddSeparator() => Items.Add(null);
    }

    public class RibbonItem
    {
        public string Name { get; internal set; }
        public string ItemText { get; internal set; }
        public string ToolTip { get; set; }
    }

    public class PushButtonData
    {
        public PushButtonData(string name, string text, string assemblyName, string className)
        {
            Name = name; Text = text; AssemblyName = assemblyName; ClassName = className;
        }
        public string Name { get; }
        public string Text { get; }
        public string AssemblyName { get; }
        public string ClassName { get; }
    }

    public class PushButton : RibbonItem
    {
        internal PushButton(PushButtonData d) { Data = d; Name = d.Name; ItemText = d.Text; }
        public PushButtonData Data { get; }
        /// <summary>
        /// The setter drops the image and there is no getter, whereas Revit's PushButton keeps
        /// LargeImage and lets it be read back.
        /// </summary>
        public System.Windows.Media.ImageSource LargeImage { set { } }
        public ContextualHelp ContextualHelp { get; private set; }
        public void SetContextualHelp(ContextualHelp contextualHelp) { ContextualHelp = contextualHelp; }
    }

    public enum ContextualHelpType { Url, ContextId }

    public class ContextualHelp
    {
        public ContextualHelp(ContextualHelpType helpType, string helpPath) { HelpType = helpType; HelpPath = helpPath; }
        public ContextualHelpType HelpType { get; }
        public string HelpPath { get; }
    }
}

namespace Autodesk.Revit.UI.Events
{
    public class DialogBoxShowingEventArgs : EventArgs
    {
        internal DialogBoxShowingEventArgs(string id) { DialogId = id; }
        public string DialogId { get; }
        /// <summary>The code given to OverrideResult, or null while none was.</summary>
        public int? OverriddenResult { get; private set; }
        public bool OverrideResult(int resultCode) { OverriddenResult = resultCode; return true; }
    }

    public class TaskDialogShowingEventArgs : DialogBoxShowingEventArgs
    {
        internal TaskDialogShowingEventArgs(string id) : base(id) { }
    }
}

namespace Autodesk.Revit.Attributes
{
    public enum TransactionMode { Automatic, Manual, ReadOnly }

    [AttributeUsage(AttributeTargets.Class)]
    public class TransactionAttribute : Attribute
    {
        public TransactionAttribute(TransactionMode mode) { Mode = mode; }
        public TransactionMode Mode { get; }
    }
}
