/*
 * The add-in's start: registers one ribbon button per command. The commands join the parts the
 * way the user meets them: frame all doors (Preview, Catalog, MappingForm, Run, ReportForm),
 * preview only, frame the one selected door, subscription status and offline licence. Any
 * refusal or error, the licence's among them, is shown to the user in a task dialog.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows.Forms;
using Autodesk.Revit.Attributes;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;

namespace ELVENEX.DoorFraming;

public sealed class App : IExternalApplication
{
    public const string Title = "Door Framing";

    /// <summary>
    /// Each entry is the button's internal name, its caption and the command class. OnStartup
    /// passes these in that order to PushButtonData, with this assembly's path and the class's full
    /// name as the button's entry point.
    /// </summary>
    static readonly (string Name, string Text, Type Command)[] Buttons =
    {
        ("FrameDoors", "Frame all doors", typeof(FrameDoorsCommand)),
        ("PreviewDoors", "Preview framing", typeof(PreviewCommand)),
        ("FrameSelectedDoor", "Frame selected door", typeof(FrameSelectedDoorCommand)),
        ("Subscription", "Subscription", typeof(SubscriptionCommand)),
        ("OfflineLicence", "Offline licence", typeof(OfflineLicenceCommand)),
    };

    /// <summary>
    /// Creates one panel named Title and adds the buttons to it in the order of the array.
    /// </summary>
    public Result OnStartup(UIControlledApplication application)
    {
        RibbonPanel panel = application.CreateRibbonPanel(Title);
        foreach (var button in Buttons)
            panel.AddItem(new PushButtonData(button.Name, button.Text, typeof(App).Assembly.Location, button.Command.FullName));
        return Result.Succeeded;
    }

    public Result OnShutdown(UIControlledApplication application) => Result.Succeeded;

    /// <summary>
    /// Only exceptions thrown inside the command are caught. The exception's message goes to a task
    /// dialog under the add-in's title, and the command returns Result.Failed, so licence refusals
    /// reach the user as plain text.
    /// </summary>
    internal static Result Guarded(Func<Result> command)
    {
        try { return command(); }
        catch (Exception ex)
        {
            TaskDialog.Show(Title, ex.Message);
            return Result.Failed;
        }
    }

    /// <summary>Maps the wall types of the doors in scope (all when null), then frames them.</summary>
    internal static Result Frame(ExternalCommandData data, HashSet<long> scope, bool previewOnly) => Guarded(() =>
    {
        UIApplication ui = data.Application;
        Document doc = ui.ActiveUIDocument.Document;
        using MappingForm form = new(Core.Preview(doc, scope), Core.Catalog(ui.Application), ui.Application, previewOnly, scope != null);
        // The last flag tells the form whether a single door is in scope. Closing the dialog
        // without OK counts as success for a preview run, since nothing was meant to change, and
        // as cancelled for a framing run.
        if (form.ShowDialog(new WindowOwner(ui.MainWindowHandle)) != DialogResult.OK) return previewOnly ? Result.Succeeded : Result.Cancelled;
        // Single-trial is allowed only when a scope was given, which happens only through
        // FrameSelectedDoorCommand.
        ReportForm.ShowResults(data, Core.Run(doc, form.Choices, false, form.SelectedFamilyPath, scope, allowSingleTrial: scope != null));
        return Result.Succeeded;
    });
}

[Transaction(TransactionMode.Manual)]
public sealed class FrameDoorsCommand : IExternalCommand
{
    public Result Execute(ExternalCommandData commandData, ref string message, ElementSet elements) => App.Frame(commandData, null, false);
}

[Transaction(TransactionMode.ReadOnly)]
public sealed class PreviewCommand : IExternalCommand
{
    /// <summary>
    /// This is the same path as framing all doors, but the previewOnly flag is set and the
    /// command's transaction mode is ReadOnly.
    /// </summary>
    public Result Execute(ExternalCommandData commandData, ref string message, ElementSet elements) => App.Frame(commandData, null, true);
}

[Transaction(TransactionMode.Manual)]
public sealed class FrameSelectedDoorCommand : IExternalCommand
{
    public Result Execute(ExternalCommandData commandData, ref string message, ElementSet elements)
    {
        UIDocument ui = commandData.Application.ActiveUIDocument;
        List<ElementId> ids = ui.Selection.GetElementIds().ToList();
        // The selection must hold exactly one element, and that element must be a family instance
        // in the Doors category. An element without a category fails the test through the
        // null-conditional.
        if (ids.Count != 1 || ui.Document.GetElement(ids[0]) is not FamilyInstance door || door.Category?.Id.Value != (long)BuiltInCategory.OST_Doors)
        {
            TaskDialog.Show(App.Title, "Select one door first.");
            return Result.Cancelled;
        }
        // The scope is built from the raw id value, so Core and the form see only this door.
        return App.Frame(commandData, new HashSet<long> { ids[0].Value }, false);
    }
}

[Transaction(TransactionMode.ReadOnly)]
public sealed class SubscriptionCommand : IExternalCommand
{
    /// <summary>
    /// Both licence commands run inside Guarded, so a failure while showing the status ends in a
    /// task dialog rather than an unhandled exception.
    /// </summary>
    public Result Execute(ExternalCommandData commandData, ref string message, ElementSet elements) => App.Guarded(() => { Licence.Show(); return Result.Succeeded; });
}

[Transaction(TransactionMode.ReadOnly)]
public sealed class OfflineLicenceCommand : IExternalCommand
{
    public Result Execute(ExternalCommandData commandData, ref string message, ElementSet elements) => App.Guarded(() => { Licence.ShowOffline(); return Result.Succeeded; });
}
