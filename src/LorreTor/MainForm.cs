/*
 * Builds and runs the settings window for a desktop companion app that routes print jobs to chosen
 * printers, kicks a cash drawer, and hosts a local API. The constructor lays out three cards
 * (printers, cash drawer, connection) plus a bottom status bar, then loads printers and presets.
 * If the config asks for it, it also starts the API server and registers the global F10 hotkey.
 * The API server reports back through OnApiAction and OnContractPrintNotice. These marshal onto
 * the UI thread, update the status label, and fill a failed-contract list or a single pending
 * notice, which the tray icon and menu then surface. Closing the window only hides it to the tray;
 * only ExitApp ends the process.
 */
using System.Drawing.Printing;
using System.Runtime.InteropServices;

namespace LorreTor;

public class MainForm : Form
{
    // ---- Global hotkey plumbing: F10 opens the drawer anywhere on the PC ----
    private const int HOTKEY_ID = 0x238C;
    /// <summary>
    /// Windows message code for a registered hotkey press; WndProc compares against it together
    /// with HOTKEY_ID.
    /// </summary>
    private const int WM_HOTKEY = 0x0312;
    /// <summary>
    /// Virtual-key code for F10, registered with no modifier keys.
    /// </summary>
    private const uint VK_F10 = 0x79;

    [DllImport("user32.dll")] private static extern bool RegisterHotKey(IntPtr hWnd, int id, uint fsModifiers, uint vk);
    [DllImport("user32.dll")] private static extern bool UnregisterHotKey(IntPtr hWnd, int id);

    // ---- UI ----
    private readonly ComboBox _printerCombo;
    private readonly ComboBox _presetCombo;
    private readonly System.Windows.Forms.ToolTip _details = new();
    /// <summary>
    /// Failed contracts awaiting a save, newest first because OnContractPrintNotice inserts at
    /// index 0.
    /// </summary>
    private readonly List<FailedContract> _failedContracts = new();
    private readonly TextBox _kickSequenceBox;
    private readonly Button _openTillButton;
    private readonly Button _saveButton;
    private readonly Button _failedContractsButton;
    private readonly Button _refreshButton;
    private readonly Label _statusLabel;
    private System.Windows.Forms.Timer? _statusTimer;
    private readonly Label _previewLabel;
    private readonly CheckBox _apiEnabledCheck;
    private readonly TextBox _apiPortBox;
    private readonly Label _apiStatusLabel;
    private readonly Label _apiUrlLabel;
    private readonly ComboBox _receiptPrinterCombo;
    private readonly ComboBox _contractPrinterCombo;
    private readonly ComboBox _stockLabelPrinterCombo;
    private readonly ComboBox _jewelLabelPrinterCombo;
    private readonly ComboBox _reportsPrinterCombo;
    private readonly NotifyIcon _trayIcon;
    private readonly ContextMenuStrip _trayMenu;
    private readonly ToolStripMenuItem _failedContractsMenu;
    private readonly ToolStripMenuItem _contractNoticeMenu;
    /// <summary>
    /// Text of the most recent notice that carries no PDF. Each new notice overwrites it, and
    /// ViewContractNotice clears it once the user has read it.
    /// </summary>
    private string? _lastContractNotice;
    private FailedContractsWindow? _failedContractsWindow;
    /// <summary>
    /// Running counter that gives each failed contract a number. It is used in the suggested file
    /// name and never reset while the process runs.
    /// </summary>
    private int _failedContractNumber;

    // Hotkey checkbox
    private readonly CheckBox _hotkeyCheck;
    /// <summary>
    /// Tracks whether RegisterHotKey succeeded, so register and unregister are each done at most
    /// once in a row.
    /// </summary>
    private bool _hotkeyRegistered;

    // Cash drawer controls
    private readonly CheckBox _cashDrawerEnabledCheck;
    private readonly TableLayoutPanel _drawerOptions;

    // ---- State ----
    private AppConfig _config;
    private ApiServer? _apiServer;
    private LabelDesignerView? _labelDesigner;
    /// <summary>
    /// The frame AttachFrame builds; it is hidden while the label designer fills the window.
    /// </summary>
    private Control? _settingsFrame;
    /// <summary>
    /// Window bounds saved just before the label designer enlarges the window, restored by
    /// BackToSettings.
    /// </summary>
    private Rectangle _settingsBounds;
    /// <summary>
    /// Set while LoadPresetSelection changes the combo index in code, so OnPresetChanged does not
    /// treat that as a user pick.
    /// </summary>
    private bool _suppressPresetChange;
    /// <summary>
    /// When true, the first request to show the form is turned into a hidden start; SetVisibleCore
    /// clears it after one use.
    /// </summary>
    private bool _startHidden;

