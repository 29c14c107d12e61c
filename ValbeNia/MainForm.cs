/*
 * Builds the agent's tabbed Windows Forms window and, when the window first appears, starts the
 * agent, device monitoring, the SNMP trap listener and the backup scheduler. The constructor fixes
 * the order: InitializeComponent creates every control and starts a one-second UI timer,
 * InitializeAgent runs next, and only then is the Shown handler attached. Auto-start happens only
 * when the saved configuration has both a portal URL and an API key. Monitoring and the trap
 * listener also need the agent to report running and at least one monitored device. The backup
 * scheduler needs only saved targets.
 */
using System.Drawing;
using ValbeNia.Core.Configuration;
using ValbeNia.Core.Interfaces;
using ValbeNia.Comms;
using ValbeNia.Discovery;
using ValbeNia.Monitors;
using ValbeNia.ConfigBackup;
using Serilog;
using Serilog.Events;

namespace ValbeNia;

public partial class MainForm : Form
{
    /// <summary>
    /// The component managers are nullable, and each use here is either null-checked or uses the !
    /// operator. The one such use, of _cloudClient, sits inside the branch where _isRunning is
    /// already true.
    /// </summary>
    private ConfigurationManager? _configManager;
    private CloudClient? _cloudClient;
    private TerminalManager? _terminalManager;
    private TerminalRelay? _terminalRelay;
    private DiscoveryManager? _discoveryManager;
    private MonitoringManager? _monitoringManager;
    private ConfigBackupManager? _configBackupManager;
    private CancellationTokenSource? _cts;
    private bool _isRunning;
    private DateTime _startTime;
    private System.Windows.Forms.Timer? _uiTimer;
    /// <summary>
    /// The two heartbeat counters start at zero, matching the "0" placeholder text that the Status
    /// tab gives their value labels.
    /// </summary>
    private int _heartbeatsSent = 0;
    private int _heartbeatsFailed = 0;
    private NotifyIcon? _trayIcon;
    private ContextMenuStrip? _trayMenu;
    /// <summary>
    /// Controls use null! because the tab builders called from InitializeComponent assign them
    /// during construction, before any event handler can run.
    /// </summary>
    private TabControl tabControl = null!;
    private TabPage statusTab = null!;
    private TabPage discoveryTab = null!;
    private TabPage monitoringTab = null!;
    private TabPage configBackupTab = null!;
    private TabPage snmpTestTab = null!;
    private TabPage trapsTab = null!;
    private TabPage terminalTab = null!;
    private TabPage settingsTab = null!;
    private TabPage logsTab = null!;
    private ListView lvBackupTargets = null!;
    private Label lblBackupStatus = null!;
    private Label lblBackupSummary = null!;
    private Button btnAddBackupTarget = null!;
    private Button btnRemoveBackupTarget = null!;
    private Button btnBackupNow = null!;
    private Button btnViewConfig = null!;
    private ComboBox cmbDeviceType = null!;
    private ComboBox cmbStorageLocation = null!;
    private ComboBox cmbScheduleType = null!;
    private TextBox txtBackupLog = null!;
    private TextBox txtSnmpTestIp = null!;
    private TextBox txtSnmpTestCommunity = null!;
    private ComboBox cmbSnmpTestVersion = null!;
    private Button btnRunSnmpTest = null!;
    private TextBox txtSnmpTestResults = null!;
    private Label lblSnmpTestStatus = null!;
    private TextBox txtSnmpTestV3User = null!;
    private ComboBox cmbSnmpTestV3AuthProto = null!;
    private TextBox txtSnmpTestV3AuthKey = null!;
    private ComboBox cmbSnmpTestV3PrivProto = null!;
    private TextBox txtSnmpTestV3PrivKey = null!;
    private List<Control> _snmpV2Controls = new();
    private List<Control> _snmpV3Controls = new();
    private ListView lvMonitoredDevices = null!;
    private Label lblMonitoringStatus = null!;
    private Label lblMonitoringSummary = null!;
    private Button btnStartMonitoring = null!;
    private Button btnStopMonitoring = null!;
    private Button btnAddToMonitoring = null!;
    private Button btnRemoveFromMonitoring = null!;
    private Button btnClearMonitoring = null!;
    private Button btnSyncToPortal = null!;
    private ContextMenuStrip mnuDeviceContext = null!;
    private int _monitoringRefreshCounter = 0;

