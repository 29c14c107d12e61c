/*
 * Connects the window to the agent. InitializeAgent loads the configuration into the Settings
 * fields and builds the monitoring, discovery and runner objects, so it must run before the
 * Start/Stop button is used. StartAgent and StopAgent then share _isRunning, _cts and the cloud
 * and terminal references taken from the runner. Heartbeat results arrive on another thread and
 * are counted with Interlocked, and the UI timer reads those counters and the connection state on
 * each tick. Log text from any thread goes through AppendLine, and the tray and service handlers
 * let the window hide instead of closing and drive the Windows service through sc.exe.
 */
using System.Diagnostics;
using System.Security.Cryptography;
using Serilog;
using ValbeNia.Core.Configuration;
using ValbeNia.Discovery;
using ValbeNia.Monitors;
using ValbeNia.Services;

namespace ValbeNia;

public partial class MainForm
{
    /// <summary>
    /// Set only by InitializeAgent; StartAgent dereferences it with the null-forgiving operator, so
    /// that method has to run first.
    /// </summary>
    private AgentRunner? _agentRunner;
    /// <summary>
    /// Set by the tray Exit item so that the FormClosing handler lets the close happen instead of
    /// turning it into a hide.
    /// </summary>
    private bool _exitRequested;

    /// <summary>
    /// Loads the configuration into the Settings fields and the status labels, creates the
    /// monitoring and discovery managers and hooks their events to the tabs.
    /// </summary>
    private void InitializeAgent()
    {
        _configManager = new ConfigurationManager(Log.Logger);
        var config = _configManager.Load();

        txtPortalUrl.Text = config.PortalUrl;
        txtApiKey.Text = config.ApiKey;
        txtBackupPassphraseField.Text = config.BackupPassphrase;
        lblAgentIdValue.Text = config.AgentId;
        lblAgentIdValue.ForeColor = Color.Black;
        // The site id label is filled only for a registered configuration; otherwise this method
        // leaves it unchanged and StartAgent fills it after a successful start.
        if (config.IsRegistered)
        {
            lblSiteIdValue.Text = config.SiteId.ToString();
            lblSiteIdValue.ForeColor = Color.Black;
        }

        _monitoringManager = new MonitoringManager(Log.Logger);
        // Monitoring events may be raised off the UI thread; both handlers end in helpers that
        // post to the UI thread when needed.
        _monitoringManager.TrapLogMessage += (s, message) => TrapLog(message);
        _monitoringManager.DeviceStatusChanged += (s, change) => LogMessage(change.Message);
        _discoveryManager = new DiscoveryManager(config.Discovery, config.Snmp, Log.Logger);
        // The delegate reads CurrentConfig each time it is called, so a passphrase changed later
        // by Save Settings is what it returns.
        _configBackupManager!.GetBackupPassphrase = () => _configManager.CurrentConfig.BackupPassphrase;
        _agentRunner = new AgentRunner(_configManager, _monitoringManager, Log.Logger);
        _agentRunner.HeartbeatCompleted += AgentRunner_HeartbeatCompleted;

        RefreshMonitoringList();
    }

    /// <summary>
    /// This handler is async void because it is an event handler; StartAgent disables the button
    /// while it awaits, so a second click cannot start the agent twice.
    /// </summary>
    private async void BtnStartStop_Click(object? sender, EventArgs e)
    {
        if (_isRunning)
            StopAgent();
        else
            await StartAgent();
    }

