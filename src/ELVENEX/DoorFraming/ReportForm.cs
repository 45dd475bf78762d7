/*
 * Shows door framing results in a grid filtered by status and hands chosen wall or door ids back
 * to Revit. ShowResults builds the form, runs it modally over the Revit window, then reads
 * SelectIds, which Select fills only on the path that closes the form with OK. The grid and every
 * export both go through Shown(), so they reflect the current filter. Each grid row keeps its
 * FrameResult in Tag, which maps the selection back to model ids.
 */
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Drawing;
using System.Windows.Forms;
using Strings;

namespace ELVENEX.DoorFraming;

/// <summary>Results report: export XLSX/CSV, filter, and zoom to a clicked element.</summary>
public sealed class ReportForm : Form
{
    private readonly DataGridView grid = new();
    private readonly ComboBox filter = new();
    private readonly Label summary = new();
    private readonly List<FrameResult> rows;
    private readonly string project;

    public ReportForm(List<FrameResult> results, string project)
    {
        rows = results;
        this.project = project;
        Text = "ELVENEX BIM ACCELERATOR — Door Framing Studs (v2026.2.3)";
        Size = new Size(1250, 700);
        MinimumSize = new Size(950, 500);
        StartPosition = FormStartPosition.CenterParent;
        Font = new Font(StringTable.GetString68(), 9f);
        BackColor = Color.White;
        AutoScaleMode = AutoScaleMode.Dpi;

        var layout = new TableLayoutPanel { Dock = DockStyle.Fill, RowCount = 4, ColumnCount = 1, Padding = new Padding(18) };
        layout.RowStyles.Add(new RowStyle(SizeType.Absolute, 65));
        layout.RowStyles.Add(new RowStyle(SizeType.Absolute, 45));
        layout.RowStyles.Add(new RowStyle(SizeType.Percent, 100));
        layout.RowStyles.Add(new RowStyle(SizeType.Absolute, 60));
        Controls.Add(layout);

        summary.Dock = DockStyle.Fill;
        summary.Font = new Font(StringTable.GetString68(), 13f, FontStyle.Bold);
        // Counts are taken once here and do not follow the filter.
        summary.Text = $"{rows.Count(r => r.Status == StringTable.GetString211())} openings processed   ·   {rows.Count(r => r.Status == StringTable.GetString204())} framing required   ·   {rows.Count(r => r.Status == StringTable.GetString213())} need a decision   ·   Project: {project}{StringTable.GetString416()}";
        layout.Controls.Add(summary);

        var filterPanel = new FlowLayoutPanel { Dock = DockStyle.Fill };
        filterPanel.Controls.Add(new Label { Text = "View", AutoSize = true, Padding = new Padding(0, 6, 8, 0) });
        filter.DropDownStyle = ComboBoxStyle.DropDownList;
        filter.Width = 210;
        filter.Items.AddRange(new object[] { "Need decision", "All rows", StringTable.GetString204(), StringTable.GetString213(), StringTable.GetString211() });
        // Index 1 falls to the catch-all arm in Shown(). So when no row has either status that
        // index 0 matches, the form opens on every row instead of an empty grid.
        filter.SelectedIndex = !rows.Any(r => r.Status == StringTable.GetString204() || r.Status == StringTable.GetString213()) ? 1 : 0;
        filterPanel.Controls.Add(filter);
        filterPanel.Controls.Add(new Label { Text = "(click a row to select and zoom to that wall or door)", AutoSize = true, Padding = new Padding(12, 6, 0, 0) });
        layout.Controls.Add(filterPanel);

        grid.Dock = DockStyle.Fill;
        grid.ReadOnly = true;
        grid.AllowUserToAddRows = false;
        grid.AllowUserToDeleteRows = false;
        grid.RowHeadersVisible = false;
        grid.MultiSelect = true;
        grid.SelectionMode = DataGridViewSelectionMode.FullRowSelect;
        grid.BackgroundColor = Color.White;
        grid.AutoSizeColumnsMode = DataGridViewAutoSizeColumnsMode.Fill;
        grid.AutoSizeRowsMode = DataGridViewAutoSizeRowsMode.AllCells;
        grid.DefaultCellStyle.WrapMode = DataGridViewTriState.True;
        grid.DefaultCellStyle.Padding = new Padding(4, 6, 4, 6);
        grid.EnableHeadersVisualStyles = false;
        grid.ColumnHeadersDefaultCellStyle.BackColor = Color.FromArgb(235, 240, 247);
        grid.ColumnHeadersDefaultCellStyle.Font = new Font(Font, FontStyle.Bold);
        // The first nine headers become columns, matching the Take(9) on row values in
        // ApplyFilter, and both must stay aligned. The names used below must be among them, or the
        // lookup yields no column and setting FillWeight throws.
        foreach (var header in ReportWriter.Headers.Take(9)) grid.Columns.Add(header, header);
        grid.Columns["Main Framing Required"].FillWeight = 240f;
        grid.Columns["Regulation Highlight"].FillWeight = 150f;
        grid.Columns["Framing Status"].FillWeight = 160f;
        layout.Controls.Add(grid);
        grid.ColumnHeadersHeightSizeMode = DataGridViewColumnHeadersHeightSizeMode.AutoSize;
        grid.ColumnHeadersDefaultCellStyle.WrapMode = DataGridViewTriState.True;
        grid.ColumnHeadersDefaultCellStyle.Padding = new Padding(4, 8, 4, 8);
        // Replaces the 60-pixel button row set above, leaving room for the 38-pixel buttons under
        // the panel's top padding.
        layout.RowStyles[3].Height = 78f;

        var buttons = new FlowLayoutPanel { Dock = DockStyle.Fill, Padding = new Padding(0, 10, 0, 0) };
        AddButton(buttons, "SELECT SHOWN WALLS", () => Select(walls: true));
        AddButton(buttons, "SELECT SHOWN DOORS", () => Select(walls: false));
        AddButton(buttons, "Export XLSX report", () => Export("xlsx"));
        AddButton(buttons, "Export CSV / Excel", () => Export("csv"));
        AddButton(buttons, "Export JSON backup", () => Export("json"));
        AddButton(buttons, StringTable.GetString72(), Close);
        layout.Controls.Add(buttons);

        // Hooked after SelectedIndex is set, so the grid's first fill comes from the explicit call
        // below.
        filter.SelectedIndexChanged += (_, _) => ApplyFilter();
        ApplyFilter();
    }

