/*
 * Runs a manual SNMP test from the form and builds the Traps, Terminal and Settings tabs, with the
 * log and status helpers those tabs use. The test handler checks the input fields and builds
 * one-off SnmpSettings and DiscoverySettings. It then calls SnmpDiscovery for either a v2c or a v3
 * system query, and on a non-empty reply it also probes the device type, writing every step
 * through AppendTestResult. Each Initialize*Tab method places its controls top to bottom with a
 * running yPos offset and stores the key ones in form fields. TrapLog, TerminalLog and
 * UpdateTrapStatus later read those fields, so the tabs must be built before those helpers are
 * used. The two log helpers marshal onto the UI thread and cap their text at 50,000 characters,
 * while UpdateTrapStatus pulls its counters from _monitoringManager.
 */
using ValbeNia.Core.Configuration;
using ValbeNia.Discovery;

namespace ValbeNia;

/// <summary>
/// Main configuration form for DalteLin Agent with tabbed interface
/// </summary>
public partial class MainForm : Form
{
    #region SNMP Test Handlers

    /// <summary>
    /// Runs a manual SNMP test against a specific device using the configured community/credentials.
    /// </summary>
    private async void BtnRunSnmpTest_Click(object? sender, EventArgs e)
    {
        // Trimming first means an address of only spaces counts as empty and is rejected below.
        var ip = txtSnmpTestIp.Text.Trim();
        if (string.IsNullOrEmpty(ip))
        {
            MessageBox.Show("Please enter a target IP address.", "IP Required",
                MessageBoxButtons.OK, MessageBoxIcon.Warning);
            return;
        }

        // With nothing selected this falls back to "v2c". Any value other than exactly "v2c" takes
        // the v3 branch below.
        var version = cmbSnmpTestVersion.SelectedItem?.ToString() ?? "v2c";

        // The button stays disabled while the queries are awaited, so a second click cannot start
        // an overlapping run. The finally block turns it back on, including after the early return
        // for a missing v3 username.
        btnRunSnmpTest.Enabled = false;
        lblSnmpTestStatus.Text = "Testing...";
        lblSnmpTestStatus.ForeColor = Color.Orange;
        txtSnmpTestResults.Clear();

        try
        {
            // Use a generous timeout for tray app test (not the 2s discovery timeout)
            var snmpConfig = _configManager?.CurrentConfig?.Snmp ?? new SnmpSettings();
            // Timeout and retries are raised but never lowered. For example, a configured 2000 ms
            // with 1 retry becomes 10000 ms with 2 retries, while a configured 15000 ms with 3
            // retries is kept as it is.
            var testSnmpConfig = new SnmpSettings
            {
                TimeoutMs = Math.Max(snmpConfig.TimeoutMs, 10000), // at least 10s for manual test
                Retries = Math.Max(snmpConfig.Retries, 2),
                DefaultVersion = snmpConfig.DefaultVersion,
                DefaultCommunity = snmpConfig.DefaultCommunity
            };

            // An empty community box falls back to "public".
            var selectedCommunity = txtSnmpTestCommunity.Text.Trim();
            if (string.IsNullOrEmpty(selectedCommunity))
                selectedCommunity = "public";

            // These test settings carry only the one community typed in, not the list from the
            // saved configuration.
            var testConfig = new DiscoverySettings
            {
                SnmpCommunities = new List<string> { selectedCommunity },
                SnmpDiscoveryEnabled = true
            };
            var snmp = new SnmpDiscovery(testConfig, testSnmpConfig, Serilog.Log.Logger);
            // The elapsed time is measured from here until after the main query only. The later
            // device-type probe is not counted.
            var startTime = DateTime.UtcNow;

            Dictionary<string, string> result;

            if (version == "v2c")
            {
                AppendTestResult($"SNMP v2c Test: {ip}  (timeout: {testSnmpConfig.TimeoutMs}ms)");
                // The community is printed only when it is "public". Any other value is shown as
                // asterisks so it does not appear in the results box.
                AppendTestResult("Community: " + (selectedCommunity == "public" ? "public" : "****"));
                AppendTestResult(new string('-', 50));

                result = await snmp.GetSystemInfoAsync(ip, selectedCommunity);
            }
            else // v3
            {
                var v3User = txtSnmpTestV3User.Text.Trim();
                var v3AuthProto = cmbSnmpTestV3AuthProto.SelectedItem?.ToString() ?? "SHA";
                var v3AuthKey = txtSnmpTestV3AuthKey.Text;
                var v3PrivProto = cmbSnmpTestV3PrivProto.SelectedItem?.ToString() ?? "AES";
                var v3PrivKey = txtSnmpTestV3PrivKey.Text;
                // The security level follows from which keys are filled in. A privacy key gives
                // authPriv even when the auth key is empty, an auth key alone gives authNoPriv,
                // and neither gives noAuthNoPriv.
                var v3Level = !string.IsNullOrEmpty(v3PrivKey) ? "authPriv"
                            : !string.IsNullOrEmpty(v3AuthKey) ? "authNoPriv" : "noAuthNoPriv";

                // This check runs inside the try, so the finally block still runs after the
                // return. The status label is cleared, but it keeps the orange colour set above.
                if (string.IsNullOrEmpty(v3User))
                {
                    // Field validation — this is user input, not platform-dependent
                    MessageBox.Show("SNMPv3 requires a username.", "Username Required",
                        MessageBoxButtons.OK, MessageBoxIcon.Warning);
                    btnRunSnmpTest.Enabled = true;
                    lblSnmpTestStatus.Text = "";
                    return;
                }

                AppendTestResult($"SNMP v3 Test: {ip}  (timeout: {testSnmpConfig.TimeoutMs}ms)");
                AppendTestResult($"User: {v3User}  Auth: {v3AuthProto}  Priv: {v3PrivProto}  Level: {v3Level}");
                AppendTestResult(new string('-', 50));

                result = await snmp.GetSystemInfoV3Async(ip, v3User, v3AuthProto, v3AuthKey,
                    v3PrivProto, v3PrivKey, v3Level);
            }

            var elapsed = (DateTime.UtcNow - startTime).TotalMilliseconds;

            // A non-empty dictionary counts as success and an empty one as no response. Failures
            // that throw are handled by the catch block instead.
            if (result.Count > 0)
            {
                lblSnmpTestStatus.Text = "SUCCESS";
                lblSnmpTestStatus.ForeColor = Color.FromArgb(0, 150, 136);

                AppendTestResult($"Result: SUCCESS ({elapsed:F0} ms)");
                AppendTestResult("");
                foreach (var kvp in result)
                    AppendTestResult($"  {kvp.Key,-14} = {kvp.Value}");

                AppendTestResult("");

                // Detect device type
                var detected = await snmp.ProbeSnmpAsync(ip);
                if (detected != null)
                {
                    AppendTestResult($"  Device Type    = {detected.DeviceType}");
                    if (!string.IsNullOrEmpty(detected.Vendor))
                        AppendTestResult($"  Vendor         = {detected.Vendor}");
                }

                AppendTestResult("");
                AppendTestResult("Device responds to SNMP. Names should update in the");
                AppendTestResult("portal within 60 seconds on the next monitoring cycle.");
            }
            else
            {
                lblSnmpTestStatus.Text = "FAILED";
                lblSnmpTestStatus.ForeColor = Color.Red;

                // The elapsed time is shown even on failure. A value close to the timeout suggests
                // the device never answered rather than refused.
                AppendTestResult($"Result: NO RESPONSE ({elapsed:F0} ms)");
                AppendTestResult("");
                AppendTestResult("Possible causes:");
                AppendTestResult("  - SNMP not enabled on the device");
                AppendTestResult("  - Wrong community string or v3 credentials");
                AppendTestResult("  - Device unreachable on UDP port 161");
                AppendTestResult("  - Firewall blocking SNMP traffic");
                AppendTestResult("  - VPN/remote access latency (try from local network)");
                // The last hint depends on the version: a v2c failure suggests trying v3, and a v3
                // failure points at the protocol or credential choice.
                if (version == "v2c")
                {
                    AppendTestResult("  - Device may only support SNMPv3 (try v3)");
                }
                else
                {
                    AppendTestResult("  - Wrong v3 auth/priv protocol or credentials");
                }
            }
        }
        catch (Exception ex)
        {
            // Any exception from either query ends up here. Only its message is shown in the
            // results box and written through LogMessage.
            lblSnmpTestStatus.Text = "ERROR";
            lblSnmpTestStatus.ForeColor = Color.Red;
            AppendTestResult($"Error: {ex.Message}");
            LogMessage($"SNMP test error: {ex.Message}");
        }
        finally
        {
            btnRunSnmpTest.Enabled = true;
        }
    }