    /// <summary>
    /// Validates the configuration, registers with the portal when not yet registered and starts
    /// the heartbeat loop; the window shows the portal status, the site id and the counters.
    /// </summary>
    private async Task StartAgent()
    {
        // A failed validation returns before the button is disabled or a token is created, so the
        // window stays as it was.
        var (isValid, errors) = _configManager!.Validate();
        if (!isValid)
        {
            LogMessage("Cannot start agent: " + string.Join("; ", errors));
            MessageBox.Show("Please complete the settings first:\n\n" + string.Join("\n", errors),
                "Configuration Incomplete", MessageBoxButtons.OK, MessageBoxIcon.Warning);
            return;
        }

        btnStartStop.Enabled = false;
        lblPortalStatusValue.Text = "Connecting...";
        lblPortalStatusValue.ForeColor = Color.Orange;
        // Each start gets a new token source, which StopAgent cancels to end the runner's work.
        _cts = new CancellationTokenSource();

        var (started, message) = await _agentRunner!.StartAsync(_cts.Token);
        // The button is enabled again whether or not the start succeeded.
        btnStartStop.Enabled = true;
        if (!started)
        {
            lblPortalStatusValue.Text = "Registration failed";
            lblPortalStatusValue.ForeColor = Color.Red;
            LogMessage($"Agent could not start: {message}");
            return;
        }

        // These objects exist only after a successful start; StopAgent drops the references, which
        // tells UiTimer_Tick there is no portal connection.
        _cloudClient = _agentRunner.CloudClient;
        _terminalManager = _agentRunner.TerminalManager;
        _terminalRelay = _agentRunner.TerminalRelay;
        _terminalRelay!.Log += (s, line) => TerminalLog(line);
        _terminalRelay.StatusChanged += (s, status) =>
        {
            // StatusChanged comes from the relay's background sessions. The label change is posted
            // with BeginInvoke, and the IsDisposed check skips posting to a form that is already
            // gone.
            if (!IsDisposed)
                BeginInvoke(new Action(() => lblTerminalStatus.Text = status));
        };

        _isRunning = true;
        _startTime = DateTime.Now;
        // StartAsync may register the agent, so the site id is read from CurrentConfig only after
        // it returns.
        lblSiteIdValue.Text = _configManager.CurrentConfig.SiteId.ToString();
        lblSiteIdValue.ForeColor = Color.Black;
        lblPortalStatusValue.Text = "Connected";
        lblPortalStatusValue.ForeColor = Color.FromArgb(0, 150, 136);
        btnStartStop.Text = "Stop Agent";
        btnStartStop.BackColor = Color.FromArgb(200, 50, 50);
        LogMessage($"Agent started (site {_configManager.CurrentConfig.SiteId})");
        _configBackupManager?.Start();
    }

    private void StopAgent()
    {
        // The token is cancelled first so the runner stops, then the monitoring, trap listener and
        // backup work are stopped. Clearing the references makes the timer treat the portal as
        // disconnected.
        _cts?.Cancel();
        _monitoringManager?.Stop();
        _monitoringManager?.StopTrapListener();
        _configBackupManager?.Stop();
        _cloudClient = null;
        _terminalRelay = null;
        _terminalManager = null;
        _isRunning = false;

        btnStartMonitoring.Enabled = true;
        btnStopMonitoring.Enabled = false;
        lblMonitoringStatus.Text = "Stopped";
        lblMonitoringStatus.ForeColor = Color.Gray;
        lblPortalStatusValue.Text = "Disconnected";
        lblPortalStatusValue.ForeColor = Color.Red;
        lblTerminalStatus.Text = "Idle";
        btnStartStop.Text = "Start Agent";
        btnStartStop.BackColor = Color.FromArgb(0, 150, 136);
        LogMessage("Agent stopped");
    }

    /// <summary>
    /// Runs on the heartbeat loop's thread; the counters are read by the UI timer.
    /// </summary>
    private void AgentRunner_HeartbeatCompleted(object? sender, bool success)
    {
        // Interlocked is used because increments come from the heartbeat thread while the UI timer
        // reads the fields.
        if (success)
            Interlocked.Increment(ref _heartbeatsSent);
        else
            Interlocked.Increment(ref _heartbeatsFailed);
    }

