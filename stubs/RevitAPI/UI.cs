// Stand-in for Revit's API (RevitAPI/RevitAPIUI) so the add-in runs under Mono; not Autodesk's code.
using System;
using System.Collections.Generic;
using System.Linq;
using Autodesk.Revit.ApplicationServices;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI.Events;
using Autodesk.Revit.UI.Selection;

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

    public interface IExternalCommandAvailability
    {
        bool IsCommandAvailable(UIApplication applicationData, CategorySet selectedCategories);
    }

    /// <summary>What Revit hands a command: the UI application of the open documents.</summary>
    public class ExternalCommandData
    {
        public ExternalCommandData(UIApplication application) { Application = application; }
        public UIApplication Application { get; }
    }

    public class UIApplication
    {
        public UIApplication(Application revitApp) { Application = revitApp; }
        public Application Application { get; }

        /// <summary>The UI document of the document opened last.</summary>
        public UIDocument ActiveUIDocument => Application?.documents.LastOrDefault()?.uiDocument();

        /// <summary>
        /// Handlers added here are dropped and the event is never raised, whereas Revit raises it
        /// before a dialog or message box is shown.
        /// </summary>
        public event EventHandler<DialogBoxShowingEventArgs> DialogBoxShowing { add { } remove { } }
    }

    public class UIDocument
    {
        internal UIDocument(Document document) { Document = document; Selection = new Autodesk.Revit.UI.Selection.Selection(document); }
        public Document Document { get; }
        public Autodesk.Revit.UI.Selection.Selection Selection { get; }

        public View ActiveView
        {
            get => Document.ActiveView;
            set
            {
                if (Document.IsModifiable)
                    throw new Autodesk.Revit.Exceptions.InvalidOperationException("The active view cannot be changed while a transaction is open.");
                Document.ActiveView = value;
            }
        }

        /// <summary>Places one instance for each "x y z" line on standard input; an empty line or end of input ends it as Esc does.</summary>
        public void PromptForFamilyInstancePlacement(FamilySymbol familySymbol)
        {
            if (Document.IsModifiable)
                throw new Autodesk.Revit.Exceptions.InvalidOperationException("A transaction is open.");
            while (true)
            {
                XYZ point = Prompt.ReadPoint();
                if (point == null)
                    throw new Autodesk.Revit.Exceptions.OperationCanceledException("The user aborted the pick operation.");
                using (var t = new Transaction(Document, "Place"))
                {
                    t.Start();
                    var fi = new FamilyInstance { Symbol = familySymbol, Location = new LocationPoint(point) };
                    Document.Add(fi);
                    t.Commit();
                }
            }
        }
    }

    public enum TaskDialogResult { None = 0, Ok = 1, Cancel = 2, Retry = 4, Yes = 6, No = 7, Close = 8 }

    [Flags]
    public enum TaskDialogCommonButtons { None = 0, Ok = 1, Yes = 2, No = 4, Cancel = 8, Retry = 16, Close = 32 }

    /// <summary>Prints "title: text" to standard output.</summary>
    public class TaskDialog
    {
        readonly string title;
        public TaskDialog(string title) { this.title = title; }

        public string MainInstruction { get; set; }
        public string MainContent { get; set; }

        public TaskDialogResult Show()
        {
            string text = string.Join(" ", new[] { MainInstruction, MainContent }.Where(s => !string.IsNullOrEmpty(s)));
            return Show(title, text);
        }

        public static TaskDialogResult Show(string title, string mainInstruction)
        {
            Console.WriteLine(title + ": " + mainInstruction);
            // Returns Close at once without waiting for an answer, whereas Revit returns the
            // button the user clicked.
            return TaskDialogResult.Close;
        }
    }

    public enum ExternalEventRequest { Accepted, Pending, Denied, TimedOut }

    public interface IExternalEventHandler
    {
        void Execute(UIApplication app);
        string GetName();
    }

    /// <summary>Raise runs the handler at once, as Revit does at its next idle moment.</summary>
    public class ExternalEvent : IDisposable
    {
        readonly IExternalEventHandler handler;
        ExternalEvent(IExternalEventHandler handler) { this.handler = handler; }

        public static ExternalEvent Create(IExternalEventHandler handler) => new ExternalEvent(handler);

        public ExternalEventRequest Raise()
        {
            handler.Execute(new UIApplication(Application.current));
            return ExternalEventRequest.Accepted;
        }

        public void Dispose() { }
    }

    public class UIControlledApplication
    {
        readonly Dictionary<string, List<RibbonPanel>> tabs = new Dictionary<string, List<RibbonPanel>>();

        public UIControlledApplication(ControlledApplication application) { ControlledApplication = application; }
        public ControlledApplication ControlledApplication { get; }
        /// <summary>
        /// The event is never raised in this stub, whereas Revit raises it whenever it is idle.
        /// </summary>
        public event EventHandler<IdlingEventArgs> Idling;

        public void CreateRibbonTab(string tabName)
        {
            if (tabs.ContainsKey(tabName))
                throw new Autodesk.Revit.Exceptions.ArgumentException("The tab exists already.");
            tabs[tabName] = new List<RibbonPanel>();
        }

        /// <summary>
        /// An unknown tab name throws KeyNotFoundException here, whereas Revit throws its own
        /// ArgumentException.
        /// </summary>
        public List<RibbonPanel> GetRibbonPanels(string tabName) => tabs[tabName].ToList();

        /// <summary>
        /// Duplicate panel names are accepted here, whereas Revit throws on a panel name already
        /// used in the tab.
        /// </summary>
        public RibbonPanel CreateRibbonPanel(string tabName, string panelName)
        {
            var panel = new RibbonPanel(panelName);
            tabs[tabName].Add(panel);
            return panel;
        }
    }

    public class RibbonItemData
    {
        protected RibbonItemData(string name, string text) { Name = name; Text = text; }
        public string Name { get; }
        public string Text { get; set; }
    }

    public class PushButtonData : RibbonItemData
    {
        public PushButtonData(string name, string text, string assemblyName, string className) : base(name, text)
        {
            AssemblyName = assemblyName;
            ClassName = className;
        }
        public string AssemblyName { get; }
        public string ClassName { get; }
    }

    public class PulldownButtonData : RibbonItemData
    {
        public PulldownButtonData(string name, string text) : base(name, text) { }
    }

    public class RibbonItem
    {
        internal RibbonItem(RibbonItemData data) { Name = data.Name; }
        public string Name { get; }
    }

    public class RibbonButton : RibbonItem
    {
        internal RibbonButton(RibbonItemData data) : base(data) { }
        public System.Windows.Media.ImageSource LargeImage { get; set; }
        public System.Windows.Media.ImageSource Image { get; set; }
    }

    public class PushButton : RibbonButton
    {
        internal PushButton(PushButtonData data) : base(data) { ClassName = data.ClassName; }
        public string ClassName { get; }
    }

    public class PulldownButton : RibbonButton
    {
        internal PulldownButton(PulldownButtonData data) : base(data) { }
        internal readonly List<PushButton> buttons = new List<PushButton>();

        public PushButton AddPushButton(PushButtonData buttonData)
        {
            var b = new PushButton(buttonData);
            buttons.Add(b);
            return b;
        }
    }

    public class RibbonPanel
    {
        internal readonly List<RibbonItem> items = new List<RibbonItem>();
        internal RibbonPanel(string name) { Name = name; }
        public string Name { get; }

        public RibbonItem AddItem(RibbonItemData itemData)
        {
            RibbonItem item = itemData is PushButtonData p ? new PushButton(p) : new PulldownButton((PulldownButtonData)itemData);
            items.Add(item);
            return item;
        }

        /// <summary>
        /// Adds nothing in this stub, whereas Revit shows a separator between the panel's items.
        /// </summary>
        public void AddSeparator() { }
    }

    /// <summary>Reads the user's answers to prompts from standard input.</summary>
    static class Prompt
    {
        internal static string ReadLine()
        {
            string line = Console.In.ReadLine();
            return string.IsNullOrWhiteSpace(line) ? null : line.Trim();
        }

        internal static XYZ ReadPoint()
        {
            string line = ReadLine();
            if (line == null) return null;
            double[] v = line.Split(new[] { ' ', ',' }, StringSplitOptions.RemoveEmptyEntries).Select(s => double.Parse(s, System.Globalization.CultureInfo.InvariantCulture)).ToArray();
            return new XYZ(v[0], v[1], v[2]);
        }
    }
}