    /// <summary>
    /// Public entry point: loads the saved config and delegates to the internal constructor.
    /// </summary>
    public MainForm(bool startInTray = false) : this(AppConfig.Load(), startInTray) { }
    internal MainForm(AppConfig config, bool startInTray = false)
    {
        _startHidden = startInTray;
        _config = config;
        Text = "BrareVan Companion v1.2.6";
        StartPosition = FormStartPosition.CenterScreen;
        SuspendLayout();
        // Layout is suspended while the control tree is built and resumed after the initial data
        // loads, so the window lays out once.
        CompanionTheme.SetUp(this, new Size(620, 565), new Size(520, 410));

        var printerCard = CompanionTheme.Card();
        var printerHeader = CompanionTheme.Grid(new ColumnStyle(SizeType.Percent, 100), new ColumnStyle());
        _refreshButton = CompanionTheme.Action("Refresh printers", false);
        _refreshButton.Click += (_, _) => LoadPrinters();
        CompanionTheme.AddRow(printerHeader, CompanionTheme.Heading("Printers"), _refreshButton);
        CompanionTheme.AddRow(printerCard, printerHeader);
        var routes = CompanionTheme.Grid(new ColumnStyle(SizeType.Absolute, 116), new ColumnStyle(SizeType.Percent, 100), new ColumnStyle());
        _receiptPrinterCombo = CompanionTheme.Dropdown("Receipt printer");
        _contractPrinterCombo = CompanionTheme.Dropdown("Contract printer");
        _stockLabelPrinterCombo = CompanionTheme.Dropdown("Stock label printer");
        _jewelLabelPrinterCombo = CompanionTheme.Dropdown("Jewellery label printer");
        _reportsPrinterCombo = CompanionTheme.Dropdown("Report printer");
        AddRoute(routes, "Receipts", "receipt", _receiptPrinterCombo);
        AddRoute(routes, "Contracts", "contract", _contractPrinterCombo);
        AddRoute(routes, "Stock labels", "stocklabel", _stockLabelPrinterCombo);
        var labelDesignerButton = CompanionTheme.Action("Label Designer", false);
        labelDesignerButton.Click += async (_, _) => await OpenLabelDesigner();
        // Adds a row holding only the designer button, in the third column, so it sits under the
        // stock-label route and above the jewellery route.
        routes.RowCount++; routes.RowStyles.Add(new RowStyle(SizeType.AutoSize));
        routes.Controls.Add(labelDesignerButton, 2, routes.RowCount - 1);
        AddRoute(routes, "Jewellery labels", "jewellabel", _jewelLabelPrinterCombo);
        AddRoute(routes, "Reports", "report", _reportsPrinterCombo);
        CompanionTheme.AddRow(printerCard, routes);

        var drawerCard = CompanionTheme.Card();
        var drawerHeader = CompanionTheme.Grid(new ColumnStyle(SizeType.Percent, 100), new ColumnStyle());
        _cashDrawerEnabledCheck = new CheckBox
        {
            Text = "Enable cash drawer",
            AutoSize = true,
            Checked = _config.CashDrawerEnabled
        };
        _cashDrawerEnabledCheck.CheckedChanged += OnCashDrawerEnabledChanged;
        CompanionTheme.AddRow(drawerHeader, CompanionTheme.Heading("Cash drawer"), _cashDrawerEnabledCheck);
        CompanionTheme.AddRow(drawerCard, drawerHeader);
        _drawerOptions = CompanionTheme.Stack();
        var printerRow = CompanionTheme.Grid(new ColumnStyle(SizeType.Absolute, 116), new ColumnStyle(SizeType.Percent, 100), new ColumnStyle());
        _printerCombo = CompanionTheme.Dropdown("Printer connected to the cash drawer");
        _openTillButton = CompanionTheme.Action("Open drawer", false);
        _openTillButton.Click += OnOpenTill;
        CompanionTheme.AddRow(printerRow, CompanionTheme.Text("Drawer printer"), _printerCombo, _openTillButton);
        CompanionTheme.AddRow(_drawerOptions, printerRow);

        var drawerDetails = CompanionTheme.Stack();
        drawerDetails.Margin = new Padding(0, 5, 0, 0);
        var advanced = new LinkLabel
        {
            Text = "Show drawer settings",
            AutoSize = true,
            Anchor = AnchorStyles.Left,
            Margin = new Padding(0, 5, 0, 2),
            LinkColor = CompanionTheme.Accent,
            ActiveLinkColor = CompanionTheme.Ink,
            VisitedLinkColor = CompanionTheme.Accent
        };
        advanced.LinkClicked += (_, _) =>
        {
            drawerDetails.Visible = !drawerDetails.Visible;
            advanced.Text = drawerDetails.Visible ? "Hide drawer settings" : "Show drawer settings";
        };
        CompanionTheme.AddRow(_drawerOptions, advanced);
        var presetRow = CompanionTheme.Grid(new ColumnStyle(SizeType.Absolute, 116), new ColumnStyle(SizeType.Percent, 100));
        _presetCombo = CompanionTheme.Dropdown("Drawer preset");
        // Combo entries follow the enumeration order of AppConfig.Presets. LoadPresetSelection and
        // OnPresetChanged rely on that order to map an index back to a preset key.
        foreach (var kv in AppConfig.Presets) _presetCombo.Items.Add(kv.Value.Name);
        _presetCombo.SelectedIndexChanged += OnPresetChanged;
        _kickSequenceBox = CompanionTheme.Input("Kick sequence", _config.KickSequence);
        _kickSequenceBox.TextChanged += OnSequenceTextChanged;
        _details.SetToolTip(_kickSequenceBox, "Accepts hex (1B 70), escaped hex (\\x1B\\x70), decimal (27,112), 0x and &h.");
        CompanionTheme.AddRow(presetRow, CompanionTheme.Text("Kick preset"), _presetCombo);
        CompanionTheme.AddRow(presetRow, CompanionTheme.Text("Kick sequence"), _kickSequenceBox);
        CompanionTheme.AddRow(drawerDetails, presetRow);
        _previewLabel = CompanionTheme.Text("", CompanionTheme.Muted);
        _previewLabel.AutoSize = false;
        _previewLabel.Height = 24;
        _previewLabel.AutoEllipsis = true;
        _previewLabel.Dock = DockStyle.Top;
        CompanionTheme.AddRow(drawerDetails, _previewLabel);
        _hotkeyCheck = new CheckBox
        {
            Text = "Use F10 to open the drawer",
            AutoSize = true,
            Checked = _config.HotkeyEnabled
        };
        _hotkeyCheck.CheckedChanged += OnHotkeyEnabledChanged;
        CompanionTheme.AddRow(drawerDetails, _hotkeyCheck);
        CompanionTheme.AddRow(_drawerOptions, drawerDetails);
        // The advanced drawer settings start collapsed; the link above toggles them and swaps its
        // own text.
        drawerDetails.Visible = false;
        CompanionTheme.AddRow(drawerCard, _drawerOptions);

        var apiCard = CompanionTheme.Card();
        var apiHeader = CompanionTheme.Grid(new ColumnStyle(SizeType.Percent, 100), new ColumnStyle());
        _apiStatusLabel = CompanionTheme.Text("Stopped", CompanionTheme.Muted);
        _apiStatusLabel.Anchor = AnchorStyles.Right;
        CompanionTheme.AddRow(apiHeader, CompanionTheme.Heading("Connection"), _apiStatusLabel);
        CompanionTheme.AddRow(apiCard, apiHeader);
        var apiRow = CompanionTheme.Grid(new ColumnStyle(SizeType.Percent, 100), new ColumnStyle(), new ColumnStyle(SizeType.Absolute, 76));
        _apiEnabledCheck = new CheckBox { Text = "Enable local API", AutoSize = true, Checked = _config.ApiEnabled };
        _apiEnabledCheck.CheckedChanged += OnApiEnabledChanged;
        _apiPortBox = CompanionTheme.Input("Local API port", _config.ApiPort.ToString());
        // Five characters is enough for the largest valid port, 65535. Range checks happen where
        // the text is parsed.
        _apiPortBox.MaxLength = 5;
        _apiPortBox.Margin = new Padding(0, 4, 0, 4);
        CompanionTheme.AddRow(apiRow, _apiEnabledCheck, CompanionTheme.Text("Port"), _apiPortBox);
        CompanionTheme.AddRow(apiCard, apiRow);
        _apiUrlLabel = CompanionTheme.Text($"Local address  http://localhost:{_config.ApiPort}", CompanionTheme.Muted);
        _apiUrlLabel.AutoSize = false;
        _apiUrlLabel.AutoEllipsis = true;
        _apiUrlLabel.Height = 22;
        _apiUrlLabel.Dock = DockStyle.Top;
        CompanionTheme.AddRow(apiCard, _apiUrlLabel);

        var content = CompanionTheme.Stack();
        CompanionTheme.AddRow(content, printerCard);
        CompanionTheme.AddRow(content, drawerCard);
        CompanionTheme.AddRow(content, apiCard);

        // Bottom action bar
        var bottomBar = CompanionTheme.Grid(new ColumnStyle(SizeType.Percent, 100), new ColumnStyle(), new ColumnStyle());
        bottomBar.BackColor = CompanionTheme.Surface;
        bottomBar.Padding = new Padding(16, 8, 16, 8);

        _statusLabel = CompanionTheme.Text("", CompanionTheme.Muted);
        _statusLabel.AutoSize = false;
        _statusLabel.AutoEllipsis = true;
        _statusLabel.TextAlign = ContentAlignment.MiddleLeft;
        _statusLabel.Height = 38;
        _statusLabel.Dock = DockStyle.Fill;
        _statusLabel.Margin = new Padding(0, 0, 12, 0);

        _saveButton = CompanionTheme.Action("Save configuration", true);
        _saveButton.Click += OnSaveConfig;

        _failedContractsButton = CompanionTheme.Action("Failed contracts", false);
        _failedContractsButton.Margin = new Padding(0, 2, 8, 2);
        _failedContractsButton.Visible = false;
        _failedContractsButton.Click += (_, _) => ShowFailedContracts();

        CompanionTheme.AddRow(bottomBar, _statusLabel, _failedContractsButton, _saveButton);

        // AttachFrame wraps the scrollable content and bottom bar. Controls[0] is taken as that
        // frame so the label designer can be swapped in for it later.
        CompanionTheme.AttachFrame(this, "BrareVan Companion", CompanionTheme.Scroller(content), bottomBar, "v1.2.6");
        _settingsFrame = Controls[0];
        var embeddedIcon = LoadEmbeddedIcon();
        if (embeddedIcon is not null) Icon = embeddedIcon;

        _trayMenu = new ContextMenuStrip();
        _trayMenu.Items.Add("Open BrareVan Companion", null, (_, _) => ShowFromTray());
        _trayMenu.Items.Add("Open Drawer", null, (_, _) => OnOpenTill(null, EventArgs.Empty));
        // Failed-contract and warning items stay hidden until there is something to show;
        // RefreshFailedContracts and OnContractPrintNotice make them available.
        _failedContractsMenu = new ToolStripMenuItem("Failed contracts") { Available = false };
        _failedContractsMenu.Click += (_, _) => ShowFailedContracts();
        _contractNoticeMenu = new ToolStripMenuItem("Last contract warning") { Available = false };
        _contractNoticeMenu.Click += (_, _) => ViewContractNotice();
        _trayMenu.Items.Add(_failedContractsMenu);
        _trayMenu.Items.Add(_contractNoticeMenu);
        _trayMenu.Items.Add("-");
        _trayMenu.Items.Add("Exit", null, (_, _) => ExitApp());

        _trayIcon = new NotifyIcon
        {
            Text = "BrareVan Companion",
            Icon = embeddedIcon ?? SystemIcons.Application,
            ContextMenuStrip = _trayMenu,
            Visible = startInTray
        };
        _trayIcon.DoubleClick += (_, _) => ShowFromTray();
        // Clicking a balloon opens the failed-contract window if any jobs are pending, otherwise
        // the last notice.
        _trayIcon.BalloonTipClicked += (_, _) => OpenFromNotification();

        // Printers load before the preset and preview so the combos have items before anything
        // reads them. UpdateCashDrawerVisibility then hides the drawer options when the drawer is
        // off.
        LoadPrinters();
        LoadPresetSelection();
        UpdatePreview();
        UpdateCashDrawerVisibility();

        ResumeLayout();

        // The returned task is not awaited; startup failures land in the connection card through
        // StartApiServer's own catch.
        if (_config.ApiEnabled) StartApiServer();
        // The hotkey needs both flags, matching the rule in OnCashDrawerEnabledChanged.
        if (_config.HotkeyEnabled && _config.CashDrawerEnabled) RegisterF10Hotkey();
    }