    private void UiTimer_Tick(object? sender, EventArgs e)
    {
        if (_isRunning)
        {
            var uptime = DateTime.Now - _startTime;
            // Hours come from TotalHours, so uptime past a day keeps counting: 27 h 5 min 9 s
            // shows as 27:05:09.
            lblUptimeValue.Text = $"{(int)uptime.TotalHours:00}:{uptime.Minutes:00}:{uptime.Seconds:00}";
            // After StopAgent _cloudClient is null, and the comparison with true treats that as
            // disconnected.
            var connected = _cloudClient?.IsConnected == true;
            lblPortalStatusValue.Text = connected ? "Connected" : "Disconnected";
            lblPortalStatusValue.ForeColor = connected ? Color.FromArgb(0, 150, 136) : Color.Red;
        }

        // The counters are shown even when stopped and are not reset here, so totals from earlier
        // runs stay visible.
        lblHeartbeatsValue.Text = _heartbeatsSent.ToString();
        lblFailedValue.Text = _heartbeatsFailed.ToString();
        lblFailedValue.ForeColor = _heartbeatsFailed > 0 ? Color.Red : Color.FromArgb(0, 150, 136);

        // The monitored list is rebuilt every fifth tick rather than every second.
        if (++_monitoringRefreshCounter >= 5)
        {
            _monitoringRefreshCounter = 0;
            RefreshMonitoringList();
        }
        UpdateTrapStatus();
    }

    /// <summary>
    /// Called from any thread, by the window and by TextBoxSink for every Serilog event.
    /// </summary>
    public void LogMessage(string message) => AppendLine(txtLogs, $"[{DateTime.Now:HH:mm:ss}] {message}");

    private void BackupLog(string message) => AppendLine(txtBackupLog, $"[{DateTime.Now:HH:mm:ss}] {message}");

    private void AppendTestResult(string line) => AppendLine(txtSnmpTestResults, line);

    /// <summary>
    /// Appends a line from any thread the way TrapLog does: posted to the UI thread when needed,
    /// dropped once the control is gone, and cut back to the last 40,000 characters past 50,000.
    /// </summary>
    private static void AppendLine(TextBox? box, string line)
    {
        // A missing or disposed box makes the call do nothing, so late log events during shutdown
        // are dropped.
        if (box == null || box.IsDisposed)
            return;

        void Append()
        {
            try
            {
                box.AppendText(line + Environment.NewLine);
                // Example: an append that brings the length to 50,010 keeps only the last 40,000
                // characters. That leaves room for 10,000 more characters before the next cut,
                // which can fall mid-line.
                if (box.TextLength > 50000)
                    box.Text = box.Text[^40000..];
            }
            catch { /* Control disposed during shutdown */ }
        }

        try
        {
            // BeginInvoke posts without waiting, so a logging thread never blocks on the UI
            // thread.
            if (box.InvokeRequired)
                box.BeginInvoke(new Action(Append));
            else
                Append();
        }
        catch { /* Control disposed during shutdown */ }
    }

    /// <summary>
    /// Tells which credential answered and keeps what the device said about itself.
    /// </summary>
    private void ShowSnmpSuccess(MonitoredDevice device, Dictionary<string, string> result, string credentialSource)
    {
        // Only the keys that are present are copied onto the device; SaveDevices then stores the
        // updated list.
        if (result.TryGetValue("sysName", out var sysName))
            device.SnmpSysName = sysName;
        if (result.TryGetValue("sysDescr", out var sysDescr))
            device.SnmpSysDescr = sysDescr;
        _monitoringManager?.SaveDevices();

        LogMessage($"  SNMP OK for {device.IpAddress} via {credentialSource}");
        // Every returned value is written to the log as well as shown in the message box.
        foreach (var kvp in result)
            LogMessage($"    {kvp.Key} = {kvp.Value}");
        MessageBox.Show($"SNMP works for {device.IpAddress}.\n\nCredential: {credentialSource}\n\n" +
            string.Join("\n", result.Select(kvp => $"{kvp.Key}: {kvp.Value}")),
            "SNMP Test Succeeded", MessageBoxButtons.OK, MessageBoxIcon.Information);
    }