    #endregion

    /// <summary>
    /// Builds the Traps tab top to bottom. yPos grows by each row's height (28, 25, 38) so later
    /// controls sit below earlier ones. lblTrapStatus, lblTrapStats and txtTrapLog are kept in
    /// fields for UpdateTrapStatus and TrapLog.
    /// </summary>
    private void InitializeTrapsTab()
    {
        int yPos = 15;
        int leftMargin = 15;

        var headerLabel = new Label
        {
            Text = "SNMP Trap Listener",
            Font = new Font("Segoe UI", 11f, FontStyle.Bold),
            Location = new Point(leftMargin, yPos),
            AutoSize = true
        };
        trapsTab.Controls.Add(headerLabel);

        // Placed at a fixed x of 180 on the header's row, just right of the bold title. The +2
        // offset lines its smaller font up with the title text.
        lblTrapStatus = new Label
        {
            Text = "Not started",
            Font = new Font("Segoe UI", 10f),
            ForeColor = Color.Gray,
            Location = new Point(180, yPos + 2),
            AutoSize = true
        };
        trapsTab.Controls.Add(lblTrapStatus);
        yPos += 28;

        // Stats row
        lblTrapStats = new Label
        {
            Text = "Received: 0 | Processed: 0 | Debounced: 0",
            Font = new Font("Segoe UI", 9f),
            ForeColor = Color.FromArgb(100, 100, 100),
            Location = new Point(leftMargin, yPos),
            AutoSize = true
        };
        trapsTab.Controls.Add(lblTrapStats);
        yPos += 25;

        // The "\n" splits this into two lines. The fixed 480x32 size is tall enough for both,
        // which is why yPos then moves down by 38.
        var infoLabel = new Label
        {
            Text = "Real-time SNMP trap messages from monitored switches. Configure switches with:\nsnmp-server host <agent-ip> community \"public\" trap-level all",
            Font = new Font("Segoe UI", 8.5f),
            ForeColor = Color.FromArgb(120, 120, 120),
            Location = new Point(leftMargin, yPos),
            Size = new Size(480, 32)
        };
        trapsTab.Controls.Add(infoLabel);
        yPos += 38;

        txtTrapLog = new TextBox
        {
            Multiline = true,
            ScrollBars = ScrollBars.Vertical,
            ReadOnly = true,
            Font = new Font("Consolas", 9f),
            Location = new Point(leftMargin, yPos),
            Size = new Size(475, 220),
            BackColor = Color.FromArgb(20, 20, 30),
            ForeColor = Color.FromArgb(0, 200, 255)
        };
        // Anchoring to all four sides makes the log grow and shrink with the tab when the window
        // is resized.
        txtTrapLog.Anchor = AnchorStyles.Top | AnchorStyles.Bottom | AnchorStyles.Left | AnchorStyles.Right;
        trapsTab.Controls.Add(txtTrapLog);
    }