    // ------------------------------------------------------------------ tray

    protected override void OnFormClosing(FormClosingEventArgs e)
    {
        // Only a user close is turned into hide-to-tray; other close reasons, such as system
        // shutdown, go through unchanged.
        if (e.CloseReason == CloseReason.UserClosing)
        {
            e.Cancel = true;
            Hide();
            _trayIcon.Visible = true;
            // The "still running" balloon is skipped when a contract alert is pending, so it does
            // not replace that more urgent message.
            if (_failedContracts.Count == 0 && !_contractNoticeMenu.Available)
                _trayIcon.ShowBalloonTip(2000, "BrareVan Companion",
                    "BrareVan Companion is still running. Click this notification to open it.", ToolTipIcon.Info);
        }
        base.OnFormClosing(e);
    }

    protected override void SetVisibleCore(bool value)
    {
        // For a tray start, the first Show becomes a hidden start. The handle is still created so
        // the hotkey, BeginInvoke and the API marshalling have a window to target.
        if (_startHidden && value)
        {
            _startHidden = false;
            if (!IsHandleCreated) CreateHandle();
            value = false;
        }
        base.SetVisibleCore(value);
    }

    internal void ShowFromTray()
    {
        Show();
        WindowState = FormWindowState.Normal;
        BringToFront();
        Activate();
        // Once the form is visible, this hides the tray icon again unless a failed contract or
        // notice is pending.
        UpdateContractTrayVisibility();
    }