    private void BtnSaveSettings_Click(object? sender, EventArgs e)
    {
        var portalUrl = txtPortalUrl.Text.Trim();
        var apiKey = txtApiKey.Text.Trim();
        if (string.IsNullOrEmpty(portalUrl) || string.IsNullOrEmpty(apiKey))
        {
            MessageBox.Show("Please enter both the Portal URL and the API Key.", "Settings Incomplete",
                MessageBoxButtons.OK, MessageBoxIcon.Warning);
            return;
        }

        var passphrase = txtBackupPassphraseField.Text;
        // An empty or whitespace passphrase is replaced with 24 random bytes. As Base64 that is a
        // 32-character string with no padding, and it is shown in the field so it can be noted.
        if (string.IsNullOrWhiteSpace(passphrase))
        {
            var bytes = new byte[24];
            using (var rng = RandomNumberGenerator.Create())
                rng.GetBytes(bytes);
            passphrase = Convert.ToBase64String(bytes);
            txtBackupPassphraseField.Text = passphrase;
            LogMessage("Backup passphrase generated");
        }

        // The passphrase is put on CurrentConfig before SetCredentials runs, so that call sees the
        // new value along with the URL and key.
        _configManager!.CurrentConfig.BackupPassphrase = passphrase;
        _configManager.SetCredentials(apiKey, portalUrl);

        lblSettingsStatus.Text = "Settings saved";
        lblSettingsStatus.ForeColor = Color.FromArgb(0, 150, 136);
        LogMessage("Settings saved");
    }

    private void InitializeLogsTab()
    {
        // The box is anchored on all four sides so it resizes with the tab. It is read-only, so
        // only LogMessage adds text.
        txtLogs = new TextBox
        {
            Multiline = true,
            ScrollBars = ScrollBars.Vertical,
            ReadOnly = true,
            Font = new Font("Consolas", 9f),
            Location = new Point(10, 10),
            Size = new Size(540, 430),
            BackColor = Color.FromArgb(30, 30, 30),
            ForeColor = Color.LightGray,
            Anchor = AnchorStyles.Top | AnchorStyles.Bottom | AnchorStyles.Left | AnchorStyles.Right
        };
        logsTab.Controls.Add(txtLogs);
    }

    /// <summary>
    /// The logo is a blank placeholder; no contact details are known, so phone and e-mail stay
    /// empty and the website link opens the configured portal.
    /// </summary>
    private void InitializeBranding()
    {
        // The placeholder image is an empty 120×40 bitmap, the same size as the picture box.
        picLogo = new PictureBox
        {
            Image = new Bitmap(120, 40),
            Location = new Point(10, 500),
            Size = new Size(120, 40),
            Anchor = AnchorStyles.Bottom | AnchorStyles.Left
        };
        Controls.Add(picLogo);

        lblPhone = new Label { Text = "", Font = new Font("Segoe UI", 9f), Location = new Point(140, 500), AutoSize = true, Anchor = AnchorStyles.Bottom | AnchorStyles.Left };
        Controls.Add(lblPhone);

        lblWebsite = new LinkLabel { Text = "Portal", Font = new Font("Segoe UI", 9f), Location = new Point(140, 520), AutoSize = true, Anchor = AnchorStyles.Bottom | AnchorStyles.Left };
        lblWebsite.LinkClicked += (s, e) =>
        {
            // The URL is read at click time, so a portal URL changed later is the one opened. An
            // empty URL does nothing, and a failure is logged rather than thrown.
            var url = _configManager?.CurrentConfig.PortalUrl;
            if (string.IsNullOrEmpty(url))
                return;
            try
            {
                Process.Start(url);
            }
            catch (Exception ex)
            {
                LogMessage($"Could not open {url}: {ex.Message}");
            }
        };
        Controls.Add(lblWebsite);

        lblEmail = new LinkLabel { Text = "", Font = new Font("Segoe UI", 9f), Location = new Point(300, 520), AutoSize = true, Anchor = AnchorStyles.Bottom | AnchorStyles.Left };
        Controls.Add(lblEmail);
    }

    /// <summary>
    /// Closing the window hides it to the tray and the agent keeps running; Exit in the tray menu
    /// stops the agent and ends the program.
    /// </summary>
    private void InitializeSystemTray()
    {
        _trayMenu = new ContextMenuStrip();
        _trayMenu.Items.Add("Show", null, (s, e) => ShowFromTray());
        _trayMenu.Items.Add("Exit", null, (s, e) =>
        {
            // The flag is set before Application.Exit so that the FormClosing handler below lets
            // the form close. The icon is hidden so it does not stay in the tray after exit.
            _exitRequested = true;
            if (_isRunning)
                StopAgent();
            _trayIcon!.Visible = false;
            Application.Exit();
        });

        _trayIcon = new NotifyIcon
        {
            Icon = Icon ?? SystemIcons.Application,
            Text = "DalteLin Agent",
            ContextMenuStrip = _trayMenu,
            Visible = true
        };
        _trayIcon.DoubleClick += (s, e) => ShowFromTray();

        FormClosing += (s, e) =>
        {
            // Only a close started by the user is turned into a hide with a balloon tip; Windows
            // shutdown and Application.Exit pass through.
            if (_exitRequested || e.CloseReason != CloseReason.UserClosing)
                return;
            e.Cancel = true;
            Hide();
            _trayIcon.ShowBalloonTip(2000, "DalteLin Agent", "The agent keeps running in the tray.", ToolTipIcon.Info);
        };
    }

