/*
 * Collects per-wall framing settings in a grid and hands them back through SelectedFamilyPath and
 * Choices once the dialog closes with OK. The constructor first creates every control at fixed
 * coordinates, fills one grid row per WallRow and wires the edit handlers, then calls BuildLayout,
 * which finds those controls again by their text, clears the form and re-docks them in a resizable
 * table layout. Grid edits flow through CellValueChanged to SuggestType, Recompute and the
 * summary update, while loading another family replaces the catalog field and resets every row's
 * type list. Run checks the ticked rows and turns them into Choice entries keyed by wall id.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Windows.Forms;
using Strings;

namespace ELVENEX.DoorFraming;

/// <summary>User asignment of layers to frame families.</summary>
public sealed class MappingForm : Form
{
    /// <summary>
    /// Single grid shared by the constructor, BuildLayout and the row helpers; cells are looked up
    /// by column name, so the names given in the constructor must match every lookup.
    /// </summary>
    readonly DataGridView grid = new();
    /// <summary>
    /// Depth mode with two fixed entries; Run passes true into Choice when the first entry is
    /// selected and false otherwise.
    /// </summary>
    readonly ComboBox depth = new();
    /// <summary>
    /// Frame types offered in every type cell; replaced as a whole by a successful family load and
    /// read by SuggestType for suggestions and by Run to check the chosen type name.
    /// </summary>
    List<FrameType> catalog;
    /// <summary>Visible layers per host wall.</summary>
    readonly Dictionary<long, Dictionary<string, Layer>> layers = new();
    /// <summary>Path of the catalog FAMILY loaded by the user; starts at platform's Core.FamilyPath.</summary>
    string selectedFamilyPath = Core.FamilyPath;
    /// <summary>
    /// Result map keyed by wall id; emptied and refilled on each Run, so it only reflects the last
    /// attempt.
    /// </summary>
    readonly Dictionary<long, Choice> choices = new();
    /// <summary>
    /// Restyles the dialog after the constructor has created its controls. It must run after them,
    /// because it finds the family label and the buttons by their text and First throws when
    /// nothing matches. Only the found controls, the depth combo and the grid are carried into the
    /// new layout.
    /// </summary>
    void BuildLayout(List<WallRow> walls, bool previewOnly, bool singleMode)
    {
        Control[] controls = Controls.Cast<Control>().ToArray();
        // Found by text prefix, so the label's text must still start with that string when this
        // runs.
        Label family = controls.OfType<Label>().First(x => x.Text.StartsWith(StringTable.GetString278()));
        Button browse = controls.OfType<Button>().First(x => x.Text.StartsWith(StringTable.GetString280()));
        // Located by its constructor text before that text is replaced further down, so this
        // lookup has to come first.
        Button defaults = controls.OfType<Button>().First(x => x.Text == StringTable.GetString281());
        // Either text can match because the constructor labels the cancel button differently in
        // preview mode.
        Button cancel = controls.OfType<Button>().First(x => x.Text == StringTable.GetString302() || x.Text == StringTable.GetString72());
        // FirstOrDefault because preview mode creates no run button; later steps check it for
        // null.
        Button run = controls.OfType<Button>().FirstOrDefault(x => x.Text == StringTable.GetString303());
        // Removes every control from the form; the ones captured above, the depth combo and the
        // grid are re-added inside the table layout below, and the rest no longer appear.
        Controls.Clear();
        // Layout stays suspended until ResumeLayout(true) at the end, so the many docking changes
        // are applied in one pass.
        SuspendLayout();
        AutoScaleMode = AutoScaleMode.Font;
        Text = previewOnly ? StringTable.GetString242() : StringTable.GetString241();
        BackColor = Color.White;
        ForeColor = Color.FromArgb(30, 37, 48);
        Font = new Font(StringTable.GetString68(), 9f);
        // Overrides the fixed dialog border set in the constructor so the window can be resized
        // and maximised.
        FormBorderStyle = FormBorderStyle.Sizable;
        MaximizeBox = true;
        MinimumSize = new Size(1100, 700);
        Size = new Size(1480, 900);
        TableLayoutPanel root = new()
        {
            Dock = DockStyle.Fill,
            ColumnCount = 1,
            RowCount = 5,
            Padding = new Padding(22, 8, 22, 8),
            BackColor = Color.White,
        };
        // Five rows: header, settings cards, grid taking the remaining height, description and
        // footer; rows 0 and 3 are enlarged further down.
        root.RowStyles.Add(new RowStyle(SizeType.Absolute, 136f));
        root.RowStyles.Add(new RowStyle(SizeType.Absolute, 122f));
        root.RowStyles.Add(new RowStyle(SizeType.Percent, 100f));
        root.RowStyles.Add(new RowStyle(SizeType.Absolute, 98f));
        root.RowStyles.Add(new RowStyle(SizeType.Absolute, 88f));
        Controls.Add(root);
        TableLayoutPanel header = new() { Dock = DockStyle.Fill, ColumnCount = 3 };
        header.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 100f));
        header.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100f));
        header.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 190f));
        PictureBox picture = new() { Dock = DockStyle.Fill, SizeMode = PictureBoxSizeMode.Zoom, Margin = new Padding(4, 4, 15, 10) };
        // The header image comes from an embedded resource whose name ends with the given suffix;
        // First throws if the assembly holds no such resource.
        System.Reflection.Assembly resources = typeof(App).Assembly;
        using (Stream stream = resources.GetManifestResourceStream(resources.GetManifestResourceNames().First(x => x.EndsWith(StringTable.GetString495()))))
            using (Image image = Image.FromStream(stream))
            {
                // Copied into a new Bitmap because an image read with Image.FromStream needs its
                // stream kept open, and the stream is disposed when the using block ends.
                picture.Image = new Bitmap(image);
            }
        // The copied bitmap belongs to the picture box and is disposed with it.
        picture.Disposed += (s, d) => picture.Image?.Dispose();
        header.Controls.Add(picture);
        FlowLayoutPanel titles = new() { Dock = DockStyle.Fill, FlowDirection = FlowDirection.TopDown, WrapContents = false, Padding = new Padding(8, 18, 0, 0) };
        titles.Controls.Add(CreateLabel(previewOnly ? StringTable.GetString244() : StringTable.GetString243(), 24f, true));
        titles.Controls.Add(CreateLabel(StringTable.GetString245(), 11f));
        titles.Controls.Add(CreateLabel(StringTable.GetString246(), 9f));
        header.Controls.Add(titles);
        // Door total across all walls, shown in the header counter next to the wall count.
        int doorCount = walls.Sum(x => x.Doors.Count);
        var counter = CreateLabel(doorCount + StringTable.GetString247() + walls.Count + StringTable.GetString248(), 13f, true);
        counter.Dock = DockStyle.Fill;
        counter.TextAlign = ContentAlignment.MiddleCenter;
        counter.BackColor = Color.FromArgb(241, 244, 249);
        header.Controls.Add(counter);
        root.Controls.Add(header, 0, 0);
        TableLayoutPanel settings = new() { Dock = DockStyle.Fill, ColumnCount = 2 };
        settings.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 64f));
        settings.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 36f));

        Panel familyCard = CreateCard(StringTable.GetString249());
        TableLayoutPanel familyTable = new() { Dock = DockStyle.Fill, ColumnCount = 3, RowCount = 2 };
        familyTable.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100f));
        familyTable.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 150f));
        familyTable.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 110f));
        family.Dock = DockStyle.Fill;
        family.AutoSize = false;
        family.TextAlign = ContentAlignment.MiddleLeft;
        familyTable.Controls.Add(family, 0, 0);
        browse.Dock = DockStyle.Fill;
        defaults.Dock = DockStyle.Fill;
        // Renamed only after the lookup above has found it by its old text.
        defaults.Text = StringTable.GetString250();
        familyTable.Controls.Add(browse, 1, 0);
        familyTable.Controls.Add(defaults, 2, 0);
        Label main = CreateLabel(StringTable.GetString251(), 9f);
        familyTable.Controls.Add(main, 0, 1);
        familyTable.SetColumnSpan(main, 3);
        familyCard.Controls.Add(familyTable);
        // The table docks inside the card's padding, below the heading placed in the top padding;
        // BringToFront keeps it above the heading in z-order.
        familyTable.BringToFront();
        settings.Controls.Add(familyCard, 0, 0);
        Panel depthCard = CreateCard(StringTable.GetString252());
        TableLayoutPanel depthTable = new() { Dock = DockStyle.Fill, RowCount = 2, ColumnCount = 1 };
        depth.Dock = DockStyle.Fill;
        depthTable.Controls.Add(depth);
        depthTable.Controls.Add(CreateLabel(StringTable.GetString253(), 9f));
        depthCard.Controls.Add(depthTable);
        depthTable.BringToFront();
        settings.Controls.Add(depthCard, 1, 0);
        root.Controls.Add(settings, 0, 1);
        Panel gridCard = CreateCard(StringTable.GetString254());
        grid.Dock = DockStyle.Fill;
        grid.BorderStyle = BorderStyle.None;
        grid.EnableHeadersVisualStyles = false;
        grid.ColumnHeadersDefaultCellStyle.BackColor = Color.FromArgb(239, 242, 247);
        grid.ColumnHeadersDefaultCellStyle.ForeColor = ForeColor;
        grid.ColumnHeadersDefaultCellStyle.Font = new Font(Font, FontStyle.Bold);
        grid.ColumnHeadersDefaultCellStyle.Padding = new Padding(5, 8, 5, 8);
        grid.DefaultCellStyle.Padding = new Padding(5, 6, 5, 6);
        grid.DefaultCellStyle.SelectionBackColor = Color.FromArgb(222, 234, 255);
        grid.DefaultCellStyle.SelectionForeColor = ForeColor;
        grid.GridColor = Color.FromArgb(222, 226, 233);
        grid.RowTemplate.Height = 40;
        grid.AutoSizeRowsMode = DataGridViewAutoSizeRowsMode.AllCells;
        grid.ColumnHeadersHeightSizeMode = DataGridViewColumnHeadersHeightSizeMode.AutoSize;
        // Switches the constructor's fixed widths to fill mode with weights equal to those widths;
        // the explicit sizing set up further down replaces this with AutoSizeMode None.
        foreach (DataGridViewColumn column in grid.Columns)
        {
            // Minimum is the smaller of the current width and 65, so a narrow column such as the
            // 45-pixel checkbox column keeps its own width as its minimum.
            column.MinimumWidth = Math.Min(column.Width, 65);
            column.AutoSizeMode = DataGridViewAutoSizeColumnMode.Fill;
            column.FillWeight = column.Width;
        }
        grid.Columns[StringTable.GetString255()].HeaderText = StringTable.GetString256();
        gridCard.Controls.Add(grid);
        grid.BringToFront();
        root.Controls.Add(gridCard, 0, 2);

        TableLayoutPanel descriptionPanel = new() { Dock = DockStyle.Fill, ColumnCount = 1, RowCount = 2, Padding = new Padding(8) };
        Button toggle = new Button { Text = StringTable.GetString257(), Dock = DockStyle.Fill, TextAlign = ContentAlignment.MiddleLeft, FlatStyle = FlatStyle.Flat };
        toggle.FlatAppearance.BorderSize = 0;
        Label description = CreateLabel(StringTable.GetString258(), 8f);
        description.Dock = DockStyle.Fill;
        description.AutoSize = false;
        descriptionPanel.Controls.Add(toggle);
        descriptionPanel.Controls.Add(description);
        // Flips the description's visibility and rebuilds the button text from the matching prefix
        // plus a shared suffix; the description's row keeps its height and just shows empty space.
        toggle.Click += (s, d) =>
        {
            description.Visible = !description.Visible;
            toggle.Text = (description.Visible ? StringTable.GetString498() : StringTable.GetString497()) + StringTable.GetString499();
        };
        root.Controls.Add(descriptionPanel, 0, 3);

        TableLayoutPanel footer = new() { Dock = DockStyle.Fill, ColumnCount = 2 };
        footer.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100f));
        footer.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 360f));
        Label summary = CreateLabel(StringTable.GetString73(), 10f, true);
        summary.Dock = DockStyle.Fill;
        summary.AutoSize = false;
        footer.Controls.Add(summary);
        FlowLayoutPanel buttons = new() { Dock = DockStyle.Fill, FlowDirection = FlowDirection.RightToLeft, Padding = new Padding(0, 12, 0, 0) };
        // Absent in preview mode, so the footer then only offers cancel.
        if (run != null)
        {
            run.Text = StringTable.GetString87();
            run.Size = new Size(180, 42);
            run.BackColor = Color.FromArgb(0, 75, 190);
            run.ForeColor = Color.White;
            run.FlatStyle = FlatStyle.Flat;
            run.FlatAppearance.BorderSize = 0;
            buttons.Controls.Add(run);
        }
        cancel.Size = new Size(130, 42);
        buttons.Controls.Add(cancel);
        footer.Controls.Add(buttons);
        root.Controls.Add(footer, 0, 4);
        root.RowStyles[0].Height = 160f;

        // Single mode only swaps texts: the window title, the first two header labels and the run
        // button caption.
        if (singleMode)
        {
            Text = StringTable.GetString259();
            titles.Controls[0].Text = StringTable.GetString260();
            titles.Controls[1].Text = StringTable.GetString261();
            if (run != null) run.Text = StringTable.GetString86();
        }
        // On first show the window shrinks to the screen's working area minus 40 pixels but never
        // below MinimumSize; a 1366×728 area gives 1326×700, because 688 is raised to the 700
        // minimum height.
        Shown += (s, d) =>
        {
            Rectangle area = Screen.FromControl(this).WorkingArea;
            Size = new Size(
                Math.Max(MinimumSize.Width, Math.Min(Width, area.Width - 40)),
                Math.Max(MinimumSize.Height, Math.Min(Height, area.Height - 40)));
        };
        titles.Padding = new Padding(8, 8, 0, 0);
        family.Font = new Font(StringTable.GetString68(), 8.5f);
        // Created outside the control tree, so it is disposed together with the form.
        ToolTip familyTip = new ToolTip();
        Disposed += (s, d) => familyTip.Dispose();

        // Cuts the family label at the first occurrence of the marker string and puts the full
        // text plus a suffix into its tooltip. Setting family.Text raises TextChanged and
        // re-enters this method with the shortened text; that nested call finds no marker and sets
        // a tooltip first, then the outer call overwrites it, so the tooltip keeps the complete
        // value.
        void RefreshFamilyTip()
        {
            string value = family.Text;
            int index = value.IndexOf(StringTable.GetString504(), StringComparison.Ordinal);
            if (index >= 0) family.Text = value.Substring(0, index);
            familyTip.SetToolTip(family, value + StringTable.GetString505());
        }

        // Keeps label and tooltip in step whenever LoadFamily writes a new family name.
        family.TextChanged += (s, d) => RefreshFamilyTip();
        RefreshFamilyTip();

        descriptionPanel.RowStyles.Clear();
        descriptionPanel.RowStyles.Add(new RowStyle(SizeType.Absolute, 28f));
        descriptionPanel.RowStyles.Add(new RowStyle(SizeType.Percent, 100f));
        description.Margin = new Padding(3, 0, 3, 0);
        description.Text = StringTable.GetString262();
        // Replaces the constructor's name text, which includes the id, with the bare wall name and
        // moves the id into the cell tooltip.
        foreach (DataGridViewRow row in grid.Rows)
        {
            WallRow wr = (WallRow)row.Tag;
            row.Cells[StringTable.GetString263()].Value = wr.Name;
            row.Cells[StringTable.GetString263()].ToolTipText = StringTable.GetString264() + wr.Id;
        }

        // Floors for the numeric and gap columns; ResizeColumns never sets a width below them.
        grid.Columns[StringTable.GetString265()].MinimumWidth = 62;
        grid.Columns[StringTable.GetString171()].MinimumWidth = 62;
        grid.Columns[StringTable.GetString266()].MinimumWidth = 62;
        grid.Columns[StringTable.GetString267()].MinimumWidth = 85;
        grid.Columns[StringTable.GetString268()].MinimumWidth = 65;
        grid.Columns[StringTable.GetString265()].HeaderText = StringTable.GetString265();
        grid.Columns[StringTable.GetString269()].HeaderText = StringTable.GetString270();
        grid.Columns[StringTable.GetString267()].HeaderText = StringTable.GetString271();
        grid.Columns[StringTable.GetString255()].MinimumWidth = 110;

        grid.ColumnHeadersDefaultCellStyle.WrapMode = DataGridViewTriState.True;
        root.RowStyles[3].Height = 122f;
        // Base widths in column order, one per column the constructor creates. They add up to
        // 1250, the divisor in ResizeColumns, so at scale 1 the columns fill exactly 1250 pixels.
        // A column added to the grid needs an entry here or ResizeColumns indexes past the array.
        int[] widths = new[] { 50, 200, 60, 60, 60, 220, 180, 80, 60, 170, 110 };
        // Turns off the fill mode set earlier so ResizeColumns alone decides the widths.
        grid.AutoSizeColumnsMode = DataGridViewAutoSizeColumnsMode.None;
        foreach (DataGridViewColumn column in grid.Columns) column.AutoSizeMode = DataGridViewAutoSizeColumnMode.None;
        void ResizeColumns()
        {
            // Scale grows with the grid width but never drops below 1; a client width of 1520
            // gives 1500 / 1250 = 1.2, turning the 200-pixel name column into 240, while any width
            // up to 1270 keeps the base widths.
            double scale = Math.Max(1d, (grid.ClientSize.Width - 20) / 1250d);
            for (int index = 0; index < grid.Columns.Count; index++)
            {
                grid.Columns[index].Width = Math.Max(grid.Columns[index].MinimumWidth, (int)(widths[index] * scale));
            }
        }
        grid.Resize += (s, d) => ResizeColumns();
        ResizeColumns();
        grid.Columns[StringTable.GetString263()].DefaultCellStyle.WrapMode = DataGridViewTriState.True;

        // Second CellValueChanged handler, added after the constructor's. Changes to the status
        // column are ignored because UpdateSummary writes that column itself and would otherwise
        // retrigger this handler without end.
        grid.CellValueChanged += (s, d) =>
        {
            if (d.RowIndex >= 0 && d.ColumnIndex >= 0 && grid.Columns[d.ColumnIndex].Name != StringTable.GetString255()) UpdateSummary();
        };

        // Recomputes every row's status text and colours and the footer totals. A row counts only
        // when it is checked, its layer text is a key in that wall's layer map (the placeholder
        // entry is not) and its type is not a skip entry. Example: five doors in total, with only
        // a checked, valid wall holding 2 of them, give 2 counted and 3 remaining.
        void UpdateSummary()
        {
            int opens = 0;
            foreach (DataGridViewRow row in grid.Rows)
            {
                bool selected = Convert.ToBoolean(row.Cells[StringTable.GetString282()].Value);
                bool skipped = Rules.IsSkipped(Convert.ToString(row.Cells[StringTable.GetString288()].Value));
                bool layerOk = layers[((WallRow)row.Tag).Id].ContainsKey(Convert.ToString(row.Cells[StringTable.GetString286()].Value) ?? StringTable.GetString73()) && !skipped;
                string verdict = selected
                    ? (layerOk ? StringTable.GetString501() : StringTable.GetString500())
                    : StringTable.GetString204();
                row.Cells[StringTable.GetString255()].Value = verdict;
                row.DefaultCellStyle.BackColor = selected ? Color.FromArgb(240, 246, 255) : Color.White;
                row.Cells[StringTable.GetString255()].Style.ForeColor = selected
                    ? (layerOk ? Color.FromArgb(36, 110, 62) : Color.FromArgb(160, 91, 0))
                    : Color.DimGray;
                // Only counted rows add their doors; the footer's second number is the overall
                // door total minus this.
                if (selected && layerOk) opens += ((WallRow)row.Tag).Doors.Count;
            }
            summary.Text = opens + StringTable.GetString502() + (walls.Sum(x => x.Doors.Count) - opens) + StringTable.GetString503();
        }
        // Runs once at build time so the status column and footer start consistent; this also
        // replaces the status texts written by the constructor.
        UpdateSummary();
        ResumeLayout(true);
    }

    /// <summary>
    /// Shared label factory; every label gets the same font family at the given point size.
    /// </summary>
    private static Label CreateLabel(string text, float size, bool bold = false) => new()
    {
        Text = text,
        AutoSize = true,
        Font = new Font(StringTable.GetString68(), size, bold ? FontStyle.Bold : FontStyle.Regular),
        Margin = new Padding(3, 3, 3, 5)
    };

    /// <summary>Section card: visibly distinguishes the three workflow phases.</summary>
    private static Panel CreateCard(string title)
    {
        // Top padding of 38 leaves room for the heading placed at y = 8, so docked content added
        // to the card starts below it.
        Panel card = new()
        {
            Dock = DockStyle.Fill,
            Padding = new Padding(10, 38, 10, 10),
            Margin = new Padding(0, 3, 10, 7),
            BackColor = Color.FromArgb(247, 248, 251)
        };
        Label heading = CreateLabel(title, 11f, true);
        heading.Location = new Point(12, 8);
        card.Controls.Add(heading);
        return card;
    }

    /// <summary>Catalog FAMILY actually chosen by the user.</summary>
    public string SelectedFamilyPath
    {
        // Private setter: only LoadFamily changes it, and only after the new catalog loaded with
        // at least one type.
        get => selectedFamilyPath; private set => selectedFamilyPath = value;
    }
    /// <summary>
    /// Filled by Run; read by the caller after the dialog returns OK.
    /// </summary>
    public Dictionary<long, Choice> Choices => choices;

    /// <summary>
    /// Builds every control at fixed positions, fills one grid row per wall and attaches the edit
    /// handlers, then hands over to BuildLayout. In preview mode no run button is created.
    /// </summary>
    public MappingForm(List<WallRow> walls, List<FrameType> catalog, Autodesk.Revit.ApplicationServices.Application app,
        bool previewOnly = false, bool singleMode = false)
    {
        this.catalog = catalog;
        Text = StringTable.GetString272();
        Size = new Size(1450, 760);
        // Temporary values; BuildLayout later resets border style, size and minimum size.
        MinimumSize = Size;
        StartPosition = FormStartPosition.CenterParent;
        Font = new Font(StringTable.GetString68(), 9f);
        FormBorderStyle = FormBorderStyle.FixedDialog;
        MaximizeBox = false;

        AddLabel(StringTable.GetString273(), 15, 12, 1400, 30);
        AddLabel(StringTable.GetString274(), 15, 43, 1400, 30);

        AddLabel(StringTable.GetString275(), 15, 80, 175, 25);
        depth.SetBounds(195, 76, 370, 28);
        depth.DropDownStyle = ComboBoxStyle.DropDownList;
        depth.Items.AddRange(new object[] { StringTable.GetString276(), StringTable.GetString277() });
        depth.SelectedIndex = 0;
        Controls.Add(depth);

        // Built from the default family path, since SelectedFamilyPath still holds Core.FamilyPath
        // here; BuildLayout later finds this label by its text prefix.
        Label familyLabel = new()
        {
            Text = StringTable.GetString278() + Path.GetFileName(SelectedFamilyPath) + StringTable.GetString279() + Core.CatalogCategory,
            AutoEllipsis = true,
        };
        familyLabel.SetBounds(15, 112, 1080, 28);
        Controls.Add(familyLabel);

        // Loads the frame types of the given family and, on success, swaps the catalog, the stored
        // path and the label text, then resets each row: unchecks it, rebuilds its type list and
        // lets SuggestType suggest a type for the current layer. Any failure, including an
        // empty catalog, is shown in a message box and leaves the previous catalog, path and rows
        // as they were.
        void LoadFamily(string path)
        {
            try
            {
                List<FrameType> loaded = Core.Catalog(app, path);
                // An empty catalog is treated as a failure, so rows never end up with only the
                // placeholder type.
                if (loaded.Count == 0) throw new InvalidOperationException(StringTable.GetString507());
                // State changes only after the load succeeded.
                this.catalog = loaded;
                SelectedFamilyPath = path;
                familyLabel.Text = StringTable.GetString278() + Path.GetFileName(path) + StringTable.GetString279() + Core.CatalogCategory;
                foreach (DataGridViewRow row in grid.Rows)
                {
                    // Unchecking makes the user confirm each wall again against the new catalog.
                    row.Cells[StringTable.GetString282()].Value = false;
                    DataGridViewComboBoxCell typeCell = (DataGridViewComboBoxCell)row.Cells[StringTable.GetString288()];
                    // Value is cleared before the items, so the cell never holds a value missing
                    // from its item list, which a combo box cell reports as a data error.
                    typeCell.Value = null;
                    typeCell.Items.Clear();
                    typeCell.Items.Add(StringTable.GetString297());
                    foreach (FrameType type in this.catalog) typeCell.Items.Add(type.Name);
                    typeCell.Value = StringTable.GetString297();
                    SuggestType(row);
                }
            }
            catch (Exception x)
            {
                MessageBox.Show(this, StringTable.GetString508() + x.Message, StringTable.GetString509());
            }
        }

        Button load = new() { Text = StringTable.GetString280() };
        load.SetBounds(1100, 108, 190, 30);
        load.Click += (s, d) =>
        {
            // A cancelled file dialog leaves everything unchanged.
            using (OpenFileDialog dialog = new() { Filter = StringTable.GetString510() })
            {
                if (dialog.ShowDialog(this) == DialogResult.OK) LoadFamily(dialog.FileName);
            }
        };
        Controls.Add(load);

        Button defaults = new() { Text = StringTable.GetString281() };
        defaults.SetBounds(1300, 108, 110, 30);
        // Reloads the default family through the same path as a user-chosen file.
        defaults.Click += (s, d) => LoadFamily(Core.FamilyPath);
        Controls.Add(defaults);

        grid.SetBounds(15, 148, 1400, 390);
        grid.ColumnHeadersHeightSizeMode = DataGridViewColumnHeadersHeightSizeMode.AutoSize;
        grid.AllowUserToAddRows = false;
        grid.AllowUserToDeleteRows = false;
        grid.RowHeadersVisible = false;
        // EditOnEnter opens combo boxes and checkboxes on the first click.
        grid.EditMode = DataGridViewEditMode.EditOnEnter;
        grid.AutoSizeRowsMode = DataGridViewAutoSizeRowsMode.AllCells;
        grid.BackgroundColor = Color.White;
        grid.SelectionMode = DataGridViewSelectionMode.CellSelect;

        // Column order here matches the widths array in BuildLayout, and every cell lookup uses
        // these names.
        grid.Columns.Add(new DataGridViewCheckBoxColumn { Name = StringTable.GetString282(), HeaderText = StringTable.GetString282(), Width = 45 });
        AddColumn(StringTable.GetString263(), StringTable.GetString283(), 180, true);
        AddColumn(StringTable.GetString265(), StringTable.GetString265(), 45, true);
        AddColumn(StringTable.GetString171(), StringTable.GetString284(), 55, true);
        AddColumn(StringTable.GetString266(), StringTable.GetString285(), 55, true);
        grid.Columns.Add(new DataGridViewComboBoxColumn { Name = StringTable.GetString286(), HeaderText = StringTable.GetString287(), Width = 225 });
        grid.Columns.Add(new DataGridViewComboBoxColumn { Name = StringTable.GetString288(), HeaderText = StringTable.GetString289(), Width = 220 });
        // The gap columns are the only editable text columns; their values feed Recompute and Run
        // through ParseGap.
        AddColumn(StringTable.GetString267(), StringTable.GetString290(), 75, false);
        AddColumn(StringTable.GetString268(), StringTable.GetString291(), 65, false);
        AddColumn(StringTable.GetString269(), StringTable.GetString292(), 185, true);
        grid.Columns[StringTable.GetString269()].DefaultCellStyle.WrapMode = DataGridViewTriState.True;
        AddColumn(StringTable.GetString255(), StringTable.GetString293(), 115, true);

        foreach (WallRow wr in walls)
        {
            DataGridViewRow row = grid.Rows[grid.Rows.Add()];
            row.Tag = wr;
            // Both gaps start at 0, which ParseGap accepts, so each row can be computed at once.
            row.Cells[StringTable.GetString267()].Value = 0;
            row.Cells[StringTable.GetString268()].Value = 0;
            row.Cells[StringTable.GetString282()].Value = false;
            row.Cells[StringTable.GetString263()].Value = wr.Name + StringTable.GetString294() + wr.Id + StringTable.GetString295();
            row.Cells[StringTable.GetString265()].Value = wr.Doors.Count;
            // Revit lengths are in feet; 304.8 converts them to millimetres, rounded to one
            // decimal, so 0.8202 ft shows as 250.0.
            row.Cells[StringTable.GetString171()].Value = Math.Round(wr.Width * 304.8, 1);
            row.Cells[StringTable.GetString266()].Value = Math.Round(wr.Core * 304.8, 1);
            // Only layers whose function matches the given value are offered; if none match, every
            // layer of the wall is offered instead.
            List<Layer> sel = wr.Layers.Where(x => x.Function == StringTable.GetString299()).ToList();
            if (sel.Count == 0) sel = wr.Layers;
            DataGridViewComboBoxCell layerCell = (DataGridViewComboBoxCell)row.Cells[StringTable.GetString286()];
            layerCell.DropDownWidth = 620;
            layerCell.Items.Add(StringTable.GetString296());
            // Maps the displayed layer text back to its Layer; two layers with the same text share
            // one key and the later one wins, while both still appear in the list.
            layers[wr.Id] = new Dictionary<string, Layer>();
            foreach (Layer layer in sel)
            {
                layerCell.Items.Add(layer.ToString());
                layers[wr.Id][layer.ToString()] = layer;
            }
            // Tooltip lists every layer of the wall, including those filtered out of the list.
            layerCell.ToolTipText = string.Join(Environment.NewLine, wr.Layers);
            DataGridViewComboBoxCell typeCell = (DataGridViewComboBoxCell)row.Cells[StringTable.GetString288()];
            typeCell.Items.Add(StringTable.GetString297());
            foreach (FrameType type in catalog) typeCell.Items.Add(type.Name);
            // Placeholders are selected first; the placeholder layer is not a key in the layer
            // map, so such a row cannot pass validation.
            row.Cells[StringTable.GetString286()].Value = StringTable.GetString296();
            row.Cells[StringTable.GetString288()].Value = StringTable.GetString297();
            row.Cells[StringTable.GetString255()].Value = StringTable.GetString298();
            // Preselection happens only when the filter matched exactly one layer, not when the
            // fallback to all layers left a single one.
            if (sel.Count == 1 && sel[0].Function == StringTable.GetString299())
            {
                // A single framed layer is preselected and a catalog type is suggested for it.
                row.Cells[StringTable.GetString286()].Value = sel[0].ToString();
                SuggestType(row);
            }
            // Handlers are attached only after this loop, so writes made here trigger none of the
            // grid's change logic.
            Recompute(row);
        }

        // Runs before the summary handler added in BuildLayout, since handlers run in subscription
        // order.
        grid.CellValueChanged += (s, d) => OnGridCellValueChanged(d);
        // Commits checkbox and combo edits as soon as they become dirty, so CellValueChanged fires
        // on the click or selection rather than when the cell loses focus.
        grid.CurrentCellDirtyStateChanged += (s, d) =>
        {
            if (grid.IsCurrentCellDirty) grid.CommitEdit(DataGridViewDataErrorContexts.Commit);
        };
        Controls.Add(grid);

        AddLabel(walls.Count + StringTable.GetString300(), 15, 545, 1390, 35);
        Label warnings = new()
        {
            Text = StringTable.GetString301(),
            Font = new Font(StringTable.GetString68(), 8f),
            ForeColor = Color.DimGray,
        };
        warnings.SetBounds(15, 580, 1390, 75);
        Controls.Add(warnings);

        // Its DialogResult closes the form as Cancel without extra code, and CancelButton maps
        // Escape to it.
        Button cancel = new() { Text = previewOnly ? StringTable.GetString72() : StringTable.GetString302(), DialogResult = DialogResult.Cancel };
        cancel.SetBounds(1270, 665, 140, 34);
        Controls.Add(cancel);
        CancelButton = cancel;
        if (!previewOnly)
        {
            Button run = new() { Text = StringTable.GetString303() };
            run.SetBounds(1045, 665, 205, 34);
            // Run decides whether the dialog closes; failed checks keep it open.
            run.Click += (s, d) => Run();
            Controls.Add(run);
        }
        // Must come last, because it looks up the controls created above.
        BuildLayout(walls, previewOnly, singleMode);
    }

    private void AddLabel(string text, int left, int top, int width, int height)
    {
        Label label = new() { Text = text };
        label.SetBounds(left, top, width, height);
        Controls.Add(label);
    }
    private void AddColumn(string name, string header, int width, bool readOnly = true)
    {
        grid.Columns.Add(new DataGridViewTextBoxColumn { Name = name, HeaderText = header, Width = width, ReadOnly = readOnly });
    }

    /// <summary>
    /// Sets the type cell to the type Rules.Suggest returns for the selected layer's width in
    /// millimetres, or to the placeholder when the layer is not in the map or nothing is suggested,
    /// and writes a matching status text. Changing the layer therefore discards any type picked by
    /// hand.
    /// </summary>
    void SuggestType(DataGridViewRow row)
    {
        WallRow wr = (WallRow)row.Tag;
        string suggested = null;
        if (layers[wr.Id].TryGetValue(Convert.ToString(row.Cells[StringTable.GetString286()].Value), out Layer layer))
            suggested = Rules.Suggest(layer.Width * 304.8, catalog);
        row.Cells[StringTable.GetString288()].Value = suggested ?? StringTable.GetString297();
        row.Cells[StringTable.GetString255()].Value = suggested == null ? StringTable.GetString305() : StringTable.GetString304();
    }

    /// <summary>
    /// Dispatches committed cell changes by column: a skip type unchecks the row, a new layer
    /// triggers a type suggestion, and a gap change recomputes the openings. The summary handler
    /// added later then rewrites the status column.
    /// </summary>
    void OnGridCellValueChanged(DataGridViewCellEventArgs e)
    {
        if (e.RowIndex >= 0 && e.ColumnIndex == grid.Columns[StringTable.GetString288()].Index)
        {
            DataGridViewRow row = grid.Rows[e.RowIndex];
            // Choosing a skip entry also unchecks the row, which can raise CellValueChanged again
            // for the checkbox column.
            if (Rules.IsSkipped(Convert.ToString(row.Cells[StringTable.GetString288()].Value)))
            {
                row.Cells[StringTable.GetString282()].Value = false;
                row.Cells[StringTable.GetString255()].Value = StringTable.GetString506();
            }
        }
        if (e.RowIndex >= 0 && e.ColumnIndex == grid.Columns[StringTable.GetString286()].Index) SuggestType(grid.Rows[e.RowIndex]);
        if (e.RowIndex >= 0 && (e.ColumnIndex == grid.Columns[StringTable.GetString267()].Index
            || e.ColumnIndex == grid.Columns[StringTable.GetString268()].Index)) Recompute(grid.Rows[e.RowIndex]);
    }

    /// <summary>Computes the rough openings of the wall's doors from the door sizes and the entered gaps.</summary>
    private void Recompute(DataGridViewRow row)
    {
        // Gaps are parsed first; an invalid gap sends the whole row to the outer catch, which puts
        // an error text into the opening cell and sets the row's error text.
        try
        {
            double gapWidth = ParseGap(row, StringTable.GetString267()), gapHeight = ParseGap(row, StringTable.GetString268());
            List<(long Door, double W, double H)> opens = new();
            // Door sizes are read in feet and converted to millimetres so they match the gap units
            // passed to Rules.Opening.
            foreach (Autodesk.Revit.DB.FamilyInstance door in ((WallRow)row.Tag).Doors)
            {
                try
                {
                    (double w, double h) = Rules.Opening(
                        Core.DoorDimension(door, Autodesk.Revit.DB.BuiltInParameter.DOOR_WIDTH, StringTable.GetString171()) * 304.8,
                        Core.DoorDimension(door, Autodesk.Revit.DB.BuiltInParameter.DOOR_HEIGHT, StringTable.GetString172()) * 304.8,
                        gapWidth, gapHeight);
                    // Only doors whose sizes could be read are listed; a door that throws is left
                    // out of both the range and the tooltip, and if all fail the cell shows the
                    // no-opening text.
                    opens.Add((door.Id.Value, w, h));
                }
                catch { }
            }
            // The cell shows the width range and the height range across the listed doors, each
            // built by FormatRange; the tooltip gives one line per door with its id and size.
            grid.Rows[row.Index].Cells[StringTable.GetString269()].Value = opens.Count == 0
                ? StringTable.GetString308()
                : FormatRange(opens.Select(x => x.W)) + StringTable.GetString307() + FormatRange(opens.Select(x => x.H));
            grid.Rows[row.Index].Cells[StringTable.GetString269()].ToolTipText =
                string.Join(Environment.NewLine, opens.Select(x => StringTable.GetString456() + x.Door + StringTable.GetString355() + x.W.ToString(StringTable.GetString148()) + StringTable.GetString307() + x.H.ToString(StringTable.GetString148()) + StringTable.GetString496()));
            // Cleared only on success, so an earlier parse error disappears once both gaps are
            // valid.
            row.ErrorText = StringTable.GetString73();
        }
        catch (Exception x)
        {
            grid.Rows[row.Index].Cells[StringTable.GetString269()].Value = StringTable.GetString309();
            row.ErrorText = x.Message;
        }
    }

    /// <summary>
    /// Turns checked rows into Choice entries and closes with OK. Unchecked rows and rows with a
    /// skip type are passed over; a row with an unmapped layer, a type missing from the current
    /// catalog or an invalid gap shows a message and returns with the dialog still open, leaving
    /// entries from earlier rows in Choices until the next attempt clears them.
    /// </summary>
    private void Run()
    {
        // Commits an edit still in progress so its value is read below.
        grid.EndEdit();
        Choices.Clear();
        foreach (DataGridViewRow row in grid.Rows)
        {
            if (!Convert.ToBoolean(row.Cells[StringTable.GetString282()].Value)) continue;
            WallRow wr = (WallRow)row.Tag;
            string type = Convert.ToString(row.Cells[StringTable.GetString288()].Value);
            if (Rules.IsSkipped(type)) continue; // explicit bypass, not 'no catalog found'
            // The type must still exist in the catalog, which matters after a family reload
            // replaced it.
            if (!layers[wr.Id].TryGetValue(Convert.ToString(row.Cells[StringTable.GetString286()].Value), out Layer layer)
                || !catalog.Any(t => t.Name == type))
            { MessageBox.Show(this, StringTable.GetString310(), StringTable.GetString33()); return; }
            try
            {
                // The layer is passed by its Index, and the depth mode as a boolean taken from the
                // combo's first entry.
                Choices[wr.Id] = new Choice(layer.Index, type,
                    depth.SelectedIndex == 0,
                    ParseGap(row, StringTable.GetString267()), ParseGap(row, StringTable.GetString268()));
            }
            catch (Exception x) { MessageBox.Show(this, x.Message, StringTable.GetString311()); return; }
        }
        // The OK result tells the caller that SelectedFamilyPath and Choices are ready to read.
        DialogResult = DialogResult.OK;
        Close();
    }

    /// <summary>
    /// Parses a gap cell with the current culture's number format; NumberStyles.Float allows a
    /// sign, a decimal point and an exponent but no group separators. NaN, infinities and negatives
    /// raise an ArgumentException that Recompute and Run show to the user, while zero is accepted.
    /// </summary>
    private static double ParseGap(DataGridViewRow row, string col)
    {
        double value;
        if (!double.TryParse(
            Convert.ToString(row.Cells[col].Value),
            System.Globalization.NumberStyles.Float,
            System.Globalization.CultureInfo.CurrentCulture,
            out value) || !double.IsFinite(value) || value < 0)
            throw new ArgumentException(StringTable.GetString306());
        return value;
    }

    /// <summary>
    /// Returns one formatted value when all values are equal, otherwise the minimum and maximum
    /// joined by the separator, so 800 and 1000 give 800, the separator, then 1000. The input must
    /// not be empty, because Min throws on an empty array; Recompute only calls it with at least
    /// one opening.
    /// </summary>
    internal static string FormatRange(IEnumerable<double> values)
    {
        double[] array = values.ToArray();
        return array.Min() == array.Max() ? array.Min().ToString(StringTable.GetString148()) : array.Min().ToString(StringTable.GetString148()) + StringTable.GetString312() + array.Max().ToString(StringTable.GetString148());
    }
}