    private void ExitApp()
    {
        UnregisterF10Hotkey();
        _trayIcon.Visible = false;
        _trayIcon.Dispose();
        // Ends the process directly instead of closing the form, so OnFormClosing never turns the
        // exit into a hide.
        Environment.Exit(0);
    }

    /// <summary>
    /// Adds one label, combo and settings-button row. jobType is the key OpenPrintSettings switches
    /// on.
    /// </summary>
    private void AddRoute(TableLayoutPanel routes, string title, string jobType, ComboBox selector)
    {
        var button = CompanionTheme.Action("Print settings", false);
        button.AccessibleName = $"Print settings for {title.ToLowerInvariant()}";
        button.Click += (_, _) => OpenPrintSettings(jobType, title);
        CompanionTheme.AddRow(routes, CompanionTheme.Text(title), selector, button);
    }

    private void OpenPrintSettings(string jobType, string displayLabel)
    {
        // Opens the dialog with the current settings for this job type. On OK it stores dlg.Result
        // in the matching config property and saves the whole config at once, separately from the
        // Save button.
        var current = _config.GetSettingsForJobType(jobType);
        using var dlg = new PrintSettingsDialog(jobType, displayLabel, current);
        if (dlg.ShowDialog(this) != DialogResult.OK) return;

        // The keys match those passed by AddRoute. An unknown key changes nothing but still
        // triggers a save.
        switch (jobType.ToLowerInvariant())
        {
            case "receipt": _config.ReceiptSettings = dlg.Result; break;
            case "contract": _config.ContractSettings = dlg.Result; break;
            case "stocklabel": _config.StockLabelSettings = dlg.Result; break;
            case "jewellabel": _config.JewelLabelSettings = dlg.Result; break;
            case "report": _config.ReportsSettings = dlg.Result; break;
        }
        try
        {
            _config.Save();
            SetStatus($"✔ {displayLabel} print settings saved", Color.ForestGreen);
        }
        catch (Exception ex) { SetStatus($"⚠ Save failed: {ex.Message}", Color.OrangeRed); }
    }

    /// <summary>
    /// Reads the icon embedded in the assembly. It returns null when the resource is missing or
    /// cannot be read, and callers then keep the default icon.
    /// </summary>
    private static Icon? LoadEmbeddedIcon()
    {
        try
        {
            var stream = System.Reflection.Assembly.GetExecutingAssembly()
                .GetManifestResourceStream("LorreTor.brarevan-companion.ico");
            return stream is null ? null : new Icon(stream);
        }
        catch { return null; }
    }

    // ------------------------------------------------------------------ global F10

    protected override void WndProc(ref Message m)
    {
        // The hotkey id arrives in WParam; any other hotkey or message goes straight to the base
        // handler.
        if (m.Msg == WM_HOTKEY && m.WParam.ToInt32() == HOTKEY_ID)
            OnOpenTill(null, EventArgs.Empty);

        base.WndProc(ref m);
    }

    private void RegisterF10Hotkey()
    {
        if (_hotkeyRegistered) return;
        if (!RegisterHotKey(Handle, HOTKEY_ID, 0, VK_F10))
        {
            // Another app already owns F10. Not fatal — the on-screen button still works.
            SetStatus("⚠ F10 hotkey failed (in use?)", Color.OrangeRed);
            // Unchecking fires OnHotkeyEnabledChanged, which saves HotkeyEnabled as false into the
            // config. Its unregister call does nothing because the flag was never set.
            _hotkeyCheck.Checked = false;
            return;
        }
        _hotkeyRegistered = true;
    }

    private void UnregisterF10Hotkey()
    {
        if (!_hotkeyRegistered) return;
        UnregisterHotKey(Handle, HOTKEY_ID);
        _hotkeyRegistered = false;
    }

