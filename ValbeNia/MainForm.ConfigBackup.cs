/*
 * Builds two tabs of the main form and runs the config-backup one. InitializeConfigBackupTab lays
 * out credential, device-type, storage and schedule inputs, a target ListView and a log box. It
 * also creates the ConfigBackupManager and hooks up its completion event and portal-upload
 * delegate. The button handlers then add, remove, import, export, view and back up targets through
 * that manager. Each ListViewItem carries its BackupTarget in Tag, which the remove, view and
 * backup handlers read back, and RefreshBackupTargetList rebuilds the whole list after every
 * change. InitializeSnmpTestTab only builds the SNMP test inputs, and ToggleSnmpVersionFields
 * switches between the v2c and v3 control groups.
 */
using System.Drawing;
using ValbeNia.ConfigBackup;
using ValbeNia.Core.Models;
using ValbeNia.Discovery;

namespace ValbeNia;

public partial class MainForm
{
    /// <summary>
    /// Must run after configBackupTab exists, because the first Controls.Add dereferences it with
    /// the null-forgiving operator. Every handler wired here uses _configBackupManager with the
    /// same operator, so they rely on this method having finished.
    /// </summary>
    private void InitializeConfigBackupTab()
    {
        // y is the running top edge of each row: the title sits at 15, the input rows at 45 and
        // 73, the buttons at 101, the summary at 136 and the target list at 158.
        int y = 15;
        int margin = 15;

        // Title
        var lblTitle = new Label { Text = "Config Backup", Font = new Font("Segoe UI", 11f, FontStyle.Bold), Location = new Point(margin, y), AutoSize = true };
        configBackupTab!.Controls.Add(lblTitle);

        // Status
        lblBackupStatus = new Label { Text = "Ready", Font = new Font("Segoe UI", 10f), ForeColor = Color.Gray, Location = new Point(130, y + 2), AutoSize = true };
        configBackupTab.Controls.Add(lblBackupStatus);
        y += 30;

        // First row: IP and Credentials (compact)
        var lblIp = new Label { Text = "IP:", Font = new Font("Segoe UI", 9f), Location = new Point(margin, y + 3), AutoSize = true };
        configBackupTab.Controls.Add(lblIp);

        txtBackupIp = new TextBox { Font = new Font("Segoe UI", 9f), Location = new Point(35, y), Size = new Size(100, 23), PlaceholderText = "192.168.1.1" };
        configBackupTab.Controls.Add(txtBackupIp);

        var lblUser = new Label { Text = "User:", Font = new Font("Segoe UI", 9f), Location = new Point(140, y + 3), AutoSize = true };
        configBackupTab.Controls.Add(lblUser);

        txtBackupUsername = new TextBox { Font = new Font("Segoe UI", 9f), Location = new Point(175, y), Size = new Size(80, 23), PlaceholderText = "admin" };
        configBackupTab.Controls.Add(txtBackupUsername);

        var lblPass = new Label { Text = "Pwd:", Font = new Font("Segoe UI", 9f), Location = new Point(260, y + 3), AutoSize = true };
        configBackupTab.Controls.Add(lblPass);

        txtBackupPassword = new TextBox { Font = new Font("Segoe UI", 9f), Location = new Point(290, y), Size = new Size(80, 23), UseSystemPasswordChar = true };
        configBackupTab.Controls.Add(txtBackupPassword);

        // Device type dropdown on same row
        cmbDeviceType = new ComboBox { Font = new Font("Segoe UI", 9f), Location = new Point(375, y), Size = new Size(115, 23), DropDownStyle = ComboBoxStyle.DropDownList };
        // These strings become BackupTarget.DeviceType verbatim in BtnAddBackupTarget_Click, so
        // this exact spelling is what the manager receives.
        cmbDeviceType.Items.AddRange(new[] { "cisco_ios", "hp_procurve", "hp_aruba_os", "aruba_cx", "ruckus_icx", "juniper_junos", "ubiquiti_edgeswitch", "mikrotik_routeros", "fortinet_fortigate", "dell_powerconnect", "generic_linux" });
        cmbDeviceType.SelectedIndex = 0;
        configBackupTab.Controls.Add(cmbDeviceType);

        y += 28;

        // Second row: Storage and Schedule
        var lblStorage = new Label { Text = "Storage:", Font = new Font("Segoe UI", 9f), Location = new Point(margin, y + 3), AutoSize = true };
        configBackupTab.Controls.Add(lblStorage);

        // Item order matters because BtnAddBackupTarget_Click casts SelectedIndex straight to
        // BackupStorageLocation, so Local, Portal and Both must line up with that enum's values 0,
        // 1 and 2.
        cmbStorageLocation = new ComboBox { Font = new Font("Segoe UI", 9f), Location = new Point(70, y), Size = new Size(100, 23), DropDownStyle = ComboBoxStyle.DropDownList };
        cmbStorageLocation.Items.AddRange(new[] { "Local", "Portal", "Both" });
        cmbStorageLocation.SelectedIndex = 0;
        configBackupTab.Controls.Add(cmbStorageLocation);

        var lblSched = new Label { Text = "Schedule:", Font = new Font("Segoe UI", 9f), Location = new Point(180, y + 3), AutoSize = true };
        configBackupTab.Controls.Add(lblSched);

        // The same coupling applies to BackupScheduleType, and it works both ways:
        // RefreshBackupTargetList looks up the display text with Items[(int)target.ScheduleType],
        // so a schedule value outside 0 to 4 throws there.
        cmbScheduleType = new ComboBox { Font = new Font("Segoe UI", 9f), Location = new Point(240, y), Size = new Size(90, 23), DropDownStyle = ComboBoxStyle.DropDownList };
        cmbScheduleType.Items.AddRange(new[] { "Daily", "Weekly", "Custom", "Hourly", "5 Min (Test)" });
        cmbScheduleType.SelectedIndex = 0;
        configBackupTab.Controls.Add(cmbScheduleType);

        y += 28;

        // Third row: Buttons (compact)
        btnAddBackupTarget = new Button { Text = "Add Target", Font = new Font("Segoe UI", 9f), Size = new Size(90, 25), Location = new Point(margin, y), BackColor = Color.FromArgb(0, 150, 136), ForeColor = Color.White, FlatStyle = FlatStyle.Flat };
        btnAddBackupTarget.FlatAppearance.BorderSize = 0;
        btnAddBackupTarget.Click += BtnAddBackupTarget_Click;
        configBackupTab.Controls.Add(btnAddBackupTarget);

        btnBackupNow = new Button { Text = "Backup Now", Font = new Font("Segoe UI", 9f), Size = new Size(90, 25), Location = new Point(110, y) };
        btnBackupNow.Click += BtnBackupNow_Click;
        configBackupTab.Controls.Add(btnBackupNow);

        btnRemoveBackupTarget = new Button { Text = "Remove", Font = new Font("Segoe UI", 9f), Size = new Size(70, 25), Location = new Point(205, y) };
        btnRemoveBackupTarget.Click += BtnRemoveBackupTarget_Click;
        configBackupTab.Controls.Add(btnRemoveBackupTarget);

        var btnClear = new Button { Text = "Clear All", Font = new Font("Segoe UI", 9f), Size = new Size(60, 25), Location = new Point(278, y) };
        btnClear.Click += BtnRemoveAllBackupTargets_Click;
        configBackupTab.Controls.Add(btnClear);

        btnViewConfig = new Button { Text = "View Config", Font = new Font("Segoe UI", 9f), Size = new Size(75, 25), Location = new Point(342, y) };
        btnViewConfig.Click += BtnViewConfig_Click;
        configBackupTab.Controls.Add(btnViewConfig);

        // Import/Export on same row
        var btnImport = new Button { Text = "Import", Font = new Font("Segoe UI", 9f), Size = new Size(55, 25), Location = new Point(420, y) };
        btnImport.Click += BtnImportBackupCsv_Click;
        configBackupTab.Controls.Add(btnImport);

        var btnExport = new Button { Text = "Export", Font = new Font("Segoe UI", 9f), Size = new Size(55, 25), Location = new Point(478, y) };
        btnExport.Click += BtnExportBackupCsv_Click;
        configBackupTab.Controls.Add(btnExport);

        y += 35;

        // Summary
        lblBackupSummary = new Label { Text = "0 targets | 0 successful | 0 failed", Font = new Font("Segoe UI", 9f), Location = new Point(margin, y), AutoSize = true };
        configBackupTab.Controls.Add(lblBackupSummary);

        y += 22;

        // Targets list - compact, fills remaining space minus log
        lvBackupTargets = new ListView
        {
            Location = new Point(margin, y),
            Size = new Size(475, 110),
            View = View.Details,
            FullRowSelect = true,
            GridLines = true,
            MultiSelect = true,
            Font = new Font("Segoe UI", 9f)
        };
        lvBackupTargets.Columns.Add("IP Address", 95);
        lvBackupTargets.Columns.Add("Hostname", 95);
        lvBackupTargets.Columns.Add("Type", 80);
        lvBackupTargets.Columns.Add("Storage", 55);
        lvBackupTargets.Columns.Add("Schedule", 55);
        lvBackupTargets.Columns.Add("Last Backup", 80);
        lvBackupTargets.Columns.Add("Status", 55);
        configBackupTab.Controls.Add(lvBackupTargets);

        // Log area at bottom - compact
        txtBackupLog = new TextBox
        {
            Multiline = true,
            ScrollBars = ScrollBars.Vertical,
            ReadOnly = true,
            Font = new Font("Consolas", 8f),
            Location = new Point(margin, y + 115),
            Size = new Size(475, 50),
            BackColor = Color.FromArgb(30, 30, 30),
            ForeColor = Color.LightGreen
        };
        configBackupTab.Controls.Add(txtBackupLog);

        // Add resize handler to make layout dynamic
        configBackupTab.Resize += (s, ev) =>
        {
            // Recomputes everything from the tab's client size on every resize: the log stays
            // pinned to the bottom and the list takes the rest. For a 600×400 client area the log
            // lands at y 350 with size 570×45. The list keeps its top at 158 and gets 400 − 55 −
            // 158 − 3 = 184 pixels of height.
            int logHeight = 55;
            int tabWidth = configBackupTab.ClientSize.Width;
            int tabHeight = configBackupTab.ClientSize.Height;

            // Resize log to bottom
            txtBackupLog.Location = new Point(margin, tabHeight - logHeight + 5);
            txtBackupLog.Size = new Size(tabWidth - (margin * 2), logHeight - 10);

            // Resize targets list to fill middle
            int targetsHeight = tabHeight - logHeight - lvBackupTargets.Top - 3;
            // A floor of 40 pixels means a very short tab never gives the ListView a zero or
            // negative height, though the list can then overlap the log.
            if (targetsHeight < 40) targetsHeight = 40;
            lvBackupTargets.Size = new Size(tabWidth - (margin * 2), targetsHeight);
        };
        configBackupTab.PerformLayout();

        // Initialize the manager
        _configBackupManager = new ConfigBackupManager(Serilog.Log.Logger);
        // Subscribed before any backup can run, so both scheduled and manual results reach the log
        // and the list.
        _configBackupManager.BackupCompleted += ConfigBackupManager_BackupCompleted;

        // Wire up portal upload
        _configBackupManager.UploadToPortalAsync = async (encryptedData, metadata, ct) =>
        {
            // The delegate reports success back to the manager as a bool. It returns false without
            // sending anything when no cloud client exists. The ip_address metadata entry is used
            // only in the log lines, and falls back to a question mark.
            var ip = metadata.GetValueOrDefault("ip_address", "?");
            if (_cloudClient == null)
            {
                BackupLog($"UPLOAD SKIP: {ip} - CloudClient is null (agent not started?)");
                return false;
            }
            BackupLog($"UPLOADING: {ip} ({encryptedData.Length:N0} bytes encrypted)");
            var ok = await _cloudClient.UploadConfigBackupAsync(encryptedData, metadata, ct);
            BackupLog($"UPLOAD {(ok ? "OK" : "FAILED")}: {ip}");
            return ok;
        };

        // Needs both the manager and cmbScheduleType, so this call has to stay after both are
        // created.
        RefreshBackupTargetList();
    }