    private Label lblTitle = null!;
    private Label lblVersion = null!;
    private Label lblPortalStatus = null!;
    private Label lblPortalStatusValue = null!;
    private Label lblAgentId = null!;
    private Label lblAgentIdValue = null!;
    private Label lblSiteId = null!;
    private Label lblSiteIdValue = null!;
    private Label lblHeartbeats = null!;
    private Label lblHeartbeatsValue = null!;
    private Label lblFailed = null!;
    private Label lblFailedValue = null!;
    private Label lblUptime = null!;
    private Label lblUptimeValue = null!;
    private Button btnStartStop = null!;
    private ComboBox cmbSubnet = null!;
    private Button btnRefreshSubnets = null!;
    private Button btnRunDiscovery = null!;
    private Button btnCancelDiscovery = null!;
    private Button btnUploadDiscovery = null!;
    private ProgressBar prgDiscovery = null!;
    private Label lblDiscoveryStatus = null!;
    private ListView lvDiscoveredDevices = null!;
    private Label lblDeviceCount = null!;
    private Label lblPortalUrl = null!;
    private TextBox txtPortalUrl = null!;
    private Label lblApiKey = null!;
    private TextBox txtApiKey = null!;
    private Label lblServiceStatus = null!;
    private Label lblServiceStatusValue = null!;
    private Button btnInstallService = null!;
    private Button btnUninstallService = null!;
    private Button btnStartService = null!;
    private Button btnStopService = null!;
    private TextBox txtBackupIp = null!;
    private TextBox txtBackupUsername = null!;
    private TextBox txtBackupPassword = null!;
    private TextBox txtBackupPassphraseField = null!;
    private Button btnSaveSettings = null!;
    private Label lblSettingsStatus = null!;
    private TextBox txtTrapLog = null!;
    private Label lblTrapStatus = null!;
    private Label lblTrapStats = null!;
    private TextBox txtTerminalLog = null!;
    private Label lblTerminalStatus = null!;
    private TextBox txtLogs = null!;
    private PictureBox picLogo = null!;
    private Label lblPhone = null!;
    private LinkLabel lblWebsite = null!;
    private LinkLabel lblEmail = null!;

    private const string ServiceName = "ValbeNia";

    /// <summary>
    /// InitializeComponent must come first so that the controls exist before InitializeAgent and
    /// before the Shown handler touches labels and buttons. WinForms raises Shown only the first
    /// time the form is displayed, so the auto-start runs once.
    /// </summary>
    public MainForm()
    {
        InitializeComponent();
        InitializeAgent();
        Shown += MainForm_Shown;
    }