    private void OnHotkeyEnabledChanged(object? sender, EventArgs e)
    {
        // Only the in-memory config changes here; it reaches disk on the next save.
        _config.HotkeyEnabled = _hotkeyCheck.Checked;
        if (_hotkeyCheck.Checked) RegisterF10Hotkey();
        else UnregisterF10Hotkey();
    }

    private void OnCashDrawerEnabledChanged(object? sender, EventArgs e)
    {
        _config.CashDrawerEnabled = _cashDrawerEnabledCheck.Checked;
        UpdateCashDrawerVisibility();

        // Turning the drawer off releases F10 but leaves the hotkey box checked. Turning the
        // drawer back on with that box still checked registers it again.
        if (!_cashDrawerEnabledCheck.Checked && _hotkeyRegistered)
        {
            UnregisterF10Hotkey();
        }
        else if (_cashDrawerEnabledCheck.Checked && _hotkeyCheck.Checked && !_hotkeyRegistered)
        {
            RegisterF10Hotkey();
        }
    }

    private void UpdateCashDrawerVisibility()
    {
        _drawerOptions.Visible = _cashDrawerEnabledCheck.Checked;
    }

    /// <summary>
    /// Opens the label designer in place of the settings frame and enlarges the window. The
    /// designer is created once and reused on later opens.
    /// </summary>
    private async Task OpenLabelDesigner()
    {
        // Create the designer on demand; this settings window resumes when it closes.
        if (_labelDesigner is null)
        {
            // The URL callback is evaluated by the designer. It returns null when the API server
            // is absent or not running, and otherwise points at the designer path on the server's
            // current port.
            _labelDesigner = new LabelDesignerView(BackToSettings, () =>
                _apiServer is null || !_apiServer.IsRunning
                    ? null
                    : new Uri($"http://localhost:{_apiServer.Port}/label-designer/"));
            Controls.Add(_labelDesigner);
        }
        _settingsBounds = Bounds;
        _settingsFrame!.Hide();
        _labelDesigner.Show();
        _labelDesigner.BringToFront();
        // Resizing only applies in the normal window state. For example, on a 1920×1040 working
        // area at 100% scale, a 620×565 window becomes 1080×740. Left and Top are then clamped so
        // the enlarged window stays fully on screen.
        if (WindowState == FormWindowState.Normal)
        {
            var area = Screen.FromControl(this).WorkingArea;
            var width = Math.Min(area.Width, Math.Max(Width, LogicalToDeviceUnits(1080)));
            var height = Math.Min(area.Height, Math.Max(Height, LogicalToDeviceUnits(740)));
            Bounds = new Rectangle(
                Math.Clamp(Left, area.Left, area.Right - width),
                Math.Clamp(Top, area.Top, area.Bottom - height), width, height);
        }
        await _labelDesigner.OpenAsync();
    }

    /// <summary>
    /// Called by the designer to return. The saved bounds are restored only in the normal state,
    /// matching the condition under which OpenLabelDesigner resized.
    /// </summary>
    private void BackToSettings()
    {
        _labelDesigner?.Hide();
        _settingsFrame!.Show();
        if (WindowState == FormWindowState.Normal)
            Bounds = _settingsBounds;
    }

    // ------------------------------------------------------------------ API server

    private async Task StartApiServer()
    {
        try
        {
            // The port box is read first. Text that does not parse or lies outside 1–65535 leaves
            // the saved port as it was.
            if (int.TryParse(_apiPortBox.Text, out var p) && p is > 0 and < 65536)
                _config.ApiPort = p;

            _ = Handle;  // make sure the window is realised before API traffic marshals to it
            _apiServer = new ApiServer(
                _config,
                OnApiAction,
                OnContractPrintNotice);
            await _apiServer.StartAsync();
            UpdateApiStatus(running: true);
        }
        catch (Exception ex)
        {
            // On failure, the connection card shows the exception message in place of the address,
            // with a tooltip for text too long for the label.
            _apiStatusLabel.Text = "Couldn't start";
            _apiStatusLabel.ForeColor = Color.Red;
            _apiUrlLabel.Text = ex.Message;
            _apiUrlLabel.Visible = true;
            _details.SetToolTip(_apiUrlLabel, ex.Message);
        }
    }

    private async Task StopApiServer()
    {
        // After StopAsync the reference is cleared. OnSaveConfig uses a null server to mean "not
        // running, no restart needed".
        if (_apiServer is not null) { await _apiServer.StopAsync(); _apiServer = null; }
        UpdateApiStatus(running: false);
    }

    private void UpdateApiStatus(bool running)
    {
        if (running)
        {
            _apiStatusLabel.Text = "Listening";
            _apiStatusLabel.ForeColor = CompanionTheme.Accent;
            _apiUrlLabel.Text = $"Local address  http://localhost:{_config.ApiPort}";
            _apiUrlLabel.Visible = true;
            _details.SetToolTip(_apiUrlLabel, _apiUrlLabel.Text);
        }
        else
        {
            _apiStatusLabel.Text = "Stopped";
            _apiStatusLabel.ForeColor = CompanionTheme.Muted;
            _apiUrlLabel.Text = $"Local address  http://localhost:{_config.ApiPort}";
            _details.SetToolTip(_apiUrlLabel, _apiUrlLabel.Text);
        }
    }

    /// <summary>
    /// This callback can run on a thread other than the UI thread. In that case it re-posts itself
    /// with BeginInvoke and returns; the status is set on the UI pass.
    /// </summary>
    private void OnApiAction(string message, bool isError)
    {
        if (InvokeRequired)
        {
            BeginInvoke(() => OnApiAction(message, isError));
        }
        else
        {
            SetStatus(message, isError ? Color.Red : Color.ForestGreen);
        }
    }

