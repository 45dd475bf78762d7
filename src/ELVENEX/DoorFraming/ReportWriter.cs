/*
 * The report's columns and their values per row, and its export to a file chosen by its
 * extension: xlsx and csv through MiniExcel, json with the project name and the rows.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text.Json;
using MiniExcelLibs;

namespace ELVENEX.DoorFraming;

public static class ReportWriter
{
    /// <summary>ReportForm shows the first nine as its grid columns.</summary>
    public static readonly string[] Headers =
    {
        "Level", "Wall Type", "Door Type", "Door Size (mm)", "Main Framing Required", "Frame Size (mm)",
        "Framing Status", "Regulation Highlight", "Frame Id", "Door Id", "Wall Id", "Side Gap (mm)", "Top Gap (mm)", "Wall Centre",
    };

    public static string[] Values(FrameResult row)
    {
        static string Mm(double value) => value.ToString("0.#", CultureInfo.InvariantCulture);
        return new[]
        {
            row.Level, row.WallType, row.DoorType, Mm(row.DoorWidthMm) + " x " + Mm(row.DoorHeightMm), row.TypeName,
            Mm(row.WidthMm) + " x " + Mm(row.HeightMm), row.Status, row.Reason, row.FrameId.ToString(CultureInfo.InvariantCulture),
            row.DoorId.ToString(CultureInfo.InvariantCulture), row.WallId.ToString(CultureInfo.InvariantCulture), Mm(row.SideMm), Mm(row.TopMm), row.WallCentre.ToString(),
        };
    }

    public static void Export(string path, IEnumerable<FrameResult> rows, string project)
    {
        List<FrameResult> list = rows.ToList();
        if (string.Equals(Path.GetExtension(path), ".json", StringComparison.OrdinalIgnoreCase))
        {
            File.WriteAllText(path, JsonSerializer.Serialize(new { project, rows = list }, new JsonSerializerOptions { WriteIndented = true }));
            return;
        }
        // MiniExcel takes the file type from the extension and refuses one it does not know.
        MiniExcel.SaveAs(path, list.Select(r => Headers.Zip(Values(r), (h, v) => (h, v)).ToDictionary(x => x.h, x => (object)x.v)).ToList(), overwriteFile: true);
    }
}