    /// <summary>
    /// Runs as an async void event handler, so each await returns to the UI thread. If the portal
    /// URL or API key is empty, or no configuration manager exists, nothing is started.
    /// </summary>
    private async void MainForm_Shown(object? sender, EventArgs e)
    {
        var config = _configManager?.CurrentConfig;
        if (config != null && !string.IsNullOrEmpty(config.PortalUrl) && !string.IsNullOrEmpty(config.ApiKey))
        {
            LogMessage("Auto-starting agent...");
            await StartAgent();

            // Auto-start monitoring and trap listener if agent is connected
            if (_isRunning && _monitoringManager != null && _monitoringManager.DeviceCount > 0)
            {
                LogMessage("Auto-starting device monitoring...");
                // Monitoring starts before the portal fetch below, so it first runs with whatever
                // credentials and interval it already holds.
                _monitoringManager.Start();

                // The Start and Stop buttons are swapped to match the running state, so the user
                // cannot start monitoring a second time.
                btnStartMonitoring.Enabled = false;
                btnStopMonitoring.Enabled = true;
                lblMonitoringStatus.Text = "Running";
                // This teal colour marks a healthy or running state across the form; it is also
                // used for the title, the failed count and the Start button.
                lblMonitoringStatus.ForeColor = Color.FromArgb(0, 150, 136);
                LogMessage($"Monitoring started for {_monitoringManager.DeviceCount} devices");

                RefreshMonitoringList();

                // Fetch latest credentials and scan interval from the portal so the
                // monitoring loop uses portal-defined intervals, not the 5-minute default.
                try
                {
                    // Passing default gives a CancellationToken that never cancels. A result with
                    // Success false changes nothing, and monitoring keeps its current settings.
                    var freshResult = await _cloudClient!.FetchConfigurationAsync(default);
                    if (freshResult.Success)
                    {
                        // A null device list leaves the stored credentials as they are.
                        if (freshResult.Devices != null)
                            _monitoringManager.UpdateDeviceCredentials(freshResult.Devices);
                        // Only positive intervals are applied. For example, ScanInterval 300 sets
                        // a 300-second collection interval, while 0 keeps the existing one.
                        if (freshResult.ScanInterval > 0)
                        {
                            _monitoringManager.SwitchPortCollectionIntervalSeconds = freshResult.ScanInterval;
                            LogMessage($"Scan interval set to {freshResult.ScanInterval}s from portal");
                        }
                    }
                }
                catch (Exception fetchEx)
                {
                    // A failed fetch is only logged; monitoring, which is already running,
                    // continues, and the trap listener below is still started.
                    LogMessage("Initial credential fetch: " + fetchEx.Message);
                }

                // Start SNMP Trap Listener
                var snmpSettings = _configManager?.CurrentConfig?.Snmp;
                // The ?? true makes the listener start when the SNMP settings section is missing.
                // The port then falls back to 162, the standard SNMP trap port. For example, Snmp
                // null gives enabled on UDP 162.
                if (snmpSettings?.TrapListenerEnabled ?? true)
                {
                    _monitoringManager.StartTrapListener(snmpSettings?.TrapListenerPort ?? 162);
                    // Success is judged by the isRunning flag from GetTrapStats after the start
                    // call. A false flag is reported to both logs as a probable port conflict.
                    if (_monitoringManager.GetTrapStats().isRunning)
                    {
                        LogMessage($"SNMP trap listener started on UDP port {snmpSettings?.TrapListenerPort ?? 162}");
                        TrapLog($"Trap listener started on UDP port {snmpSettings?.TrapListenerPort ?? 162}");
                        TrapLog("Waiting for SNMP traps from monitored switches...");
                        LogMessage("Traps active — full-refresh interval controlled by portal Scan Interval setting");
                    }
                    else
                    {
                        LogMessage("SNMP trap listener could not start (port may be in use)");
                        TrapLog("FAILED to start trap listener - port may be in use by another application");
                    }
                }
            }

            // Auto-start config backup scheduler
            if (_configBackupManager != null && _configBackupManager.TargetCount > 0)
            {
                // The scheduler starts outside the _isRunning check, so saved backup targets are
                // scheduled even when the agent failed to start.
                _configBackupManager.Start();
                LogMessage($"Backup scheduler started for {_configBackupManager.TargetCount} targets");
                BackupLog($"Scheduler started: {_configBackupManager.TargetCount} targets");
            }
        }
    }

    /// <summary>
    /// Sets a resizable window with a fixed minimum size and loads an icon embedded in the
    /// assembly; a missing or unreadable icon is swallowed, so the form keeps its default icon. It
    /// adds nine tab pages in display order and sizes each page before running the per-tab
    /// builders. It then starts a 1000 ms timer whose ticks go to UiTimer_Tick for the rest of the
    /// form's life.
    /// </summary>
    private void InitializeComponent()
    {
        this.Text = "DalteLin Agent";
        this.Size = new Size(605, 625);
        this.MinimumSize = new Size(605, 625);
        this.FormBorderStyle = FormBorderStyle.Sizable;
        this.MaximizeBox = true;
        this.StartPosition = FormStartPosition.CenterScreen;
        this.BackColor = Color.White;

        try
        {
            using var iconStream = System.Reflection.Assembly.GetExecutingAssembly()
                .GetManifestResourceStream("ValbeNia.Resources.icon.ico");
            if (iconStream != null)
                this.Icon = new Icon(iconStream);
        }
        catch { }

        tabControl = new TabControl();
        tabControl.Location = new Point(10, 10);
        tabControl.Size = new Size(570, 480);
        tabControl.Anchor = AnchorStyles.Top | AnchorStyles.Left | AnchorStyles.Right | AnchorStyles.Bottom;
        this.Controls.Add(tabControl);

        statusTab = new TabPage("Status");
        statusTab.BackColor = Color.White;
        tabControl.TabPages.Add(statusTab);

        discoveryTab = new TabPage("Discovery");
        discoveryTab.BackColor = Color.White;
        tabControl.TabPages.Add(discoveryTab);

        monitoringTab = new TabPage("Monitoring");
        monitoringTab.BackColor = Color.White;
        tabControl.TabPages.Add(monitoringTab);

        configBackupTab = new TabPage("Backup");
        configBackupTab.BackColor = Color.White;
        tabControl.TabPages.Add(configBackupTab);

        snmpTestTab = new TabPage("SNMP Test");
        snmpTestTab.BackColor = Color.White;
        tabControl.TabPages.Add(snmpTestTab);

        trapsTab = new TabPage("Traps");
        trapsTab.BackColor = Color.White;
        tabControl.TabPages.Add(trapsTab);

        terminalTab = new TabPage("Terminal");
        terminalTab.BackColor = Color.White;
        tabControl.TabPages.Add(terminalTab);

        settingsTab = new TabPage("Settings");
        settingsTab.BackColor = Color.White;
        tabControl.TabPages.Add(settingsTab);

        logsTab = new TabPage("Logs");
        logsTab.BackColor = Color.White;
        tabControl.TabPages.Add(logsTab);
        // Each page takes its final size before its controls are anchored, so bottom-anchored
        // buttons stay inside the page.
        foreach (TabPage page in tabControl.TabPages)
            page.Size = tabControl.DisplayRectangle.Size;

        InitializeStatusTab();
        InitializeDiscoveryTab();
        InitializeMonitoringTab();
        InitializeConfigBackupTab();
        InitializeSnmpTestTab();
        InitializeTrapsTab();
        InitializeTerminalTab();
        InitializeSettingsTab();
        InitializeLogsTab();
        InitializeBranding();
        InitializeSystemTray();

        _uiTimer = new System.Windows.Forms.Timer();
        _uiTimer.Interval = 1000;
        _uiTimer.Tick += UiTimer_Tick;
        _uiTimer.Start();
    }