    /// <summary>
    /// Puts the v2c and v3 input groups in overlapping positions, so only the group that
    /// ToggleSnmpVersionFields makes visible shows up. Below them come a Run Test button, a status
    /// label and a results box.
    /// </summary>
    private void InitializeSnmpTestTab()
    {
        // Rows fall at 15, 43 and 71, and the two v3 rows use 71 and 97. After the 54-pixel jump
        // the button sits at 125 and the results box at 159.
        int y = 15;
        int margin = 15;
        int labelWidth = 95;

        // Title
        var lblTitle = new Label { Text = "SNMP Connectivity Test", Font = new Font("Segoe UI", 11f, FontStyle.Bold), Location = new Point(margin, y), AutoSize = true };
        snmpTestTab!.Controls.Add(lblTitle);
        y += 28;

        // Target IP
        var lblIp = new Label { Text = "Target IP:", Font = new Font("Segoe UI", 9f, FontStyle.Bold), Location = new Point(margin, y + 3), AutoSize = true };
        snmpTestTab.Controls.Add(lblIp);

        txtSnmpTestIp = new TextBox { Font = new Font("Segoe UI", 10f), Location = new Point(labelWidth, y), Size = new Size(150, 25), PlaceholderText = "e.g. 10.101.0.50" };
        snmpTestTab.Controls.Add(txtSnmpTestIp);

        // Version dropdown (same row)
        var lblVer = new Label { Text = "Version:", Font = new Font("Segoe UI", 9f, FontStyle.Bold), Location = new Point(255, y + 3), AutoSize = true };
        snmpTestTab.Controls.Add(lblVer);

        cmbSnmpTestVersion = new ComboBox { Font = new Font("Segoe UI", 9f), Location = new Point(315, y), Size = new Size(70, 23), DropDownStyle = ComboBoxStyle.DropDownList };
        cmbSnmpTestVersion.Items.AddRange(new object[] { "v2c", "v3" });
        cmbSnmpTestVersion.SelectedIndex = 0;
        // Fires whenever the version selection changes and swaps which control group is visible.
        cmbSnmpTestVersion.SelectedIndexChanged += (s, e) => ToggleSnmpVersionFields();
        snmpTestTab.Controls.Add(cmbSnmpTestVersion);

        y += 28;

        // Community (v2c)
        var lblCommunity = new Label { Text = "Community:", Font = new Font("Segoe UI", 9f, FontStyle.Bold), Location = new Point(margin, y + 3), AutoSize = true };
        snmpTestTab.Controls.Add(lblCommunity);
        // Registered in the v2c group so ToggleSnmpVersionFields hides it when v3 is chosen; the
        // first v3 row below reuses this same position.
        _snmpV2Controls.Add(lblCommunity);

        txtSnmpTestCommunity = new TextBox { Font = new Font("Segoe UI", 10f), Location = new Point(labelWidth, y), Size = new Size(150, 25), PlaceholderText = "public" };
        snmpTestTab.Controls.Add(txtSnmpTestCommunity);
        _snmpV2Controls.Add(txtSnmpTestCommunity);

        // v3 fields (hidden initially)
        // Row 1: Username + Auth protocol
        int v3y = y;

        // Starts hidden to match the default v2c selection made above; otherwise both groups would
        // show until the first version change.
        var lblV3User = new Label { Text = "Username:", Font = new Font("Segoe UI", 9f, FontStyle.Bold), Location = new Point(margin, v3y + 3), AutoSize = true, Visible = false };
        snmpTestTab.Controls.Add(lblV3User);
        _snmpV3Controls.Add(lblV3User);

        txtSnmpTestV3User = new TextBox { Font = new Font("Segoe UI", 9f), Location = new Point(labelWidth, v3y), Size = new Size(140, 23), Visible = false };
        snmpTestTab.Controls.Add(txtSnmpTestV3User);
        _snmpV3Controls.Add(txtSnmpTestV3User);

        // Same row: Auth protocol + key
        var lblAuthProto = new Label { Text = "Auth:", Font = new Font("Segoe UI", 9f, FontStyle.Bold), Location = new Point(240, v3y + 3), AutoSize = true, Visible = false };
        snmpTestTab.Controls.Add(lblAuthProto);
        _snmpV3Controls.Add(lblAuthProto);

        cmbSnmpTestV3AuthProto = new ComboBox { Font = new Font("Segoe UI", 9f), Location = new Point(275, v3y), Size = new Size(65, 23), DropDownStyle = ComboBoxStyle.DropDownList, Visible = false };
        cmbSnmpTestV3AuthProto.Items.AddRange(new object[] { "MD5", "SHA", "SHA256" });
        // Index 1 preselects SHA; the privacy dropdown below likewise preselects AES.
        cmbSnmpTestV3AuthProto.SelectedIndex = 1;
        snmpTestTab.Controls.Add(cmbSnmpTestV3AuthProto);
        _snmpV3Controls.Add(cmbSnmpTestV3AuthProto);

        var lblAuthKey = new Label { Text = "Key:", Font = new Font("Segoe UI", 9f, FontStyle.Bold), Location = new Point(345, v3y + 3), AutoSize = true, Visible = false };
        snmpTestTab.Controls.Add(lblAuthKey);
        _snmpV3Controls.Add(lblAuthKey);

        txtSnmpTestV3AuthKey = new TextBox { Font = new Font("Segoe UI", 9f), Location = new Point(375, v3y), Size = new Size(115, 23), UseSystemPasswordChar = true, Visible = false };
        snmpTestTab.Controls.Add(txtSnmpTestV3AuthKey);
        _snmpV3Controls.Add(txtSnmpTestV3AuthKey);

        v3y += 26;

        // Row 2: Privacy protocol + key
        var lblPrivProto = new Label { Text = "Privacy:", Font = new Font("Segoe UI", 9f, FontStyle.Bold), Location = new Point(margin, v3y + 3), AutoSize = true, Visible = false };
        snmpTestTab.Controls.Add(lblPrivProto);
        _snmpV3Controls.Add(lblPrivProto);

        cmbSnmpTestV3PrivProto = new ComboBox { Font = new Font("Segoe UI", 9f), Location = new Point(labelWidth, v3y), Size = new Size(65, 23), DropDownStyle = ComboBoxStyle.DropDownList, Visible = false };
        cmbSnmpTestV3PrivProto.Items.AddRange(new object[] { "DES", "AES", "AES256" });
        cmbSnmpTestV3PrivProto.SelectedIndex = 1;
        snmpTestTab.Controls.Add(cmbSnmpTestV3PrivProto);
        _snmpV3Controls.Add(cmbSnmpTestV3PrivProto);

        var lblPrivKey = new Label { Text = "Key:", Font = new Font("Segoe UI", 9f, FontStyle.Bold), Location = new Point(170, v3y + 3), AutoSize = true, Visible = false };
        snmpTestTab.Controls.Add(lblPrivKey);
        _snmpV3Controls.Add(lblPrivKey);

        txtSnmpTestV3PrivKey = new TextBox { Font = new Font("Segoe UI", 9f), Location = new Point(200, v3y), Size = new Size(115, 23), UseSystemPasswordChar = true, Visible = false };
        snmpTestTab.Controls.Add(txtSnmpTestV3PrivKey);
        _snmpV3Controls.Add(txtSnmpTestV3PrivKey);

        // Steps past the community row and the second v3 row (28 + 26) whether or not the v3 rows
        // are visible, so the button doesn't move when the version changes.
        y += 54;

        // Run button
        btnRunSnmpTest = new Button
        {
            Text = "Run Test",
            Font = new Font("Segoe UI", 9f, FontStyle.Bold),
            Size = new Size(100, 28),
            Location = new Point(margin, y),
            BackColor = Color.FromArgb(0, 150, 136),
            ForeColor = Color.White,
            FlatStyle = FlatStyle.Flat,
            Cursor = Cursors.Hand
        };
        btnRunSnmpTest.FlatAppearance.BorderSize = 0;
        btnRunSnmpTest.Click += BtnRunSnmpTest_Click;
        snmpTestTab.Controls.Add(btnRunSnmpTest);

        lblSnmpTestStatus = new Label
        {
            Text = "",
            Font = new Font("Segoe UI", 9f),
            ForeColor = Color.Gray,
            Location = new Point(125, y + 5),
            AutoSize = true
        };
        snmpTestTab.Controls.Add(lblSnmpTestStatus);

        // The results box starts at y 159 with height 310 − 159 = 151. Anchoring it on all four
        // sides lets it grow with the tab without a resize handler.
        y += 34;

        // Results
        txtSnmpTestResults = new TextBox
        {
            Multiline = true,
            ScrollBars = ScrollBars.Vertical,
            ReadOnly = true,
            Font = new Font("Consolas", 9f),
            Location = new Point(margin, y),
            Size = new Size(475, 310 - y),
            BackColor = Color.FromArgb(30, 30, 30),
            ForeColor = Color.LightGreen,
            Anchor = AnchorStyles.Top | AnchorStyles.Left | AnchorStyles.Right | AnchorStyles.Bottom
        };
        snmpTestTab.Controls.Add(txtSnmpTestResults);
    }

