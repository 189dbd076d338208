/*
 * Modal Windows Forms dialog that edits one job type's PrintSettings, building its cards through
 * CompanionTheme helpers and filling each control from the settings passed in. Choosing a paper
 * preset writes its millimetres into the width and height boxes, and Reset reloads every control
 * from PrintSettings.DefaultFor. Result starts as the passed-in object and is replaced only when
 * Save parses every text field. On a bad value a warning is shown and DialogResult is set back to
 * None so the form stays open. The ApplyAdjustedLayout flag, fixed by job type at construction, is
 * copied into saved settings and chooses PdfPrintHelper's render path.
 */
using System.Drawing;
using System.Windows.Forms;

namespace LorreTor;

/// <summary>
/// Dialog for configuring print settings before sending a print job.
/// </summary>
public class PrintSettingsDialog : Form
{
    /// <summary>
    /// Set once from the job type and copied into every saved Result; the user cannot change it.
    /// </summary>
    private readonly bool _applyAdjustedLayout;
    private readonly ComboBox _paperPresetCombo;
    private readonly TextBox _widthBox;
    private readonly TextBox _heightBox;
    private readonly ComboBox _orientationCombo;
    private readonly ComboBox _scaleCombo;
    private readonly TextBox _marginTopBox;
    private readonly TextBox _marginBottomBox;
    private readonly TextBox _marginLeftBox;
    private readonly TextBox _marginRightBox;
    private readonly CheckBox _centerHCheck;
    private readonly CheckBox _centerVCheck;

    /// <summary>The user's saved settings; the passed-in settings unless saved.</summary>
    public PrintSettings? Result { get; private set; }