    /// <summary>
    /// A notice carrying the original PDF becomes a failed-contract entry. A notice without one
    /// replaces the single pending warning or error. Either way, the user is alerted by status text
    /// and a tray balloon.
    /// </summary>
    private void OnContractPrintNotice(ContractPrintNotice notice)
    {
        // Checked before marshalling, because BeginInvoke on a disposed form would throw.
        if (IsDisposed || Disposing) return;

        if (InvokeRequired)
        {
            BeginInvoke(() => OnContractPrintNotice(notice));
            return;
        }

        if (notice.OriginalPdf is { } originalPdf)
        {
            // Prefix increment, so the first failed contract is numbered 1.
            _failedContracts.Insert(0, new FailedContract(++_failedContractNumber,
                DateTime.Now, notice.Message, originalPdf));
            RefreshFailedContracts();
            SetStatus("Contract needs attention", Color.Firebrick);
            _trayIcon.ShowBalloonTip(10000, "BrareVan Companion: Contract needs attention",
                "Click this notification to see what happened and save the original PDF. You can also open BrareVan Companion from Start and select Failed contracts.",
                ToolTipIcon.Error);
            return;
        }

        _lastContractNotice = notice.Message;
        // The Warning flag picks the menu text, status colour and balloon icon. A warning is
        // reported as the contract being sent on Letter.
        _contractNoticeMenu.Text = notice.Warning ? "Last contract warning" : "Last contract error";
        _contractNoticeMenu.Available = true;
        SetStatus(notice.Warning ? "Contract sent on Letter" : "Contract needs attention",
            notice.Warning ? Color.DarkOrange : Color.Red);
        UpdateContractTrayVisibility();

        ToolTipIcon icon = notice.Warning ? ToolTipIcon.Warning : ToolTipIcon.Error;
        _trayIcon.ShowBalloonTip(10000, "BrareVan Companion", notice.Message, icon);
    }

    private void OpenFromNotification()
    {
        if (_failedContracts.Count > 0) { ShowFailedContracts(); return; }
        ShowFromTray();
        ViewContractNotice();
    }

    /// <summary>
    /// Keeps at most one failed-contracts window. It receives the live list, and
    /// RefreshFailedContracts pushes later changes into it.
    /// </summary>
    private void ShowFailedContracts()
    {
        if (_failedContractsWindow is null)
        {
            _failedContractsWindow = new FailedContractsWindow(SaveOriginalContract, RemoveFailedContract);
            // Clearing the field on close makes the next call build a fresh window.
            _failedContractsWindow.FormClosed += (_, _) => _failedContractsWindow = null;
            _failedContractsWindow.UpdateJobs(_failedContracts);
            _failedContractsWindow.Show();
        }
        _failedContractsWindow.WindowState = FormWindowState.Normal;
        _failedContractsWindow.BringToFront();
        _failedContractsWindow.Activate();
    }

    private void ViewContractNotice()
    {
        var notice = _lastContractNotice;
        if (notice is null) return;
        MessageBox.Show(notice, "BrareVan Companion", MessageBoxButtons.OK, MessageBoxIcon.Warning);
        // The message box is modal but still processes messages, so a newer notice can arrive
        // while it is open. The notice is cleared only if it is still the one just shown.
        if (ReferenceEquals(notice, _lastContractNotice))
        {
            _lastContractNotice = null;
            _contractNoticeMenu.Available = false;
            UpdateContractTrayVisibility();
        }
    }

    private void SaveOriginalContract(FailedContract job)
    {
        // The suggested file name combines the receive time (year-month-day-hourminutesecond) with
        // the job number, so two jobs in the same second still get distinct names.
        using var dialog = new SaveFileDialog
        {
            Title = "Save original contract PDF",
            FileName = $"Contract-{job.ReceivedAt:yyyy-MM-dd-HHmmss}-{job.Number}.pdf",
            Filter = "PDF documents (*.pdf)|*.pdf",
            DefaultExt = "pdf", RestoreDirectory = true, OverwritePrompt = true
        };
        // The dialog is owned by the failed-contracts window, which is the window the user clicked
        // Save in.
        if (dialog.ShowDialog(_failedContractsWindow) == DialogResult.OK)
            SaveOriginalContractTo(job, dialog.FileName);
    }

    private void SaveOriginalContractTo(FailedContract job, string path)
    {
        try
        {
            File.WriteAllBytes(path, job.OriginalPdf);
            // The job leaves the list only after the bytes are written. On an IO or access error
            // it stays so the user can try another path.
            RemoveFailedContract(job);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            MessageBox.Show("Couldn't save the PDF. " + ex.Message, "BrareVan Companion",
                MessageBoxButtons.OK, MessageBoxIcon.Error);
        }
    }

    private void RemoveFailedContract(FailedContract job)
    {
        _failedContracts.Remove(job);
        RefreshFailedContracts();
    }

    /// <summary>
    /// Keeps the button label, button and menu visibility, the open window, and the tray icon in
    /// step with the list count.
    /// </summary>
    private void RefreshFailedContracts()
    {
        int count = _failedContracts.Count;
        _failedContractsButton.Text = $"Failed contracts ({count})";
        _failedContractsButton.Visible = count > 0;
        _failedContractsMenu.Available = count > 0;
        _failedContractsWindow?.UpdateJobs(_failedContracts);
        UpdateContractTrayVisibility();
    }

    private void UpdateContractTrayVisibility()
    {
        // The tray icon shows whenever the window is hidden, or while a contract alert is pending
        // even with the window open.
        _trayIcon.Visible = !Visible || _failedContractsMenu.Available || _contractNoticeMenu.Available;
    }