    private void ToggleSnmpVersionFields()
    {
        // Any selection other than the literal v3, including a null SelectedItem, counts as v2c.
        bool isV3 = cmbSnmpTestVersion?.SelectedItem?.ToString() == "v3";
        foreach (var ctrl in _snmpV2Controls) ctrl.Visible = !isV3;
        foreach (var ctrl in _snmpV3Controls) ctrl.Visible = isV3;
    }

    private void BtnAddBackupTarget_Click(object? sender, EventArgs e)
    {
        // Only the IP and username are trimmed; the password is stored exactly as typed.
        var ip = txtBackupIp.Text.Trim();
        var username = txtBackupUsername.Text.Trim();
        // IPAddress.TryParse also accepts IPv6 literals and shortened IPv4 forms, so this check
        // turns away host names and blanks rather than requiring a dotted quad.
        if (!System.Net.IPAddress.TryParse(ip, out _) || string.IsNullOrEmpty(username))
        {
            MessageBox.Show("Please enter a valid IP address and a username.", "Target Incomplete",
                MessageBoxButtons.OK, MessageBoxIcon.Warning);
            return;
        }

        // The enum casts rely on the dropdown order set up in InitializeConfigBackupTab. The
        // device type falls back to cisco_ios only if nothing is selected.
        _configBackupManager!.AddTarget(new BackupTarget
        {
            IpAddress = ip,
            Username = username,
            Password = txtBackupPassword.Text,
            DeviceType = cmbDeviceType.SelectedItem?.ToString() ?? "cisco_ios",
            StorageLocation = (BackupStorageLocation)cmbStorageLocation.SelectedIndex,
            ScheduleType = (BackupScheduleType)cmbScheduleType.SelectedIndex
        });
        BackupLog($"Target added: {ip} ({cmbDeviceType.SelectedItem})");
        // Only the IP and password are cleared; the username and dropdowns are kept so the next
        // target can reuse them.
        txtBackupIp.Clear();
        txtBackupPassword.Clear();
        RefreshBackupTargetList();
    }