    /// <summary>
    /// Lays out the status page as two columns, with captions at x=15 and values at x=150. Rows
    /// start at y=55 and step 25: 55, 80, 105, 130, 155, 180. After the Uptime row a 35-pixel gap
    /// puts the Start button at y=215.
    /// </summary>
    private void InitializeStatusTab()
    {
        lblTitle = new Label();
        lblTitle.Text = "DalteLin Agent";
        lblTitle.Font = new Font("Segoe UI", 16, FontStyle.Bold);
        lblTitle.ForeColor = Color.FromArgb(0, 150, 136);
        lblTitle.Location = new Point(15, 15);
        lblTitle.AutoSize = true;
        statusTab.Controls.Add(lblTitle);

        lblVersion = new Label();
        lblVersion.Text = "v" + (System.Reflection.Assembly.GetExecutingAssembly().GetName().Version?.ToString(3) ?? "0.0.0");
        lblVersion.Font = new Font("Segoe UI", 9);
        lblVersion.ForeColor = Color.Gray;
        // The version sits at a fixed x=440 beside the title and has no anchor, so it does not
        // move when the window is resized.
        lblVersion.Location = new Point(440, 20);
        lblVersion.AutoSize = true;
        statusTab.Controls.Add(lblVersion);

        // Each row uses the same y for its caption and value label, so the pair lines up
        // horizontally; y is advanced only after both are added.
        int y = 55;
        int rowHeight = 25;
        int colX = 15;
        int valX = 150;

        // Portal Connection
        lblPortalStatus = new Label();
        lblPortalStatus.Text = "Portal Connection:";
        lblPortalStatus.Font = new Font("Segoe UI", 10, FontStyle.Bold);
        lblPortalStatus.Location = new Point(colX, y);
        lblPortalStatus.AutoSize = true;
        statusTab.Controls.Add(lblPortalStatus);

        lblPortalStatusValue = new Label();
        // The connection value starts as red "Disconnected", and the agent and site IDs start as
        // grey placeholders until real values are written into these labels.
        lblPortalStatusValue.Text = "Disconnected";
        lblPortalStatusValue.Font = new Font("Segoe UI", 10);
        lblPortalStatusValue.ForeColor = Color.Red;
        lblPortalStatusValue.Location = new Point(valX, y);
        lblPortalStatusValue.AutoSize = true;
        statusTab.Controls.Add(lblPortalStatusValue);

        y += rowHeight;

        // Agent ID
        lblAgentId = new Label();
        lblAgentId.Text = "Agent ID:";
        lblAgentId.Font = new Font("Segoe UI", 10, FontStyle.Bold);
        lblAgentId.Location = new Point(colX, y);
        lblAgentId.AutoSize = true;
        statusTab.Controls.Add(lblAgentId);

        lblAgentIdValue = new Label();
        lblAgentIdValue.Text = "Not configured";
        lblAgentIdValue.Font = new Font("Segoe UI", 10);
        lblAgentIdValue.ForeColor = Color.Gray;
        lblAgentIdValue.Location = new Point(valX, y);
        lblAgentIdValue.AutoSize = true;
        statusTab.Controls.Add(lblAgentIdValue);

        y += rowHeight;

        // Site ID
        lblSiteId = new Label();
        lblSiteId.Text = "Site ID:";
        lblSiteId.Font = new Font("Segoe UI", 10, FontStyle.Bold);
        lblSiteId.Location = new Point(colX, y);
        lblSiteId.AutoSize = true;
        statusTab.Controls.Add(lblSiteId);

        lblSiteIdValue = new Label();
        lblSiteIdValue.Text = "Not registered";
        lblSiteIdValue.Font = new Font("Segoe UI", 10);
        lblSiteIdValue.ForeColor = Color.Gray;
        lblSiteIdValue.Location = new Point(valX, y);
        lblSiteIdValue.AutoSize = true;
        statusTab.Controls.Add(lblSiteIdValue);

        y += rowHeight;

        // Heartbeats
        lblHeartbeats = new Label();
        lblHeartbeats.Text = "Heartbeats Sent:";
        lblHeartbeats.Font = new Font("Segoe UI", 10, FontStyle.Bold);
        lblHeartbeats.Location = new Point(colX, y);
        lblHeartbeats.AutoSize = true;
        statusTab.Controls.Add(lblHeartbeats);

        lblHeartbeatsValue = new Label();
        lblHeartbeatsValue.Text = "0";
        lblHeartbeatsValue.Font = new Font("Segoe UI", 10);
        lblHeartbeatsValue.Location = new Point(valX, y);
        lblHeartbeatsValue.AutoSize = true;
        statusTab.Controls.Add(lblHeartbeatsValue);

        y += rowHeight;

        // Failed
        lblFailed = new Label();
        lblFailed.Text = "Heartbeats Failed:";
        lblFailed.Font = new Font("Segoe UI", 10, FontStyle.Bold);
        lblFailed.Location = new Point(colX, y);
        lblFailed.AutoSize = true;
        statusTab.Controls.Add(lblFailed);

        lblFailedValue = new Label();
        lblFailedValue.Text = "0";
        lblFailedValue.Font = new Font("Segoe UI", 10);
        // The failed count starts at zero in the healthy teal colour, unlike the neutral default
        // of the sent count above it.
        lblFailedValue.ForeColor = Color.FromArgb(0, 150, 136);
        lblFailedValue.Location = new Point(valX, y);
        lblFailedValue.AutoSize = true;
        statusTab.Controls.Add(lblFailedValue);

        y += rowHeight;

        // Uptime
        lblUptime = new Label();
        lblUptime.Text = "Uptime:";
        lblUptime.Font = new Font("Segoe UI", 10, FontStyle.Bold);
        lblUptime.Location = new Point(colX, y);
        lblUptime.AutoSize = true;
        statusTab.Controls.Add(lblUptime);

        lblUptimeValue = new Label();
        lblUptimeValue.Text = "00:00:00";
        lblUptimeValue.Font = new Font("Segoe UI", 10);
        lblUptimeValue.Location = new Point(valX, y);
        lblUptimeValue.AutoSize = true;
        statusTab.Controls.Add(lblUptimeValue);

        // A larger step than rowHeight gives the Start/Stop button, which is 35 pixels tall, a
        // visible gap below the last data row.
        y += 35;

        // Start/Stop button
        btnStartStop = new Button();
        btnStartStop.Text = "Start Agent";
        btnStartStop.Font = new Font("Segoe UI", 10, FontStyle.Bold);
        btnStartStop.Size = new Size(120, 35);
        btnStartStop.Location = new Point(colX, y);
        btnStartStop.BackColor = Color.FromArgb(0, 150, 136);
        btnStartStop.ForeColor = Color.White;
        btnStartStop.FlatStyle = FlatStyle.Flat;
        btnStartStop.FlatAppearance.BorderSize = 0;
        btnStartStop.Cursor = Cursors.Hand;
        // The button's initial "Start Agent" text assumes the agent is stopped when the form is
        // built; BtnStartStop_Click handles every click.
        btnStartStop.Click += BtnStartStop_Click;
        statusTab.Controls.Add(btnStartStop);
    }
}