    private static void AddButton(FlowLayoutPanel panel, string text, Action action)
    {
        // Width is the measured text plus 24 pixels, never below 100: text measuring 150 gives
        // 174.
        var button = new Button { Text = text, Width = Math.Max(100, TextRenderer.MeasureText(text, panel.Font).Width + 24), Height = 38, Padding = new Padding(4) };
        button.Click += (_, _) => action();
        panel.Controls.Add(button);
    }

    private IEnumerable<FrameResult> Shown()
    {
        // Indexes without their own arm, including 1, show all rows. The result is lazy, so each
        // enumeration reads the current selection.
        return rows.Where(filter.SelectedIndex switch
        {
            0 => r => r.Status == StringTable.GetString204() || r.Status == StringTable.GetString213(),
            2 => r => r.Status == StringTable.GetString204(),
            3 => r => r.Status == StringTable.GetString213(),
            4 => r => r.Status == StringTable.GetString211(),
            _ => _ => true
        });
    }

    private void ApplyFilter()
    {
        grid.Rows.Clear();
        foreach (var row in Shown())
        {
            var index = grid.Rows.Add(ReportWriter.Values(row).Take(9).Cast<object>().ToArray());
            // Select reads ids from this object, not from cell text.
            grid.Rows[index].Tag = row;
        }
        // Clears any selection the grid may give its first row, so the buttons act only on rows
        // the user picked.
        grid.ClearSelection();
    }

    public List<long> SelectIds { get; } = new();

    private void Select(bool walls)
    {
        var picked = grid.SelectedRows.Cast<DataGridViewRow>().Select(g => (FrameResult)g.Tag!).ToList();
        SelectIds.Clear();
        // Ids of zero or below are dropped, and several rows on one element give one id.
        SelectIds.AddRange(picked.Select(r => walls ? r.WallId : r.DoorId).Where(id => id > 0).Distinct());
        // The form stays open here, so SelectIds is non-empty only when the form closes with OK.
        if (SelectIds.Count == 0)
        {
            MessageBox.Show(this, StringTable.GetString426() + (walls ? StringTable.GetString428() : StringTable.GetString427()) + StringTable.GetString429(), StringTable.GetString33());
            return;
        }
        DialogResult = DialogResult.OK;
        Close();
    }

    private void Export(string extension)
    {
        // The suggested name embeds the filter text with spaces as underscores, e.g. All_rows,
        // then a table string and the extension.
        using var dialog = new SaveFileDialog
        {
            Filter = extension.ToUpperInvariant() + $" report (*.{extension})|*.{extension}",
            FileName = $"ELVENEX_Door_Framing_{filter.Text.Replace(" ", "_")}{StringTable.GetString346()}{extension}",
            DefaultExt = extension
        };
        if (dialog.ShowDialog(this) != DialogResult.OK) return;
        try
        {
            // The chosen path is passed as is, and the extension argument only shapes the dialog.
            // Write failures are shown below and leave the form open.
            ReportWriter.Export(dialog.FileName, Shown(), project);
            MessageBox.Show(this, $"{StringTable.GetString435()}{Shown().Count()}{StringTable.GetString436()}", StringTable.GetString144());
        }
        catch (Exception ex)
        {
            MessageBox.Show(this, ex.Message, StringTable.GetString437());
        }
    }

    public static void ShowResults(ExternalCommandData data, List<FrameResult> rows)
    {
        var ui = data.Application.ActiveUIDocument;
        // Without an active document nothing is shown.
        if (ui is null) return;
        using var form = new ReportForm(rows, ui.Document.Title);
        form.ShowDialog(new WindowOwner(data.Application.MainWindowHandle));
        // Ids whose elements no longer exist in the document are dropped.
        var ids = form.SelectIds.Select(id => new ElementId(id)).Where(id => ui.Document.GetElement(id) is not null).ToList();
        if (ids.Count > 0)
        {
            ui.Selection.SetElementIds(ids);
            // The selection is already set, so a failure here loses only the zoom and is reported
            // in a dialog.
            try { ui.ShowElements(ids); }
            catch { TaskDialog.Show(StringTable.GetString438(), StringTable.GetString439()); }
        }
    }
}