    private void BtnRemoveBackupTarget_Click(object? sender, EventArgs e)
    {
        // Tag holds the BackupTarget that RefreshBackupTargetList placed there. The ListView is
        // rebuilt only after the loop, so the selection collection isn't modified while it is
        // being enumerated. With nothing selected, the loop does nothing.
        foreach (ListViewItem item in lvBackupTargets.SelectedItems)
            _configBackupManager!.RemoveTarget((BackupTarget)item.Tag);
        RefreshBackupTargetList();
    }

    private void BtnRemoveAllBackupTargets_Click(object? sender, EventArgs e)
    {
        // Any answer other than Yes, including closing the box, leaves the targets untouched.
        if (MessageBox.Show("Remove all backup targets?", "Clear All",
                MessageBoxButtons.YesNo, MessageBoxIcon.Question) != DialogResult.Yes)
            return;
        _configBackupManager!.ClearTargets();
        BackupLog("All targets removed");
        RefreshBackupTargetList();
    }

    /// <summary>
    /// Backs up the selected targets, or all of them when none is selected, one after another.
    /// </summary>
    private async void BtnBackupNow_Click(object? sender, EventArgs e)
    {
        // A selection limits the run to those rows; otherwise the manager's own Targets collection
        // is used as is.
        var targets = lvBackupTargets.SelectedItems.Count > 0
            ? lvBackupTargets.SelectedItems.Cast<ListViewItem>().Select(i => (BackupTarget)i.Tag).ToList()
            : _configBackupManager!.Targets;
        if (targets.Count == 0)
            return;

        // The button stays disabled until every awaited backup finishes, so a second click can't
        // start an overlapping run.
        btnBackupNow.Enabled = false;
        lblBackupStatus.Text = "Backing up...";
        lblBackupStatus.ForeColor = Color.Orange;
        // Awaited one at a time, so each device is contacted only after the previous backup has
        // returned.
        foreach (var target in targets)
        {
            BackupLog($"Backing up {target.IpAddress}...");
            await _configBackupManager!.BackupNowAsync(target);
        }
        // Restored after the loop, and the final refresh shows the new Last Backup and Status
        // values.
        btnBackupNow.Enabled = true;
        lblBackupStatus.Text = "Ready";
        lblBackupStatus.ForeColor = Color.Gray;
        RefreshBackupTargetList();
    }