    /// <summary>
    /// Adds a timestamped line to the trap log from any thread. It returns silently if the tab has
    /// not been built yet or the box has been disposed.
    /// </summary>
    private void TrapLog(string message)
    {
        try
        {
            // The timestamp is taken on the calling thread, so it shows when the event was logged,
            // not when the UI thread got round to displaying it.
            var line = $"[{DateTime.Now:HH:mm:ss}] {message}";

            if (txtTrapLog == null || txtTrapLog.IsDisposed)
                return;

            // When the caller is off the UI thread, the append is queued with BeginInvoke and the
            // caller does not wait. Lines still appear in the order they were queued.
            if (txtTrapLog.InvokeRequired)
            {
                txtTrapLog.BeginInvoke(new Action(() =>
                {
                    try
                    {
                        txtTrapLog.AppendText(line + Environment.NewLine);
                        // Once the text passes 50,000 characters, only the last 40,000 are kept.
                        // For example, 50,120 characters drop the oldest 10,120. The
                        // 10,000-character gap means trimming happens only now and then, not on
                        // every append, and the cut may land mid-line.
                        if (txtTrapLog.TextLength > 50000)
                            txtTrapLog.Text = txtTrapLog.Text[^40000..];
                    }
                    catch { /* Control disposed during shutdown */ }
                }));
            }
            else
            {
                txtTrapLog.AppendText(line + Environment.NewLine);
                if (txtTrapLog.TextLength > 50000)
                    txtTrapLog.Text = txtTrapLog.Text[^40000..];
            }
        }
        catch { /* Control disposed during shutdown */ }
    }