    /// <summary>
    /// Controls are created in the order they are read later; the preset handler must be attached
    /// before SetPaperPreset for the initial selection to fill the boxes.
    /// </summary>
    public PrintSettingsDialog(string jobType, string jobTypeLabel, PrintSettings current)
    {
        // Exact, case-sensitive match, unlike DefaultFor, which lowercases the job type first.
        _applyAdjustedLayout = jobType is "receipt" or "contract";
        // Result keeps the caller's object when the dialog is cancelled or closed without a
        // successful Save.
        Result = current; // default to current

        Text = $"Print settings ({jobTypeLabel})";
        MaximizeBox = false;
        MinimizeBox = false;
        ShowInTaskbar = false;
        StartPosition = FormStartPosition.CenterParent;
        SuspendLayout();
        // The contract form is shorter because its paper preset and size rows are hidden below.
        CompanionTheme.SetUp(
            this,
            new Size(500, jobType == "contract" ? 390 : 486),
            new Size(456, 330)
        );

        // --- Paper size group
        TableLayoutPanel paperPanel = CompanionTheme.Card();
        CompanionTheme.AddRow(paperPanel, CompanionTheme.Heading("Paper and scaling"));

        _paperPresetCombo = CompanionTheme.Dropdown("Paper preset");
        // Presets are added first and "Custom" last, so Custom's index equals PaperPresets.Length,
        // which SetPaperPreset relies on.
        foreach ((string name, _, _) in PaperPresets) _paperPresetCombo.Items.Add(name);
        _paperPresetCombo.Items.Add("Custom");

        // ToString uses the current culture, matching the culture double.TryParse uses in
        // ParseDouble, so displayed values parse back.
        _widthBox = CompanionTheme.Input("Paper width in millimetres", current.WidthMm.ToString());
        _heightBox = CompanionTheme.Input("Paper height in millimetres", current.HeightMm.ToString());
        // Selecting Custom, or clearing the selection, leaves the boxes untouched so hand-typed
        // sizes survive.
        _paperPresetCombo.SelectedIndexChanged += (_, _) =>
        {
            int index = _paperPresetCombo.SelectedIndex;
            if (index < 0 || index >= PaperPresets.Length) return;

            _widthBox.Text = PaperPresets[index].Width.ToString();
            _heightBox.Text = PaperPresets[index].Height.ToString();
        };
        SetPaperPreset(current);

        TableLayoutPanel presetPanel = CompanionTheme.Grid(
            new ColumnStyle(SizeType.Absolute, 105),
            new ColumnStyle(SizeType.Percent, 100));
        CompanionTheme.AddRow(presetPanel, CompanionTheme.Text("Paper size"), _paperPresetCombo);

        TableLayoutPanel sizePanel = CompanionTheme.Grid(
            new ColumnStyle(SizeType.AutoSize), new ColumnStyle(SizeType.Percent, 50),
            new ColumnStyle(SizeType.AutoSize), new ColumnStyle(SizeType.Percent, 50));
        CompanionTheme.AddRow(sizePanel,
            CompanionTheme.Text("Width (mm)"), _widthBox,
            CompanionTheme.Text("Height (mm)"), _heightBox);

        // The size rows are only hidden, so Save still parses the current width and height for
        // contracts.
        if (jobType == "contract")
        {
            CompanionTheme.AddRow(paperPanel, CompanionTheme.Text(
                "A4 requested. Letter is used if A4 is unavailable.",
                CompanionTheme.Muted));
            presetPanel.Visible = false;
            sizePanel.Visible = false;
        }
        else
        {
            CompanionTheme.AddRow(paperPanel, CompanionTheme.Text(
                "A width or height of 0 uses the printer default.",
                CompanionTheme.Muted));
        }

        CompanionTheme.AddRow(paperPanel, presetPanel);
        CompanionTheme.AddRow(paperPanel, sizePanel);

        // --- Orientation and scale group
        TableLayoutPanel orientationPanel = CompanionTheme.Grid(
            new ColumnStyle(SizeType.Absolute, 105),
            new ColumnStyle(SizeType.Percent, 100));

        _orientationCombo = CompanionTheme.Dropdown("Page orientation");
        _orientationCombo.Items.AddRange(["Portrait", "Landscape"]);
        _orientationCombo.SelectedIndex = string.Equals(current.Orientation, "landscape", StringComparison.OrdinalIgnoreCase) ? 1 : 0;
        var orientationLabel = CompanionTheme.Text("Orientation");
        CompanionTheme.AddRow(orientationPanel, orientationLabel, _orientationCombo);

        _scaleCombo = CompanionTheme.Dropdown("Print scale");
        _scaleCombo.Items.AddRange(["Fit to page", "Actual size (100%)", "Shrink only"]);
        // A null ScaleMode selects "Fit to page", mirroring the fit fallback in
        // CalculateAdjustedDrawRectangle.
        _scaleCombo.SelectedIndex = current.ScaleMode?.ToLowerInvariant() switch
        {
            "actual" => 1,
            "shrink" => 2,
            _ => 0,
        };
        CompanionTheme.AddRow(orientationPanel, CompanionTheme.Text("Scale"), _scaleCombo);

        CompanionTheme.AddRow(paperPanel, orientationPanel);

        // --- Margins and centring group
        TableLayoutPanel marginsCenteringPanel = CompanionTheme.Card();
        CompanionTheme.AddRow(marginsCenteringPanel, CompanionTheme.Heading("Margins and alignment"));

        TableLayoutPanel marginsPanel = CompanionTheme.Grid(
            new ColumnStyle(SizeType.Percent, 25), new ColumnStyle(SizeType.Percent, 25),
            new ColumnStyle(SizeType.Percent, 25), new ColumnStyle(SizeType.Percent, 25));
        _marginTopBox = CompanionTheme.Input("Top margin in millimetres", current.MarginTopMm.ToString());
        _marginBottomBox = CompanionTheme.Input("Bottom margin in millimetres", current.MarginBottomMm.ToString());
        _marginLeftBox = CompanionTheme.Input("Left margin in millimetres", current.MarginLeftMm.ToString());
        _marginRightBox = CompanionTheme.Input("Right margin in millimetres", current.MarginRightMm.ToString());

        CompanionTheme.AddRow(marginsPanel,
            CompanionTheme.Text("Top (mm)"), CompanionTheme.Text("Bottom (mm)"),
            CompanionTheme.Text("Left (mm)"), CompanionTheme.Text("Right (mm)"));
        CompanionTheme.AddRow(marginsPanel, _marginTopBox, _marginBottomBox, _marginLeftBox, _marginRightBox);
        CompanionTheme.AddRow(marginsCenteringPanel, marginsPanel);

        _centerHCheck = new CheckBox { Text = "Centre horizontally", AutoSize = true, Checked = current.CenterHorizontal };
        _centerVCheck = new CheckBox { Text = "Centre vertically", AutoSize = true, Checked = current.CenterVertical };
        CompanionTheme.AddRow(marginsCenteringPanel, _centerHCheck);
        CompanionTheme.AddRow(marginsCenteringPanel, _centerVCheck);

        TableLayoutPanel content = CompanionTheme.Stack();
        CompanionTheme.AddRow(content, paperPanel);
        CompanionTheme.AddRow(content, marginsCenteringPanel);

        // --- Button row
        TableLayoutPanel actions = CompanionTheme.Grid(
            new ColumnStyle(SizeType.Percent, 100),
            new ColumnStyle(SizeType.AutoSize),
            new ColumnStyle(SizeType.AutoSize));
        actions.BackColor = CompanionTheme.Surface;
        actions.Padding = new Padding(16, 8, 16, 8);
        Button resetButton = CompanionTheme.Action("Reset to defaults", primary: false);
        resetButton.Anchor = AnchorStyles.Left;
        // Only the controls change; Result stays untouched until Save is pressed.
        resetButton.Click += (_, _) => ResetToDefaults(jobType);
        Button cancelButton = CompanionTheme.Action("Cancel", primary: false);
        // Cancel closes the form without running OnOk, leaving Result as the passed-in settings.
        cancelButton.DialogResult = DialogResult.Cancel;
        cancelButton.Margin = new Padding(0, 2, 8, 2);
        Button okButton = CompanionTheme.Action("Save", primary: true);
        okButton.DialogResult = DialogResult.OK;
        // The button's DialogResult is already OK when Click runs, so OnOk can cancel the close by
        // resetting it.
        okButton.Click += OnOk;
        CompanionTheme.AddRow(actions, resetButton, cancelButton, okButton);

        CompanionTheme.AttachFrame(
            this,
            "Print settings",
            CompanionTheme.Scroller(content),
            actions,
            jobTypeLabel
        );
        // Enter triggers Save and Escape triggers Cancel.
        AcceptButton = okButton;
        CancelButton = cancelButton;
        ResumeLayout(true);
    }