namespace Autodesk.Revit.UI.Selection
{
    public enum ObjectType { Nothing, Element, PointOnElement, Edge, Face, LinkedElement, Subelement }

    public interface ISelectionFilter
    {
        bool AllowElement(Element elem);
        bool AllowReference(Reference reference, XYZ position);
    }

    public class Selection
    {
        readonly Document doc;
        ICollection<ElementId> selected = new List<ElementId>();
        internal Selection(Document doc) { this.doc = doc; }

        public ICollection<ElementId> GetElementIds() => selected.ToList();
        public void SetElementIds(ICollection<ElementId> elementIds) { selected = elementIds.ToList(); }

        public Reference PickObject(ObjectType objectType, string statusPrompt) => PickObject(objectType, null, statusPrompt);

        /// <summary>Reads element ids from standard input until one passes the filter; an empty line or end of input is Esc.</summary>
        public Reference PickObject(ObjectType objectType, ISelectionFilter selectionFilter, string statusPrompt)
        {
            while (true)
            {
                string line = Autodesk.Revit.UI.Prompt.ReadLine();
                if (line == null)
                    throw new Autodesk.Revit.Exceptions.OperationCanceledException("The user aborted the pick operation.");
                Element e = int.TryParse(line, out int id) ? doc.GetElement(new ElementId(id)) : null;
                if (e != null && (selectionFilter == null || selectionFilter.AllowElement(e)))
                    return new Reference(e.Id, null);
            }
        }
    }
}

namespace Autodesk.Revit.UI.Events
{
    public class IdlingEventArgs : EventArgs { }

    public class DialogBoxShowingEventArgs : EventArgs
    {
        /// <summary>
        /// The code is ignored and the dialog is not dismissed, yet the call still reports true.
        /// </summary>
        public bool OverrideResult(int resultCode) => true;
    }

    public class TaskDialogShowingEventArgs : DialogBoxShowingEventArgs { }
}
