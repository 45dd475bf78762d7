/*
 * Tests that run the add-in's ribbon commands end to end against a host model opened from the
 * sample file. Each modal dialog is answered by a Ui.When callback, which is queued before the
 * command runs because the dialog blocks the running command. The tests then check the command's
 * Result, the frames left in the document, and what the report grid or the captured task-dialog
 * text showed. A Paid scope wraps any step that needs a paid subscription, and disposing a Ui
 * scope rethrows any dialog failure. Other tests call the report form, the report writer and the
 * connector commands directly.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.Json;
using System.Windows.Forms;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using ELVENEX.DoorFraming;
using MiniExcelLibs;
using TORNERA.Connector;
using Xunit;

public class JobTests
{
    /// <summary>
    /// Single throws unless the form holds exactly one grid, so the helpers below depend on that
    /// layout.
    /// </summary>
    static DataGridView Grid(Form form) => Ui.All(form).OfType<DataGridView>().Single();

    /// <summary>Picks each wall's structure layer and ticks the rows for which a frame type was suggested.</summary>
    static void MapStructureLayers(MappingForm form)
    {
        // Leaves the cell a single-row grid starts editing, as a click elsewhere would.
        Grid(form).CurrentCell = null;
        // Rows are visited in grid order, and each row is changed on its own.
        foreach (DataGridViewRow row in Grid(form).Rows)
        {
            // The indexer throws if no column has this name.
            var layerCell = (DataGridViewComboBoxCell)row.Cells["S286"];
            // A row whose layer list has no item containing "Structure" is skipped, so it keeps
            // its layer and stays unticked.
            object structure = layerCell.Items.Cast<object>().FirstOrDefault(i => i.ToString().Contains("Structure"));
            if (structure == null) continue;
            layerCell.Value = structure;
            // The row is ticked unless its suggested-type cell holds "S297", the value that
            // Rules.IsSkipped treats as skipped in RuleTests.
            if ((string)row.Cells["S288"].Value != "S297") row.Cells["S282"].Value = true;
        }
    }

    [Fact]
    public void AddInStartRegistersEveryCommand()
    {
        // Model.Open returns the controlled application, whose ribbon panels the add-in filled at
        // startup.
        Model.Open(out UIControlledApplication controlled);
        // Cast throws if any ribbon item is not a push button.
        List<PushButton> buttons = controlled.GetRibbonPanels().SelectMany(p => p.GetItems()).Cast<PushButton>().ToList();
        // The sequences are compared element by element, so the buttons must also appear in this
        // order.
        Assert.Equal(new[] { "FrameDoors", "PreviewDoors", "FrameSelectedDoor", "Subscription", "OfflineLicence" }, buttons.Select(b => b.Name));
        // CreateInstance returns null for an unknown class name, and IsAssignableFrom then fails,
        // so each name must resolve to an IExternalCommand in the add-in assembly.
        Assert.All(buttons, b => Assert.IsAssignableFrom<IExternalCommand>(typeof(App).Assembly.CreateInstance(b.ClassName)));
    }

    [Fact]
    public void FrameAllDoorsPlacesFramesOnTheChosenLayerAndReportsThem()
    {
        UIApplication ui = Model.Open(out UIControlledApplication controlled);
        // This stays null unless the ReportForm callback runs, and in that case the Ui dispose has
        // already thrown a timeout.
        List<FrameResult> report = null;
        using (Paid paid = new())
        using (Ui dialogs = new())
        {
            // Only layers are mapped here, and clicking "S087" starts framing.
            dialogs.When<MappingForm>(form => { MapStructureLayers(form); Ui.Click(form, "S087"); });
            dialogs.When<ReportForm>(form =>
            {
                // Index 1 shows every row, as the report filter test confirms, so the grid read
                // below holds all results and not just the default filter's rows.
                Ui.All(form).OfType<ComboBox>().Single().SelectedIndex = 1;
                // Each grid row carries its FrameResult in Tag.
                report = Grid(form).Rows.Cast<DataGridViewRow>().Select(r => (FrameResult)r.Tag).ToList();
                form.Close();
            });
            Model.Run(ui, controlled, "FrameDoors", out Result result);
            Assert.Equal(Result.Succeeded, result);
        }
        // All five doors are reported, but only doors 50 to 52 reach "S211", which matches the
        // three frames found below.
        Assert.Equal(new long[] { 50, 51, 52, 53, 54 }, report.Select(r => r.DoorId).OrderBy(x => x));
        Assert.Equal(new long[] { 50, 51, 52 }, report.Where(r => r.Status == "S211").Select(r => r.DoorId).OrderBy(x => x));
        Document doc = ui.ActiveUIDocument.Document;
        List<FamilyInstance> frames = Model.Frames(doc);
        Assert.Equal(3, frames.Count);
        // The report's FrameId for door 50 picks out that door's frame.
        FamilyInstance frame = frames.Single(f => f.Id.Value == report.Single(r => r.DoorId == 50).FrameId);
        // Door 50's wall: 12.5 mm finish, then the 75 mm structure layer, whose centre is 50 mm deep.
        Assert.Equal(50, frame.LookupParameter("S179").AsDouble() * 304.8, 6);
        // 304.8 converts the parameter's feet to millimetres, so 50 mm is 50 / 304.8 ft.
        Assert.Equal("Frame 75", frame.Symbol.Name);
        Assert.Equal(915, frame.LookupParameter("S177").AsDouble() * 304.8, 6);
        // Door 50's UniqueId is now recorded. In RuleTests, a second run skips recorded doors with
        // reason "S203".
        Assert.Contains(doc.GetElement(new ElementId(50)).UniqueId, Core.Existing(doc));
    }

    [Fact]
    public void PreviewOnlyShowsTheMappingWithoutARunButton()
    {
        UIApplication ui = Model.Open(out UIControlledApplication controlled);
        List<string> buttons = null;
        using (Ui dialogs = new())
        {
            // The button texts are read before "S072" closes the dialog.
            dialogs.When<MappingForm>(form => { buttons = Ui.All(form).OfType<Button>().Select(b => b.Text).ToList(); Ui.Click(form, "S072"); });
            Model.Run(ui, controlled, "PreviewDoors", out Result result);
            Assert.Equal(Result.Succeeded, result);
        }
        // In preview mode the dialog has no "S087" button, and nothing is placed.
        Assert.DoesNotContain("S087", buttons);
        Assert.Empty(Model.Frames(ui.ActiveUIDocument.Document));
    }

    [Fact]
    public void FrameSelectedDoorNeedsOneDoorAndALicence()
    {
        UIApplication ui = Model.Open(out UIControlledApplication controlled);
        // With no door selected, the command cancels, and its message is captured from the text
        // that Model.Run collects.
        Assert.Contains("Select one door first.", Model.Run(ui, controlled, "FrameSelectedDoor", out Result result));
        Assert.Equal(Result.Cancelled, result);

        // A machine id is provided before any licence step, as the licence tests also do.
        Host.ProvideMachineId();
        // Door 50 becomes the single selected element.
        ui.ActiveUIDocument.Selection.SetElementIds(new[] { new ElementId(50) });
        string title = null;
        string shown;
        using (Ui dialogs = new())
        {
            // This dialog run uses "S086" instead of "S087", and its title is kept so the
            // single-door variant can be checked.
            dialogs.When<MappingForm>(form => { title = form.Text; MapStructureLayers(form); Ui.Click(form, "S086"); });
            shown = Model.Run(ui, controlled, "FrameSelectedDoor", out result);
        }
        // The one-door trial is refused by the licence server stand-in, and nothing else passes.
        Assert.Equal("S259", title);
        Assert.Equal(Result.Failed, result);
        // Empty gives the refusal text expected when no receipt is stored, and the shown output
        // must contain it.
        Licensing.SubscriptionStore.Empty(out string refusal);
        Assert.Contains(refusal, shown);
        Assert.Empty(Model.Frames(ui.ActiveUIDocument.Document));

        // The same flow with a receipt set must now succeed.
        using (Paid paid = new())
        using (Ui dialogs = new())
        {
            dialogs.When<MappingForm>(form => { MapStructureLayers(form); Ui.Click(form, "S086"); });
            dialogs.When<ReportForm>(form => form.Close());
            Model.Run(ui, controlled, "FrameSelectedDoor", out result);
        }
        Assert.Equal(Result.Succeeded, result);
        // Exactly one frame is placed, hosted on wall 30.
        Assert.Equal(30, Assert.Single(Model.Frames(ui.ActiveUIDocument.Document)).Host.Id.Value);
    }

    [Fact]
    public void MappingDialogResetsToTheDefaultFamily()
    {
        UIApplication ui = Model.Open(out UIControlledApplication controlled);
        List<object> ticked = null;
        using (Ui dialogs = new())
        {
            dialogs.When<MappingForm>(form =>
            {
                MapStructureLayers(form);
                // "S250" resets the dialog after the rows were ticked, so the reset is what clears
                // them.
                Ui.Click(form, "S250");
                ticked = Grid(form).Rows.Cast<DataGridViewRow>().Select(r => r.Cells["S282"].Value).ToList();
                // The reset also restores the family path to Core.FamilyPath.
                Assert.Equal(Core.FamilyPath, form.SelectedFamilyPath);
                // Clicking "S302" ends the dialog without framing, which gives Cancelled.
                Ui.Click(form, "S302");
            });
            Model.Run(ui, controlled, "FrameDoors", out Result result);
            Assert.Equal(Result.Cancelled, result);
        }
        // Equal(false, value) compares boxed values, so each cell must hold false and not null.
        Assert.All(ticked, value => Assert.Equal(false, value));
    }

    [Fact]
    public void ReportFiltersSelectsTheShownElementsAndExports()
    {
        UIApplication ui = Model.Open(out _);
        // This dry run builds results for the mapping of wall type 20 without placing anything.
        List<FrameResult> rows = Core.Run(ui.ActiveUIDocument.Document, new Dictionary<long, Choice> { [20] = new Choice(1, "Frame 75", false, 10, 5) }, dryRun: true);
        // The first row is forced to "S213", which changes the status counts that the filters must
        // match.
        rows[0].Status = "S213";
        int shownAtFirst = 0;
        using (Ui dialogs = new())
        {
            dialogs.When<ReportForm>(form =>
            {
                ComboBox filter = Ui.All(form).OfType<ComboBox>().Single();
                Assert.Equal("Need decision", filter.Text);
                shownAtFirst = Grid(form).Rows.Count;
                // Filter indexes 2 to 4 show only rows whose Status equals the filter's text.
                for (int index = 2; index < 5; index++)
                {
                    filter.SelectedIndex = index;
                    Assert.Equal(rows.Count(r => r.Status == filter.Text), Grid(form).Rows.Count);
                }
                filter.SelectedIndex = 1;
                Assert.Equal(rows.Count, Grid(form).Rows.Count);
                Grid(form).SelectAll();
                // All shown rows are selected, and the button then selects their walls in the
                // model (30 to 33 here).
                Ui.Click(form, "SELECT SHOWN WALLS");
            });
            // ShowResults blocks in the modal loop while the callback acts on the form.
            ReportForm.ShowResults(new ExternalCommandData(ui), rows);
        }
        Assert.Equal(4, shownAtFirst);
        Assert.Equal(new long[] { 30, 31, 32, 33 }, ui.ActiveUIDocument.Selection.GetElementIds().Select(id => id.Value).OrderBy(x => x));

        // A fresh folder for each run keeps exports from colliding with earlier files.
        string folder = Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString())).FullName;
        // Export picks the format from the file extension.
        foreach (string extension in new[] { "xlsx", "csv", "json" }) ReportWriter.Export(Path.Combine(folder, "report." + extension), rows, "Sample");
        foreach (string extension in new[] { "xlsx", "csv" })
            Assert.Equal(ReportWriter.Values(rows[0]), MiniExcel.Query(Path.Combine(folder, "report." + extension), useHeaderRow: true).Cast<IDictionary<string, object>>().First().Values.Select(v => v?.ToString() ?? ""));
        using JsonDocument json = JsonDocument.Parse(File.ReadAllText(Path.Combine(folder, "report.json")));
        Assert.Equal("Sample", json.RootElement.GetProperty("project").GetString());
        Assert.Equal(rows.Count, json.RootElement.GetProperty("rows").GetArrayLength());
    }

    [Fact]
    public void SubscriptionStatusIsShown()
    {
        UIApplication ui = Model.Open(out UIControlledApplication controlled);
        bool shown = false;
        using (Ui dialogs = new())
        {
            // The title filter keeps the callback from acting on any other open form.
            dialogs.When<Form>(form => { shown = true; form.Close(); }, form => form.Text == "Subscription");
            Model.Run(ui, controlled, "Subscription", out Result result);
            Assert.Equal(Result.Succeeded, result);
        }
        Assert.True(shown);
    }

    [Fact]
    public void OfflineLicenceShowsTheStatusAndTheDeviceId()
    {
        Host.ProvideMachineId();
        UIApplication ui = Model.Open(out UIControlledApplication controlled);
        List<string> texts = null;
        using (Ui dialogs = new())
        {
            // All control texts are collected, nested ones included, before the form closes.
            dialogs.When<Form>(form => { texts = Ui.All(form).Select(c => c.Text).ToList(); form.Close(); }, form => form.Text == "S237");
            Model.Run(ui, controlled, "OfflineLicence", out Result result);
            Assert.Equal(Result.Succeeded, result);
        }
        Assert.Contains("S226", texts);
        Assert.Contains(Licence.DeviceId, texts);
        // The device id is 64 lowercase hex characters.
        Assert.Matches("^[0-9a-f]{64}$", Licence.DeviceId);
    }

    /// <summary>
    /// Parses request arguments into the JSON element that Request takes.
    /// </summary>
    static JsonElement Arguments(string json) => JsonDocument.Parse(json).RootElement;

    [Fact]
    public void ConnectorOptionsDescribeWallsDoorsAndFrameTypes()
    {
        UIApplication ui = Model.Open(out _);
        // Connector commands are found by their Info.Name.
        ICommand options = NativeBridge.Create(ui).Single(c => c.Info.Name == "S451");
        // Without a receipt, the command returns status "S455" instead of throwing.
        Assert.Equal("S455", options.Execute(new Request("r1", Arguments("{\"S454\":[50,54]}"))).Status);
        using Paid paid = new();
        Reply reply = options.Execute(new Request("r2", Arguments("{\"S454\":[50,54]}")));
        // The reply echoes the request id.
        Assert.Equal(("r2", "S458"), (reply.Id, reply.Status));
        using JsonDocument payload = JsonDocument.Parse(JsonSerializer.Serialize(reply.Payload, Wire.Json));
        JsonElement walls = payload.RootElement.GetProperty("walls");
        Assert.Equal(new long[] { 23, 20 }, walls.EnumerateArray().Select(w => w.GetProperty("wallTypeId").GetInt64()));
        Assert.Equal("S165", walls[0].GetProperty("doors")[0].GetProperty("eligibility").GetString());
        // Layer index 1 of wall type 20 is 75 mm wide, matching the layer used for door 50.
        Assert.Equal(75, walls[1].GetProperty("layers")[1].GetProperty("widthMm").GetDouble(), 6);
        // Four frame types are returned, as many as Core.Catalog yields in RuleTests.
        Assert.Equal(4, payload.RootElement.GetProperty("types").GetArrayLength());
        // Id 30 is a wall, not a door, so the command rejects the request.
        Assert.Throws<ArgumentException>(() => options.Execute(new Request("r3", Arguments("{\"S454\":[30]}"))));
    }

    [Fact]
    public void ConnectorFramingPreviewsPlacesAndChecksItsArguments()
    {
        UIApplication ui = Model.Open(out _);
        Document doc = ui.ActiveUIDocument.Document;
        ICommand framing = NativeBridge.Create(ui).Single(c => c.Info.Name == "S466");
        // This maps wall type 20 to layer 1 and "Frame 75", with wallCentre off.
        const string mapping = "\"mappings\":[{\"wallTypeId\":20,\"layerIndex\":1,\"typeName\":\"Frame 75\",\"wallCentre\":false}]";
        using Paid paid = new();
        // With Preview set, the command only reports and places nothing.
        Reply preview = framing.Execute(new Request("p", Arguments("{\"ids\":[50,51]," + mapping + "}"), Preview: true));
        Assert.Equal("S481", preview.Status);
        // Commands.Last keeps the latest rows for each document; every preview row has status
        // "S212" and FrameId 0.
        Assert.All(Commands.Last[doc], r => Assert.Equal(("S212", 0L), (r.Status, r.FrameId)));
        Assert.Empty(Model.Frames(doc));

        // The same request without Preview places the two frames.
        Reply placed = framing.Execute(new Request("q", Arguments("{\"ids\":[50,51]," + mapping + "}")));
        Assert.Equal("S458", placed.Status);
        Assert.Equal(2, Model.Frames(doc).Count);

        // An empty id list throws, while a non-empty request gets a status such as "S479".
        Assert.Throws<ArgumentException>(() => framing.Execute(new Request("e", Arguments("{\"ids\":[]," + mapping + "}"))));
        Assert.Equal("S479", framing.Execute(new Request("m", Arguments("{\"ids\":[52]," + mapping + "}"))).Status);
    }
}