    private void BtnViewConfig_Click(object? sender, EventArgs e)
    {
        if (lvBackupTargets.SelectedItems.Count == 0)
        {
            MessageBox.Show("Please select a target.", "No Selection", MessageBoxButtons.OK, MessageBoxIcon.Information);
            return;
        }
        // With several rows selected, only the first one is shown.
        var target = (BackupTarget)lvBackupTargets.SelectedItems[0].Tag;
        var config = _configBackupManager!.GetLastConfig(target);
        if (config == null)
        {
            MessageBox.Show($"No configuration has been backed up for {target.IpAddress} yet.", "No Backup",
                MessageBoxButtons.OK, MessageBoxIcon.Information);
            return;
        }

        // Each click opens a separate modeless window owned by the main form, so several configs
        // can be open side by side.
        var viewer = new Form { Text = $"Configuration - {target.IpAddress}", Size = new Size(700, 550), StartPosition = FormStartPosition.CenterParent };
        // Line endings are first collapsed to \n and then expanded to Environment.NewLine, because
        // a multiline TextBox breaks lines only on CRLF. On Windows, "a\nb\r\nc" becomes
        // "a\r\nb\r\nc".
        viewer.Controls.Add(new TextBox
        {
            Multiline = true,
            ReadOnly = true,
            ScrollBars = ScrollBars.Both,
            WordWrap = false,
            Font = new Font("Consolas", 9f),
            Dock = DockStyle.Fill,
            Text = config.Replace("\r\n", "\n").Replace("\n", Environment.NewLine)
        });
        viewer.Show(this);
    }

