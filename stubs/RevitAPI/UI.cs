/*
 * Stand-in for Revit's user interface API: the UI application and document, selection, task
 * dialogs (written to the console), ribbon panels with push buttons, and the interfaces of an
 * add-in's start and its external commands.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Autodesk.Revit.ApplicationServices;
using Autodesk.Revit.DB;

namespace Autodesk.Revit.Attributes
{
    public enum TransactionMode { Manual, ReadOnly }

    [AttributeUsage(AttributeTargets.Class)]
    public sealed class TransactionAttribute : Attribute
    {
        public TransactionAttribute(TransactionMode mode) { Mode = mode; }
        public TransactionMode Mode { get; }
    }
}

namespace Autodesk.Revit.UI.Selection
{
    public sealed class Selection
    {
        List<ElementId> ids = new List<ElementId>();
        public ICollection<ElementId> GetElementIds() => ids.ToList();
        public void SetElementIds(ICollection<ElementId> elementIds) => ids = elementIds.ToList();
    }
}

namespace Autodesk.Revit.UI
{
    public enum Result { Failed = -1, Succeeded = 0, Cancelled = 1 }

    public enum TaskDialogResult { None, Ok, Cancel }

    public interface IExternalCommand
    {
        Result Execute(ExternalCommandData commandData, ref string message, ElementSet elements);
    }

    public interface IExternalApplication
    {
        Result OnStartup(UIControlledApplication application);
        Result OnShutdown(UIControlledApplication application);
    }

    public static class TaskDialog
    {
        public static TaskDialogResult Show(string title, string mainInstruction)
        {
            Console.WriteLine($"[{title}] {mainInstruction}");
            return TaskDialogResult.Ok;
        }
    }

    public sealed class UIDocument
    {
        internal UIDocument(Document document) { Document = document; }
        public Document Document { get; }
        public Selection.Selection Selection { get; } = new Selection.Selection();
        /// <summary>There is no view to zoom; the ids are written to the console.</summary>
        public void ShowElements(ICollection<ElementId> elementIds) =>
            Console.WriteLine("Zoomed to " + string.Join(", ", elementIds));
    }

    public sealed class UIApplication
    {
        public UIApplication(Application application) { Application = application; }
        public Application Application { get; }
        public UIDocument ActiveUIDocument { get; private set; }
        public IntPtr MainWindowHandle => IntPtr.Zero;
        public UIDocument OpenAndActivateDocument(string fileName) =>
            ActiveUIDocument = new UIDocument(Application.OpenDocumentFile(fileName));
    }

    public sealed class ExternalCommandData
    {
        public ExternalCommandData(UIApplication application) { Application = application; }
        public UIApplication Application { get; }
    }

    public sealed class PushButtonData
    {
        public PushButtonData(string name, string text, string assemblyName, string className)
        {
            Name = name; Text = text; AssemblyName = assemblyName; ClassName = className;
        }
        public string Name { get; }
        public string Text { get; set; }
        public string AssemblyName { get; }
        public string ClassName { get; }
    }

    public class RibbonItem
    {
        internal RibbonItem(string name, string text) { Name = name; ItemText = text; }
        public string Name { get; }
        public string ItemText { get; }
    }

    public sealed class PushButton : RibbonItem
    {
        internal PushButton(PushButtonData data) : base(data.Name, data.Text) { AssemblyName = data.AssemblyName; ClassName = data.ClassName; }
        public string AssemblyName { get; }
        public string ClassName { get; }
    }

    public sealed class RibbonPanel
    {
        readonly List<RibbonItem> items = new List<RibbonItem>();
        internal RibbonPanel(string name) { Name = name; }
        public string Name { get; }
        public RibbonItem AddItem(PushButtonData data)
        {
            PushButton button = new PushButton(data);
            items.Add(button);
            return button;
        }
        public IList<RibbonItem> GetItems() => items.ToList();
    }

    public sealed class UIControlledApplication
    {
        readonly List<RibbonPanel> panels = new List<RibbonPanel>();
        public RibbonPanel CreateRibbonPanel(string panelName)
        {
            RibbonPanel panel = new RibbonPanel(panelName);
            panels.Add(panel);
            return panel;
        }
        public List<RibbonPanel> GetRibbonPanels() => panels.ToList();
    }
}