    /// <summary>
    /// Refreshes the status and counter labels from _monitoringManager and does nothing if there is
    /// none. It uses lblTrapStatus without a null check, so InitializeTrapsTab must have run first.
    /// </summary>
    private void UpdateTrapStatus()
    {
        if (_monitoringManager == null)
            return;

        var (isRunning, received, processed, debounced, lastTrap) = _monitoringManager.GetTrapStats();

        // Only lblTrapStatus is checked for thread access, since both labels belong to the same
        // tab and thread. Invoke is synchronous, unlike the log helpers, so the caller waits until
        // the labels are updated.
        if (lblTrapStatus.InvokeRequired)
        {
            lblTrapStatus.Invoke(new Action(() =>
            {
                lblTrapStatus.Text = isRunning ? "Listening" : "Not running";
                lblTrapStatus.ForeColor = isRunning ? Color.FromArgb(0, 150, 136) : Color.Gray;
                // The last-trap time is added only when there is one, and it is converted to local
                // time so it matches the log timestamps.
                lblTrapStats.Text = $"Received: {received} | Processed: {processed} | Debounced: {debounced}" +
                    (lastTrap.HasValue ? $" | Last: {lastTrap.Value.ToLocalTime():HH:mm:ss}" : "");
            }));
        }
        else
        {
            lblTrapStatus.Text = isRunning ? "Listening" : "Not running";
            lblTrapStatus.ForeColor = isRunning ? Color.FromArgb(0, 150, 136) : Color.Gray;
            lblTrapStats.Text = $"Received: {received} | Processed: {processed} | Debounced: {debounced}" +
                (lastTrap.HasValue ? $" | Last: {lastTrap.Value.ToLocalTime():HH:mm:ss}" : "");
        }
    }

    /// <summary>
    /// Builds the Terminal tab with the same layout as the Traps tab. The status label sits at x
    /// 140 because the header text is shorter, and txtTerminalLog is kept in a field for
    /// TerminalLog.
    /// </summary>
    private void InitializeTerminalTab()
    {
        int yPos = 15;
        int leftMargin = 15;

        // Header
        var headerLabel = new Label
        {
            Text = "Terminal Relay",
            Font = new Font("Segoe UI", 11f, FontStyle.Bold),
            Location = new Point(leftMargin, yPos),
            AutoSize = true
        };
        terminalTab.Controls.Add(headerLabel);

        lblTerminalStatus = new Label
        {
            Text = "Idle",
            Font = new Font("Segoe UI", 10f),
            ForeColor = Color.Gray,
            Location = new Point(140, yPos + 2),
            AutoSize = true
        };
        terminalTab.Controls.Add(lblTerminalStatus);
        yPos += 28;

        var infoLabel = new Label
        {
            Text = "SSH/Telnet relay sessions between portal and network devices.\nSessions appear here when a user opens a terminal from the portal Devices page.",
            Font = new Font("Segoe UI", 8.5f),
            ForeColor = Color.FromArgb(120, 120, 120),
            Location = new Point(leftMargin, yPos),
            Size = new Size(480, 32)
        };
        terminalTab.Controls.Add(infoLabel);
        yPos += 38;

        // Activity log
        txtTerminalLog = new TextBox
        {
            Multiline = true,
            ScrollBars = ScrollBars.Vertical,
            ReadOnly = true,
            Font = new Font("Consolas", 9f),
            Location = new Point(leftMargin, yPos),
            Size = new Size(475, 220),
            BackColor = Color.FromArgb(30, 30, 40),
            ForeColor = Color.FromArgb(180, 230, 160)
        };
        // Anchoring to all four sides lets the activity log resize with the window.
        txtTerminalLog.Anchor = AnchorStyles.Top | AnchorStyles.Bottom | AnchorStyles.Left | AnchorStyles.Right;
        terminalTab.Controls.Add(txtTerminalLog);
    }

    /// <summary>
    /// Works the same way as TrapLog but writes to the terminal log: the timestamp is taken on the
    /// calling thread, the append is queued when off the UI thread, and the text is trimmed from
    /// 50,000 down to its last 40,000 characters.
    /// </summary>
    private void TerminalLog(string message)
    {
        try
        {
            var line = $"[{DateTime.Now:HH:mm:ss}] {message}";

            if (txtTerminalLog == null || txtTerminalLog.IsDisposed)
                return;

            if (txtTerminalLog.InvokeRequired)
            {
                txtTerminalLog.BeginInvoke(new Action(() =>
                {
                    try
                    {
                        txtTerminalLog.AppendText(line + Environment.NewLine);
                        if (txtTerminalLog.TextLength > 50000)
                            txtTerminalLog.Text = txtTerminalLog.Text[^40000..];
                    }
                    catch { /* Control disposed during shutdown */ }
                }));
            }
            else
            {
                txtTerminalLog.AppendText(line + Environment.NewLine);
                if (txtTerminalLog.TextLength > 50000)
                    txtTerminalLog.Text = txtTerminalLog.Text[^40000..];
            }
        }
        catch { /* Control disposed during shutdown */ }
    }