    /// <summary>
    /// async void because it is an event handler. Start and stop errors are handled inside the
    /// awaited methods.
    /// </summary>
    private async void OnApiEnabledChanged(object? sender, EventArgs e)
    {
        _config.ApiEnabled = _apiEnabledCheck.Checked;
        if (_apiEnabledCheck.Checked) await StartApiServer();
        else await StopApiServer();
    }

    // ------------------------------------------------------------------ printer / path logic
    private void LoadPrinters()
    {
        // The drawer combo lists only real printers. The five route combos get a placeholder at
        // index 0, which OnSaveConfig maps to null.
        _printerCombo.Items.Clear();
        _receiptPrinterCombo.Items.Clear();
        _contractPrinterCombo.Items.Clear();
        _stockLabelPrinterCombo.Items.Clear();
        _jewelLabelPrinterCombo.Items.Clear();
        _reportsPrinterCombo.Items.Clear();

        string placeholder = "No printer selected";
        _receiptPrinterCombo.Items.Add(placeholder);
        _contractPrinterCombo.Items.Add(placeholder);
        _stockLabelPrinterCombo.Items.Add(placeholder);
        _jewelLabelPrinterCombo.Items.Add(placeholder);
        _reportsPrinterCombo.Items.Add(placeholder);

        foreach (string printer in PrinterSettings.InstalledPrinters)
        {
            _printerCombo.Items.Add(printer);
            _receiptPrinterCombo.Items.Add(printer);
            _contractPrinterCombo.Items.Add(printer);
            _stockLabelPrinterCombo.Items.Add(printer);
            _jewelLabelPrinterCombo.Items.Add(printer);
            _reportsPrinterCombo.Items.Add(printer);
        }

        // A saved drawer printer that is no longer installed falls back to the first printer and
        // warns. With no printers installed, nothing is selected, and OnOpenTill then reports that
        // no printer is selected.
        if (!string.IsNullOrEmpty(_config.PrinterName))
        {
            int idx = _printerCombo.Items.IndexOf(_config.PrinterName);
            if (idx >= 0) _printerCombo.SelectedIndex = idx;
            else if (_printerCombo.Items.Count > 0)
            {
                _printerCombo.SelectedIndex = 0;
                SetStatus("⚠ Saved printer not found", Color.OrangeRed);
            }
        }
        else if (_printerCombo.Items.Count > 0) _printerCombo.SelectedIndex = 0;

        LoadPrinterSelection(_receiptPrinterCombo, _config.ReceiptPrinter);
        LoadPrinterSelection(_contractPrinterCombo, _config.ContractPrinter);
        LoadPrinterSelection(_stockLabelPrinterCombo, _config.StockLabelPrinter);
        LoadPrinterSelection(_jewelLabelPrinterCombo, _config.JewelLabelPrinter);
        LoadPrinterSelection(_reportsPrinterCombo, _config.ReportsPrinter);
    }

    /// Selects a saved printer, otherwise falls back to the placeholder (index 0)
    internal static void LoadPrinterSelection(ComboBox combo, string? savedPrinter)
    {
        // For example, if the saved "X" is not among the combo items, IndexOf gives -1 and the
        // placeholder at 0 is chosen. This assumes index 0 exists, which LoadPrinters guarantees
        // for the route combos.
        if (!string.IsNullOrEmpty(savedPrinter))
        {
            int idx = combo.Items.IndexOf(savedPrinter);
            combo.SelectedIndex = idx >= 0 ? idx : 0;
        }
        else
            combo.SelectedIndex = 0;
    }

    private void LoadPresetSelection()
    {
        _suppressPresetChange = true;
        var keys = AppConfig.Presets.Keys.ToList();
        // An unknown saved preset key falls back to the first preset in the combo, but the saved
        // sequence text is still loaded unchanged.
        int idx = keys.IndexOf(_config.Preset);
        if (idx < 0) idx = 0;
        _presetCombo.SelectedIndex = idx;
        // Setting Text fires OnSequenceTextChanged, which writes the same value back to the config
        // and refreshes the preview.
        _kickSequenceBox.Text = _config.KickSequence;
        // The sequence is editable only for the "custom" key; every other preset is read-only.
        _kickSequenceBox.ReadOnly = _config.Preset != "custom";
        _suppressPresetChange = false;
    }

    private void OnPresetChanged(object? sender, EventArgs e)
    {
        if (_suppressPresetChange) return;
        var keys = AppConfig.Presets.Keys.ToList();
        int idx = _presetCombo.SelectedIndex;
        if (idx < 0) return;

        string key = keys[idx];
        // Deconstructs the preset into its display name and byte sequence; only the sequence is
        // used.
        var (_, seq) = AppConfig.Presets[key];

        _config.Preset = key;

        // Choosing custom keeps whatever sequence is already in the box as a starting point for
        // editing.
        if (key == "custom")
        {
            _kickSequenceBox.ReadOnly = false;
            _kickSequenceBox.Focus();
        }
        else
        {
            _kickSequenceBox.ReadOnly = true;
            // Setting Text also fires OnSequenceTextChanged, so the config is updated twice with
            // the same value.
            _kickSequenceBox.Text = seq;
            _config.KickSequence = seq;
        }
        UpdatePreview();
    }

    private void OnSequenceTextChanged(object? sender, EventArgs e)
    {
        _config.KickSequence = _kickSequenceBox.Text;
        UpdatePreview();
    }