    /// <summary>
    /// Uses exact equality with the preset's whole millimetres: 80 × 0 selects "Receipt 80 mm",
    /// while 80.5 × 0 selects Custom.
    /// </summary>
    private void SetPaperPreset(PrintSettings settings)
    {
        int index = Array.FindIndex(
            PaperPresets,
            preset => preset.Width == settings.WidthMm && preset.Height == settings.HeightMm);
        _paperPresetCombo.SelectedIndex = index >= 0 ? index : PaperPresets.Length;
    }

    /// <summary>
    /// SetPaperPreset already fills the boxes through the change handler when a preset matches; the
    /// explicit writes below also cover a Custom match.
    /// </summary>
    private void ResetToDefaults(string jobType)
    {
        PrintSettings defaults = PrintSettings.DefaultFor(jobType);
        SetPaperPreset(defaults);
        _widthBox.Text = defaults.WidthMm.ToString();
        _heightBox.Text = defaults.HeightMm.ToString();
        _orientationCombo.SelectedIndex = defaults.Orientation.Equals("landscape", StringComparison.OrdinalIgnoreCase) ? 1 : 0;
        _scaleCombo.SelectedIndex = defaults.ScaleMode.ToLowerInvariant() switch
        {
            "actual" => 1,
            "shrink" => 2,
            _ => 0,
        };
        _marginTopBox.Text = defaults.MarginTopMm.ToString();
        _marginBottomBox.Text = defaults.MarginBottomMm.ToString();
        _marginLeftBox.Text = defaults.MarginLeftMm.ToString();
        _marginRightBox.Text = defaults.MarginRightMm.ToString();
        _centerHCheck.Checked = defaults.CenterHorizontal;
        _centerVCheck.Checked = defaults.CenterVertical;
    }

    /// <summary>
    /// Every field is parsed before Result is assigned, so a failure leaves the previous Result
    /// whole rather than partly updated.
    /// </summary>
    private void OnOk(object? sender, EventArgs e)
    {
        try
        {
            Result = new PrintSettings
            {
                ApplyAdjustedLayout = _applyAdjustedLayout,
                WidthMm = ParseDouble(_widthBox.Text),
                HeightMm = ParseDouble(_heightBox.Text),
                Orientation = _orientationCombo.SelectedIndex == 1 ? "landscape" : "portrait",
                ScaleMode = _scaleCombo.SelectedIndex switch { 1 => "actual", 2 => "shrink", _ => "fit" },
                MarginTopMm = ParseDouble(_marginTopBox.Text),
                MarginBottomMm = ParseDouble(_marginBottomBox.Text),
                MarginLeftMm = ParseDouble(_marginLeftBox.Text),
                MarginRightMm = ParseDouble(_marginRightBox.Text),
                CenterHorizontal = _centerHCheck.Checked,
                CenterVertical = _centerVCheck.Checked,
            };
        }
        catch (FormatException)
        {
            // The message's range matches the bounds checked in ParseDouble.
            MessageBox.Show("Enter a size or margin between 0 and 3,276.7 mm.",
                "Invalid value", MessageBoxButtons.OK, MessageBoxIcon.Warning);
            // None keeps the form open so the user can correct the field.
            DialogResult = DialogResult.None;
        }
    }

    /// <summary>
    /// Blank text means 0, i.e. the printer default or no margin; "210" gives 210, while "-1",
    /// "NaN", infinity or anything over 3276.7 throws FormatException.
    /// </summary>
    private static double ParseDouble(string s)
    {
        if (string.IsNullOrWhiteSpace(s)) return 0;
        if (!double.TryParse(s.Trim(), out double v)
            || !double.IsFinite(v)
            || v < 0 || v > 3276.7)
        {
            throw new FormatException();
        }
        return v;
    }

    /// <summary>
    /// Sizes are in millimetres, and a 0 side keeps the printer's default for that side; the order
    /// must match the combo items, because indices are shared.
    /// </summary>
    private static readonly (string Name, int Width, int Height)[] PaperPresets =
    [
        ("Printer default", 0, 0),
        ("A4 (210 × 297 mm)", 210, 297),
        ("A5 (148 × 210 mm)", 148, 210),
        ("Letter (216 × 279 mm)", 216, 279),
        ("Legal (216 × 356 mm)", 216, 356),
        ("Receipt 80 mm (continuous)", 80, 0),
        ("Receipt 58 mm (continuous)", 58, 0),
    ];
}
