/*
 * Checks the sizing rules in Rules and the Core steps built on them, using a fixed mapping of wall
 * types. These steps are placing frames in the sample model, rolling back a frame that fails its
 * checks, reading the frame family catalog, and refusing licences. Variant models and families
 * come from Model.Edited, which writes a temporary copy with one text replacement.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.Json;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using ELVENEX.DoorFraming;
using Xunit;

public class RuleTests
{
    /// <summary>
    /// Keys are wall type ids. The first three Choice arguments line up with the connector's
    /// layerIndex, typeName and wallCentre fields.
    /// </summary>
    static readonly Dictionary<long, Choice> Mapping = new()
    {
        [20] = new Choice(1, "Frame 75", false, 10, 5),
        [21] = new Choice(2, "Frame 100", true, 0, 0),
        [23] = new Choice(0, "Frame 50", false, 0, 0),
    };

    /// <summary>
    /// Single also checks that each door is reported exactly once.
    /// </summary>
    static FrameResult Row(List<FrameResult> rows, long door) => rows.Single(r => r.DoorId == door);

    /// <summary>
    /// Applies the edit to the frame family file, not to the sample model.
    /// </summary>
    static string Family(string from, string to) => Model.Edited(from, to, Core.FamilyPath);

    [Fact]
    public void SuggestPrefersOneChannelMatchThenOneStudMatch()
    {
        FrameType[] types = { new("A", 100, 100.1), new("B", 100, 120), new("C", 150, 140) };
        // Types A and B share the value 100, so the choice falls to the third value, where A is
        // expected. For 150, only C matches.
        Assert.Equal("A", Rules.Suggest(100, types));
        Assert.Equal("C", Rules.Suggest(150, types));
        // Adding D leaves no single suggestion for 100.
        Assert.Null(Rules.Suggest(100, types.Append(new FrameType("D", 90, 99.9))));
        // Two types share 100, and neither wins on the third value, so nothing is suggested.
        Assert.Null(Rules.Suggest(100, new[] { types[1], new FrameType("E", 100, 130) }));
        Assert.True(Rules.IsSkipped("S297") && Rules.IsSkipped(" ") && !Rules.IsSkipped("Frame 75"));
    }

    [Fact]
    public void OpeningAndOffsetRejectWhatCannotBeBuilt()
    {
        // The width gains the gap on both sides while the height gains it once: 900 + 2 × 10 = 920
        // and 2100 + 15 = 2115.
        Assert.Equal((920, 2115), Rules.Opening(900, 2100, 10, 15));
        Assert.Throws<ArgumentException>(() => Rules.Opening(900, 2100, -1, 0));
        Assert.Throws<ArgumentException>(() => Rules.Opening(double.NaN, 2100, 0, 0));
        // The sum overflows to infinity and must be rejected.
        Assert.Throws<ArgumentException>(() => Rules.Opening(double.MaxValue, 2100, double.MaxValue, 0));
        // The offset is the depth to the chosen layer's centre, 800 + 900 / 2 = 1250. With the
        // wall-centre flag set it is the whole depth halved, 2700 / 2 = 1350.
        Assert.Equal(1250, Rules.Offset(new double[] { 800, 900, 1000 }, 1, false));
        Assert.Equal(1350, Rules.Offset(new double[] { 800, 900, 1000 }, 0, true));
        Assert.Throws<ArgumentException>(() => Rules.Offset(new double[0], 0, false));
    }

    [Fact]
    public void RunSkipsWhatItCannotFrameAndFramesEachDoorOnce()
    {
        Document doc = Model.Open();
        // Without a receipt, Run throws before placing anything.
        Assert.Throws<InvalidOperationException>(() => Core.Run(doc, Mapping));
        Assert.Empty(Model.Frames(doc));

        using Paid paid = new();
        List<FrameResult> first = Core.Run(doc, Mapping);
        Assert.Equal(("S204", "S165"), (Row(first, 54).Status, Row(first, 54).Reason));
        Assert.Equal(("S204", "S205"), (Row(first, 53).Status, Row(first, 53).Reason));
        // These are door 50's frame sizes in millimetres.
        Assert.Equal((935.0, 2139.0), (Row(first, 50).WidthMm, Row(first, 50).HeightMm));
        Assert.Equal(3, Model.Frames(doc).Count);

        // On a second run doors 50 to 52 are skipped with reason "S203", so the frame count stays
        // at three.
        List<FrameResult> second = Core.Run(doc, Mapping);
        Assert.All(second.Where(r => r.DoorId <= 52), r => Assert.Equal(("S204", "S203"), (r.Status, r.Reason)));
        Assert.Equal(3, Model.Frames(doc).Count);
    }

    [Fact]
    public void RunRollsBackADoorWhoseFrameFailsItsChecks()
    {
        using Paid paid = new();
        // The wall ending at [8000, 0] is lowered from 3000 to 2100.
        Document low = Model.Open(Model.Edited("\"end\": [8000, 0], \"height\": 3000", "\"end\": [8000, 0], \"height\": 2100"));
        List<FrameResult> rows = Core.Run(low, Mapping);
        // Door 50's frame is rolled back: it reports "S213" with FrameId 0, while door 52 on
        // another wall is still framed.
        Assert.Equal(("S213", "S196", 0L), (Row(rows, 50).Status, Row(rows, 50).Reason, Row(rows, 50).FrameId));
        Assert.Equal("S211", Row(rows, 52).Status);
        Assert.Equal(low.GetElement(new ElementId(52)).UniqueId, Assert.Single(Core.Existing(low)));
        Assert.Single(Model.Frames(low));

        // A family whose box ignores its depth parameter fails the calibration, and nothing stays.
        Document doc = Model.Open();
        rows = Core.Run(doc, Mapping, path: Family("\"offset\": \"S179\"", "\"offset\": \"S180\""));
        Assert.All(rows.Where(r => r.DoorId <= 52), r => Assert.Equal(("S213", "S198"), (r.Status, r.Reason)));
        // The five family instances already in the model remain, and no frame is left among them.
        Assert.Equal(5, new FilteredElementCollector(doc).OfClass(typeof(FamilyInstance)).Count());
        Assert.Empty(Core.Existing(doc));
    }

    [Fact]
    public void CatalogAcceptsOnlyAWorkPlaneFamilyWithWritableSizes()
    {
        UIApplication ui = Model.Open(out _);
        // Studs are rounded to six decimals to absorb unit conversion.
        Assert.Equal(new[] { 48.8, 73.8, 98.8, 148.8 }, Core.Catalog(ui.Application).Select(t => Math.Round(t.StudMm, 6)));
        Assert.Throws<FileNotFoundException>(() => Core.Catalog(ui.Application, Core.FamilyPath + ".missing"));
        // A family that is not work-plane based is refused with "S175".
        Assert.Equal("S175", Assert.Throws<InvalidOperationException>(() => Core.Catalog(ui.Application, Family("WorkPlaneBased", "OneLevelBased"))).Message);
        // Making "S177" a type parameter is refused, and the message joins two codes.
        Assert.Equal("S177S181", Assert.Throws<InvalidOperationException>(() => Core.Catalog(ui.Application, Family("{ \"name\": \"S177\", \"instance\": true }", "{ \"name\": \"S177\" }"))).Message);
        Assert.Equal("S184", Assert.Throws<InvalidOperationException>(() => Core.Catalog(ui.Application, Family("{ \"name\": \"S182\" }", "{ \"name\": \"S182\", \"instance\": true }"))).Message);
    }

    [Fact]
    public void LicenceRefusesUnpaidUseAndEveryUnsignedFile()
    {
        Host.ProvideMachineId();
        // With no receipt, the refusal text equals what SubscriptionStore.Empty reports.
        Assert.False(Licence.Check(out string refusal));
        Licensing.SubscriptionStore.Empty(out string empty);
        Assert.Equal(empty, refusal);
        using (Paid paid = new()) Assert.True(Licence.Check(out _));

        string payload = Convert.ToBase64String(Encoding.UTF8.GetBytes("{\"S044\":\"S228\",\"S046\":\"" + Licence.DeviceId + "\",\"S050\":\"2026-01-01T00:00:00Z\",\"S013\":\"2099-01-01T00:00:00Z\",\"S234\":\"x\"}"));
        // Even with this device id and a far expiry, the file is refused with "S227".
        Assert.Equal("S227", Assert.Throws<InvalidOperationException>(() => Licence.Validate("{\"S039\":\"" + payload + "\",\"S040\":\"" + Convert.ToBase64String(new byte[256]) + "\"}")).Message);
        Assert.ThrowsAny<JsonException>(() => Licence.Validate("not json"));
        // A file with no "S040" field fails with KeyNotFoundException.
        Assert.Throws<KeyNotFoundException>(() => Licence.Validate("{\"S039\":\"" + payload + "\"}"));
    }
}