    private void UpdatePreview()
    {
        try
        {
            // If parsing the sequence throws, the exception message is shown in red in place of
            // the byte preview, so bad input is visible while typing.
            _previewLabel.Text = _config.GetKickBytesPreview();
            _previewLabel.ForeColor = CompanionTheme.Muted;
        }
        catch (Exception ex)
        {
            _previewLabel.Text = ex.Message;
            _previewLabel.ForeColor = Color.Firebrick;
        }
        _details.SetToolTip(_previewLabel, _previewLabel.Text);
    }

    // ------------------------------------------------------------------ Save & open drawer

    private async void OnSaveConfig(object? sender, EventArgs e)
    {
        // Saving is blocked only when the drawer is enabled and lacks a printer or has an
        // unparseable sequence. With the drawer off, any sequence text is saved as typed.
        if (_cashDrawerEnabledCheck.Checked && _printerCombo.SelectedItem is null)
        {
            SetStatus("⚠ No drawer printer selected", Color.OrangeRed);
            return;
        }

        if (_cashDrawerEnabledCheck.Checked)
        {
            try { _config.GetKickBytes(); }
            catch (Exception ex)
            {
                SetStatus($"⚠ Bad sequence: {ex.Message}", Color.OrangeRed);
                return;
            }
        }

        _config.PrinterName = _printerCombo.SelectedItem?.ToString();
        _config.KickSequence = _kickSequenceBox.Text.Trim();
        _config.ApiEnabled = _apiEnabledCheck.Checked;
        _config.CashDrawerEnabled = _cashDrawerEnabledCheck.Checked;
        _config.HotkeyEnabled = _hotkeyCheck.Checked;
        // Index 0 is the placeholder and any index above 0 is a real printer, so the placeholder
        // is saved as null.
        _config.ReceiptPrinter = _receiptPrinterCombo.SelectedIndex > 0 ? _receiptPrinterCombo.SelectedItem?.ToString() : null;
        _config.ContractPrinter = _contractPrinterCombo.SelectedIndex > 0 ? _contractPrinterCombo.SelectedItem?.ToString() : null;
        _config.StockLabelPrinter = _stockLabelPrinterCombo.SelectedIndex > 0 ? _stockLabelPrinterCombo.SelectedItem?.ToString() : null;
        _config.JewelLabelPrinter = _jewelLabelPrinterCombo.SelectedIndex > 0 ? _jewelLabelPrinterCombo.SelectedItem?.ToString() : null;
        _config.ReportsPrinter = _reportsPrinterCombo.SelectedIndex > 0 ? _reportsPrinterCombo.SelectedItem?.ToString() : null;

        // An invalid port is skipped without a message and the old port stays. A changed port
        // restarts the server only if one exists, that is, only if it is running.
        if (int.TryParse(_apiPortBox.Text, out int port) && port is > 0 and < 65536)
        {
            bool portChanged = port != _config.ApiPort;
            _config.ApiPort = port;
            if (portChanged && _apiServer is not null)
            {
                await StopApiServer();
                if (_config.ApiEnabled) await StartApiServer();
            }
        }

        try
        {
            _config.Save();
            SetStatus("✔ Config saved", Color.ForestGreen);
        }
        catch (Exception ex) { SetStatus($"⚠ Save failed: {ex.Message}", Color.OrangeRed); }
    }

    /// <summary>
    /// Shared by the button, the tray menu item and the F10 hotkey. It validates, writes the
    /// trimmed sequence into the config, then sends the raw bytes to the drawer printer.
    /// </summary>
    private void OnOpenTill(object? sender, EventArgs e)
    {
        if (!_cashDrawerEnabledCheck.Checked)
        {
            SetStatus("⚠ Cash drawer is disabled", Color.OrangeRed);
            return;
        }

        if (_printerCombo.SelectedItem is null)
        {
            SetStatus("⚠ No printer selected", Color.OrangeRed);
            return;
        }
        string printer = _printerCombo.SelectedItem.ToString()!;

        byte[] bytes;
        try { _config.KickSequence = _kickSequenceBox.Text.Trim(); bytes = _config.GetKickBytes(); }
        catch (Exception ex) { SetStatus($"⚠ Bad sequence: {ex.Message}", Color.OrangeRed); return; }

        try
        {
            _openTillButton.Enabled = false; _openTillButton.Text = "Sending...";
            // The send below blocks the UI thread. Pumping messages first lets the disabled button
            // and its "Sending..." text repaint.
            Application.DoEvents();
            RawPrinterHelper.SendBytesToPrinter(printer, bytes, "BrareVan Companion Drawer Kick");
            SetStatus($"✔ Kick sent to {printer}", Color.ForestGreen);
        }
        catch (Exception ex) { SetStatus($"✖ Failed: {ex.Message}", Color.Red); }
        finally { _openTillButton.Enabled = true; _openTillButton.Text = "Open drawer"; }
    }

    private void SetStatus(string text, Color color)
    {
        // Leading status symbols and spaces are stripped, so "✔ Config saved" shows as "Config
        // saved" and colour carries the meaning instead.
        _statusLabel.Text = text.TrimStart('✔', '⚠', '✖', ' ');
        // Success green is replaced by the theme accent; every other colour is used as passed.
        _statusLabel.ForeColor = color == Color.ForestGreen ? CompanionTheme.Accent : color;
        _details.SetToolTip(_statusLabel, _statusLabel.Text);
        // Each message is cleared after four seconds by its own one-shot timer, which then
        // disposes itself. A newer message disposes the older one's timer first.
        _statusTimer?.Dispose();
        var timer = _statusTimer = new System.Windows.Forms.Timer { Interval = 4000 };
        timer.Tick += (_, _) =>
        {
            _statusLabel.Text = "";
            _details.SetToolTip(_statusLabel, "");
            timer.Stop(); timer.Dispose();
        };
        timer.Start();
    }
}