    /// <summary>
    /// Builds the Settings tab: the portal URL, API key and backup passphrase fields, a save button
    /// with a status label, and the service controls. It ends by asking for the current service
    /// status once everything is in place.
    /// </summary>
    private void InitializeSettingsTab()
    {
        int yPos = 15;
        int leftMargin = 15;

        // Portal URL
        lblPortalUrl = new Label
        {
            Text = "Portal URL:",
            Font = new Font("Segoe UI", 10f, FontStyle.Bold),
            Location = new Point(leftMargin, yPos),
            AutoSize = true
        };
        settingsTab.Controls.Add(lblPortalUrl);
        yPos += 22;

        txtPortalUrl = new TextBox
        {
            Font = new Font("Segoe UI", 10f),
            Location = new Point(leftMargin, yPos),
            Size = new Size(470, 25),
            PlaceholderText = "https://rmm.yoursite.com"
        };
        settingsTab.Controls.Add(txtPortalUrl);
        yPos += 32;

        // API Key
        lblApiKey = new Label
        {
            Text = "API Key:",
            Font = new Font("Segoe UI", 10f, FontStyle.Bold),
            Location = new Point(leftMargin, yPos),
            AutoSize = true
        };
        settingsTab.Controls.Add(lblApiKey);
        yPos += 22;

        // UseSystemPasswordChar masks the key on screen. The Show button next to it switches the
        // mask on and off.
        txtApiKey = new TextBox
        {
            Font = new Font("Segoe UI", 10f),
            Location = new Point(leftMargin, yPos),
            Size = new Size(400, 25),
            PlaceholderText = "MRT_xxxxxxxxxxxxxxxxxxxxxxxxxxxxxxxx",
            UseSystemPasswordChar = true
        };
        settingsTab.Controls.Add(txtApiKey);

        // Show/Hide API Key button
        var btnShowApiKey = new Button
        {
            Text = "Show",
            Font = new Font("Segoe UI", 9f),
            Size = new Size(50, 25),
            Location = new Point(410, yPos)
        };
        // The button text names the action a click will perform: "Show" while the value is masked
        // and "Hide" while it is visible.
        btnShowApiKey.Click += (s, ev) =>
        {
            txtApiKey.UseSystemPasswordChar = !txtApiKey.UseSystemPasswordChar;
            btnShowApiKey.Text = txtApiKey.UseSystemPasswordChar ? "Show" : "Hide";
        };
        settingsTab.Controls.Add(btnShowApiKey);
        yPos += 32;

        // Backup Passphrase
        var lblBackupPassphrase = new Label
        {
            Text = "Backup Passphrase:",
            Font = new Font("Segoe UI", 10f, FontStyle.Bold),
            Location = new Point(leftMargin, yPos),
            AutoSize = true
        };
        settingsTab.Controls.Add(lblBackupPassphrase);
        yPos += 22;

        // This box is 390 wide, narrower than the URL box, so the Show button at x 410 fits on the
        // same row.
        txtBackupPassphraseField = new TextBox
        {
            Font = new Font("Segoe UI", 10f),
            Location = new Point(leftMargin, yPos),
            Size = new Size(390, 25),
            PlaceholderText = "Auto-generated if left blank",
            UseSystemPasswordChar = true
        };
        settingsTab.Controls.Add(txtBackupPassphraseField);

        var btnShowPassphrase = new Button
        {
            Text = "Show",
            Font = new Font("Segoe UI", 9f),
            Size = new Size(50, 25),
            Location = new Point(410, yPos)
        };
        btnShowPassphrase.Click += (s, ev) =>
        {
            txtBackupPassphraseField.UseSystemPasswordChar = !txtBackupPassphraseField.UseSystemPasswordChar;
            btnShowPassphrase.Text = txtBackupPassphraseField.UseSystemPasswordChar ? "Show" : "Hide";
        };
        settingsTab.Controls.Add(btnShowPassphrase);

        // The help text sits 26 pixels below the passphrase box without moving yPos itself. The
        // following step of 55 covers both the box and this line.
        var lblPassphraseHelp = new Label
        {
            Text = "Encrypts portal backups. Independent of API key. Save this passphrase securely!",
            Font = new Font("Segoe UI", 8f),
            ForeColor = Color.Gray,
            Location = new Point(leftMargin, yPos + 26),
            AutoSize = true
        };
        settingsTab.Controls.Add(lblPassphraseHelp);
        yPos += 55;

        // Save Settings Button
        btnSaveSettings = new Button
        {
            Text = "Save Settings",
            Font = new Font("Segoe UI", 10f, FontStyle.Bold),
            Size = new Size(130, 32),
            Location = new Point(leftMargin, yPos),
            BackColor = Color.FromArgb(0, 150, 136),
            ForeColor = Color.White,
            FlatStyle = FlatStyle.Flat,
            Cursor = Cursors.Hand
        };
        btnSaveSettings.FlatAppearance.BorderSize = 0;
        btnSaveSettings.Click += BtnSaveSettings_Click;
        settingsTab.Controls.Add(btnSaveSettings);

        // x 155 puts the label just past the 130-wide button that starts at x 15. The +8 offset
        // centres its smaller text against the 32-high button.
        lblSettingsStatus = new Label
        {
            Text = "",
            Font = new Font("Segoe UI", 9f),
            Location = new Point(155, yPos + 8),
            AutoSize = true
        };
        settingsTab.Controls.Add(lblSettingsStatus);
        yPos += 50;

        // Separator
        var separator = new Label
        {
            BorderStyle = BorderStyle.Fixed3D,
            Location = new Point(leftMargin, yPos),
            Size = new Size(470, 2)
        };
        settingsTab.Controls.Add(separator);
        yPos += 15;

        // Service Control Section
        var serviceHeader = new Label
        {
            Text = "Windows Service (Run at Startup)",
            Font = new Font("Segoe UI", 10f, FontStyle.Bold),
            Location = new Point(leftMargin, yPos),
            AutoSize = true
        };
        settingsTab.Controls.Add(serviceHeader);
        yPos += 28;

        lblServiceStatus = new Label
        {
            Text = "Service Status:",
            Font = new Font("Segoe UI", 9f),
            Location = new Point(leftMargin, yPos),
            AutoSize = true
        };
        settingsTab.Controls.Add(lblServiceStatus);

        // Starts as "Checking..." until UpdateServiceStatus replaces it. The offset of 90 places
        // it after the "Service Status:" caption.
        lblServiceStatusValue = new Label
        {
            Text = "Checking...",
            Font = new Font("Segoe UI", 9f, FontStyle.Bold),
            Location = new Point(leftMargin + 90, yPos),
            AutoSize = true
        };
        settingsTab.Controls.Add(lblServiceStatusValue);
        yPos += 30;

        // The four service buttons share one row, at offsets 0, 115, 215 and 290 from the left
        // margin.
        btnInstallService = new Button
        {
            Text = "Install Service",
            Font = new Font("Segoe UI", 9f),
            Size = new Size(110, 28),
            Location = new Point(leftMargin, yPos)
        };
        btnInstallService.Click += BtnInstallService_Click;
        settingsTab.Controls.Add(btnInstallService);

        btnUninstallService = new Button
        {
            Text = "Uninstall",
            Font = new Font("Segoe UI", 9f),
            Size = new Size(80, 28),
            Location = new Point(leftMargin + 115, yPos)
        };
        btnUninstallService.Click += BtnUninstallService_Click;
        settingsTab.Controls.Add(btnUninstallService);

        btnStartService = new Button
        {
            Text = "Start",
            Font = new Font("Segoe UI", 9f),
            Size = new Size(70, 28),
            Location = new Point(leftMargin + 215, yPos),
            BackColor = Color.FromArgb(0, 150, 136),
            ForeColor = Color.White,
            FlatStyle = FlatStyle.Flat
        };
        btnStartService.FlatAppearance.BorderSize = 0;
        btnStartService.Click += BtnStartService_Click;
        settingsTab.Controls.Add(btnStartService);

        btnStopService = new Button
        {
            Text = "Stop",
            Font = new Font("Segoe UI", 9f),
            Size = new Size(70, 28),
            Location = new Point(leftMargin + 290, yPos),
            BackColor = Color.FromArgb(200, 50, 50),
            ForeColor = Color.White,
            FlatStyle = FlatStyle.Flat
        };
        btnStopService.FlatAppearance.BorderSize = 0;
        btnStopService.Click += BtnStopService_Click;
        settingsTab.Controls.Add(btnStopService);

        // Update service status display
        UpdateServiceStatus();
    }
}