    private void BtnExportBackupCsv_Click(object? sender, EventArgs e)
    {
        // The using declaration disposes the dialog when the method returns, including on cancel.
        using var dialog = new SaveFileDialog { Filter = "CSV files (*.csv)|*.csv", FileName = "backup_targets.csv" };
        if (dialog.ShowDialog() != DialogResult.OK)
            return;
        _configBackupManager!.ExportCsv(dialog.FileName);
        // The logged count is read after the export, from the manager's current TargetCount.
        BackupLog($"Exported {_configBackupManager.TargetCount} targets to {dialog.FileName}");
    }

    private void BtnImportBackupCsv_Click(object? sender, EventArgs e)
    {
        using var dialog = new OpenFileDialog { Filter = "CSV files (*.csv)|*.csv" };
        if (dialog.ShowDialog() != DialogResult.OK)
            return;
        // ImportCsv's return value is logged as the number added, and the list is then rebuilt
        // from the manager.
        var added = _configBackupManager!.ImportCsv(dialog.FileName);
        BackupLog($"Imported {added} targets from {dialog.FileName}");
        RefreshBackupTargetList();
    }

    /// <summary>
    /// Rebuilds every row from the manager's targets instead of updating rows in place, and stores
    /// each BackupTarget in its item's Tag for the remove, view and backup handlers. It touches
    /// controls, which is why the completion handler reaches it through BeginInvoke.
    /// </summary>
    private void RefreshBackupTargetList()
    {
        var targets = _configBackupManager!.Targets;
        // BeginUpdate and EndUpdate suppress redrawing while all rows are cleared and re-added.
        lvBackupTargets.BeginUpdate();
        lvBackupTargets.Items.Clear();
        foreach (var target in targets)
        {
            // Column order matches the headers added in InitializeConfigBackupTab. Last Backup is
            // shown in local time as month-day hour:minute. Status stays blank until LastBackup
            // has a value, even though LastStatus always has one.
            lvBackupTargets.Items.Add(new ListViewItem(new[]
            {
                target.IpAddress,
                target.Hostname ?? "",
                target.DeviceType,
                target.StorageLocation.ToString(),
                cmbScheduleType.Items[(int)target.ScheduleType].ToString(),
                target.LastBackup?.ToLocalTime().ToString("MM-dd HH:mm") ?? "Never",
                target.LastBackup.HasValue ? target.LastStatus.ToString() : ""
            }) { Tag = target });
        }
        lvBackupTargets.EndUpdate();
        // NoChange counts as successful alongside Success. Three targets with Success, NoChange
        // and Failed read "3 targets | 2 successful | 1 failed".
        lblBackupSummary.Text = $"{targets.Count} targets | " +
            $"{targets.Count(t => t.LastStatus is BackupStatus.Success or BackupStatus.NoChange)} successful | " +
            $"{targets.Count(t => t.LastStatus == BackupStatus.Failed)} failed";
    }

    /// <summary>
    /// Raised on the backup's thread, for scheduled runs as well as Backup Now.
    /// </summary>
    private void ConfigBackupManager_BackupCompleted(object? sender, (BackupTarget Target, DeviceBackup Backup) e)
    {
        var backup = e.Backup;
        // A failure logs the error message. Otherwise the log shows the status name in capitals,
        // the size with thousands separators and the first 12 characters of the hash. The slice
        // therefore needs a hash that is null or at least 12 characters long.
        BackupLog(backup.Status == BackupStatus.Failed
            ? $"FAILED: {e.Target.IpAddress} - {backup.ErrorMessage}"
            : $"{backup.Status.ToString().ToUpperInvariant()}: {e.Target.IpAddress} ({backup.SizeBytes:N0} bytes, hash {backup.Hash?[..12]})");
        // BeginInvoke needs a window handle, so a result that arrives before the form has one
        // skips the refresh. Because the list is always rebuilt from the manager, the next refresh
        // still shows it.
        if (IsHandleCreated)
            BeginInvoke(new Action(RefreshBackupTargetList));
    }
}