    private void ShowFromTray()
    {
        Show();
        WindowState = FormWindowState.Normal;
        Activate();
    }

    private void BtnInstallService_Click(object? sender, EventArgs e)
    {
        // sc.exe needs a space after "binPath=" and "start=". The executable path is wrapped in
        // escaped quotes so a path with spaces stays one token, and --service follows it as the
        // program's argument.
        var output = RunSc($"create {ServiceName} binPath= \"\\\"{typeof(MainForm).Assembly.Location}\\\" --service\" start= auto DisplayName= \"DalteLin Agent\"");
        LogMessage("Install service: " + output.Trim());
        UpdateServiceStatus();
    }

    private void BtnUninstallService_Click(object? sender, EventArgs e)
    {
        var output = RunSc($"delete {ServiceName}");
        LogMessage("Uninstall service: " + output.Trim());
        UpdateServiceStatus();
    }

    private void BtnStartService_Click(object? sender, EventArgs e)
    {
        var output = RunSc($"start {ServiceName}");
        // A start of a missing service answers with error 1060, which ParseServiceState turns into
        // "Not installed".
        if (ParseServiceState(output) == "Not installed")
            MessageBox.Show("The service is not installed. Install it first.", "Service Not Installed",
                MessageBoxButtons.OK, MessageBoxIcon.Warning);
        LogMessage("Start service: " + output.Trim());
        UpdateServiceStatus();
    }

    private void BtnStopService_Click(object? sender, EventArgs e)
    {
        var output = RunSc($"stop {ServiceName}");
        LogMessage("Stop service: " + output.Trim());
        UpdateServiceStatus();
    }

    private void UpdateServiceStatus()
    {
        var state = ParseServiceState(RunSc($"query {ServiceName}"));
        lblServiceStatusValue.Text = state;
        lblServiceStatusValue.ForeColor = state == "Running" ? Color.FromArgb(0, 150, 136)
            : state == "Stopped" ? Color.Orange : Color.Gray;
    }

    /// <summary>
    /// Reads the state from sc.exe's answer: error 1060 means the service does not exist.
    /// </summary>
    private static string ParseServiceState(string scOutput)
    {
        // The checks run in order: 1060 first, then RUNNING. Any other STATE line counts as
        // stopped, so "STATE : 2 START_PENDING" shows as "Stopped". Text without STATE shows as
        // "Unknown".
        if (scOutput.Contains("1060"))
            return "Not installed";
        if (scOutput.Contains("RUNNING"))
            return "Running";
        return scOutput.Contains("STATE") ? "Stopped" : "Unknown";
    }

    /// <summary>
    /// The Service Control Manager is driven through sc.exe; ServiceController is not available
    /// everywhere the agent runs.
    /// </summary>
    private static string RunSc(string arguments)
    {
        try
        {
            // Redirecting output requires UseShellExecute to be false, and CreateNoWindow keeps a
            // console window from flashing up.
            using var process = Process.Start(new ProcessStartInfo("sc.exe", arguments)
            {
                UseShellExecute = false,
                RedirectStandardOutput = true,
                CreateNoWindow = true
            })!;
            // The output is read to the end before waiting, so the child cannot stall on a full
            // pipe while this thread waits for it to exit.
            var output = process.StandardOutput.ReadToEnd();
            process.WaitForExit();
            return output;
        }
        catch (Exception ex)
        {
            // The exception message takes the place of the output, so callers log it and
            // ParseServiceState reads it like any other text.
            return ex.Message;
        }
    }
}
