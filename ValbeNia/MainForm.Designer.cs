using ValbeNia.Core;
using ValbeNia.Core.Models;
using ValbeNia.Discovery;
using ValbeNia.Monitors;

namespace ValbeNia;

public partial class MainForm
{

    // ══════════════════════════════════════════
    // Discovery Tab
    // ══════════════════════════════════════════

    private void InitializeDiscoveryTab()
    {
        var y = 15;
        var labelX = 15;

        var lblSubnet = new Label
        {
            Text = "Subnet:",
            Font = new Font("Segoe UI", 10F, FontStyle.Bold),
            Location = new Point(labelX, y + 3),
            AutoSize = true
        };
        discoveryTab.Controls.Add(lblSubnet);

        cmbSubnet = new ComboBox
        {
            Font = new Font("Segoe UI", 10F),
            Location = new Point(80, y),
            Size = new Size(200, 25),
            DropDownStyle = ComboBoxStyle.DropDown
        };
        discoveryTab.Controls.Add(cmbSubnet);

        btnRefreshSubnets = new Button
        {
            Text = "↻",
            Font = new Font("Segoe UI", 10F),
            Size = new Size(30, 25),
            Location = new Point(285, y)
        };
        btnRefreshSubnets.Click += BtnRefreshSubnets_Click;
        discoveryTab.Controls.Add(btnRefreshSubnets);

        btnRunDiscovery = new Button
        {
            Text = "Run Discovery",
            Font = new Font("Segoe UI", 9F, FontStyle.Bold),
            Size = new Size(100, 25),
            Location = new Point(325, y),
            BackColor = Color.FromArgb(0, 150, 136),
            ForeColor = Color.White,
            FlatStyle = FlatStyle.Flat,
            Cursor = Cursors.Hand
        };
        btnRunDiscovery.FlatAppearance.BorderSize = 0;
        btnRunDiscovery.Click += BtnRunDiscovery_Click;
        discoveryTab.Controls.Add(btnRunDiscovery);

        btnCancelDiscovery = new Button
        {
            Text = "Cancel",
            Font = new Font("Segoe UI", 9F),
            Size = new Size(60, 25),
            Location = new Point(430, y),
            Enabled = false
        };
        btnCancelDiscovery.Click += BtnCancelDiscovery_Click;
        discoveryTab.Controls.Add(btnCancelDiscovery);

        y += 35;

        prgDiscovery = new ProgressBar
        {
            Location = new Point(labelX, y),
            Size = new Size(395, 20),
            Style = ProgressBarStyle.Continuous
        };
        discoveryTab.Controls.Add(prgDiscovery);

        lblDiscoveryStatus = new Label
        {
            Text = "Ready",
            Font = new Font("Segoe UI", 9F),
            Location = new Point(415, y + 2),
            Size = new Size(80, 20)
        };
        discoveryTab.Controls.Add(lblDiscoveryStatus);

        y += 30;

        lvDiscoveredDevices = new ListView
        {
            Location = new Point(labelX, y),
            Size = new Size(475, 180),
            View = View.Details,
            FullRowSelect = true,
            GridLines = true,
            Font = new Font("Segoe UI", 9F)
        };
        lvDiscoveredDevices.Columns.Add("IP Address", 110);
        lvDiscoveredDevices.Columns.Add("Hostname", 120);
        lvDiscoveredDevices.Columns.Add("Vendor", 100);
        lvDiscoveredDevices.Columns.Add("Type", 80);
        lvDiscoveredDevices.Columns.Add("SNMP", 50);
        lvDiscoveredDevices.Anchor = AnchorStyles.Top | AnchorStyles.Bottom | AnchorStyles.Left | AnchorStyles.Right;
        discoveryTab.Controls.Add(lvDiscoveredDevices);

        y += 185;

        lblDeviceCount = new Label
        {
            Text = "0 devices found",
            Font = new Font("Segoe UI", 9F),
            Location = new Point(labelX, y + 5),
            AutoSize = true,
            Anchor = AnchorStyles.Bottom | AnchorStyles.Left
        };
        discoveryTab.Controls.Add(lblDeviceCount);

        btnUploadDiscovery = new Button
        {
            Text = "Upload Selected",
            Font = new Font("Segoe UI", 9F, FontStyle.Bold),
            Size = new Size(120, 28),
            Location = new Point(370, y),
            BackColor = Color.FromArgb(0, 120, 200),
            ForeColor = Color.White,
            FlatStyle = FlatStyle.Flat,
            Cursor = Cursors.Hand,
            Enabled = false,
            Anchor = AnchorStyles.Bottom | AnchorStyles.Left
        };
        btnUploadDiscovery.FlatAppearance.BorderSize = 0;
        btnUploadDiscovery.Click += BtnUploadDiscovery_Click;
        discoveryTab.Controls.Add(btnUploadDiscovery);

        RefreshSubnets();
    }

    // ══════════════════════════════════════════
    // Device Monitoring Tab
    // ══════════════════════════════════════════

    private void InitializeMonitoringTab()
    {
        var y = 15;
        var labelX = 15;

        var lblTitle = new Label
        {
            Text = "Device Monitoring",
            Font = new Font("Segoe UI", 11F, FontStyle.Bold),
            Location = new Point(labelX, y),
            AutoSize = true
        };
        monitoringTab.Controls.Add(lblTitle);

        lblMonitoringStatus = new Label
        {
            Text = "Stopped",
            Font = new Font("Segoe UI", 10F),
            ForeColor = Color.Gray,
            Location = new Point(150, y + 2),
            AutoSize = true
        };
        monitoringTab.Controls.Add(lblMonitoringStatus);

        btnStartMonitoring = new Button
        {
            Text = "Start",
            Font = new Font("Segoe UI", 9F),
            Size = new Size(70, 25),
            Location = new Point(350, y),
            BackColor = Color.FromArgb(0, 150, 136),
            ForeColor = Color.White,
            FlatStyle = FlatStyle.Flat
        };
        btnStartMonitoring.FlatAppearance.BorderSize = 0;
        btnStartMonitoring.Click += BtnStartMonitoring_Click;
        monitoringTab.Controls.Add(btnStartMonitoring);

        btnStopMonitoring = new Button
        {
            Text = "Stop",
            Font = new Font("Segoe UI", 9F),
            Size = new Size(70, 25),
            Location = new Point(425, y),
            Enabled = false
        };
        btnStopMonitoring.Click += BtnStopMonitoring_Click;
        monitoringTab.Controls.Add(btnStopMonitoring);

        y += 30;

        var btnImportCsv = new Button
        {
            Text = "Import CSV",
            Font = new Font("Segoe UI", 8F),
            Size = new Size(75, 24),
            Location = new Point(labelX, y)
        };
        btnImportCsv.Click += BtnImportMonitoringCsv_Click;
        monitoringTab.Controls.Add(btnImportCsv);

        var btnExportCsv = new Button
        {
            Text = "Export CSV",
            Font = new Font("Segoe UI", 8F),
            Size = new Size(75, 24),
            Location = new Point(95, y)
        };
        btnExportCsv.Click += BtnExportMonitoringCsv_Click;
        monitoringTab.Controls.Add(btnExportCsv);

        // Pull from Portal button
        var btnPullPortal = new Button
        {
            Text = "⬇ Pull from Portal",
            Font = new Font("Segoe UI", 8F, FontStyle.Bold),
            Size = new Size(120, 24),
            Location = new Point(175, y),
            BackColor = Color.FromArgb(0, 150, 80),
            ForeColor = Color.White,
            FlatStyle = FlatStyle.Flat,
            Cursor = Cursors.Hand
        };
        btnPullPortal.FlatAppearance.BorderSize = 0;
        btnPullPortal.Click += BtnPullFromPortal_Click;
        monitoringTab.Controls.Add(btnPullPortal);

        y += 28;

        lblMonitoringSummary = new Label
        {
            Text = "0 devices monitored | 0 up | 0 down",
            Font = new Font("Segoe UI", 9F),
            Location = new Point(labelX, y),
            AutoSize = true
        };
        monitoringTab.Controls.Add(lblMonitoringSummary);

        y += 25;

        lvMonitoredDevices = new ListView
        {
            Location = new Point(labelX, y),
            Size = new Size(475, 155),
            View = View.Details,
            FullRowSelect = true,
            GridLines = true,
            Font = new Font("Segoe UI", 9F)
        };
        lvMonitoredDevices.Columns.Add("Status", 55);
        lvMonitoredDevices.Columns.Add("IP Address", 100);
        lvMonitoredDevices.Columns.Add("Hostname", 120);
        lvMonitoredDevices.Columns.Add("Last Seen", 90);
        lvMonitoredDevices.Columns.Add("Ping", 50);
        lvMonitoredDevices.Columns.Add("Uptime", 55);

        mnuDeviceContext = new ContextMenuStrip();
        var mnuTestSnmp = new ToolStripMenuItem("Test SNMP");
        mnuTestSnmp.Click += MnuTestSnmp_Click;
        mnuDeviceContext.Items.Add(mnuTestSnmp);
        var mnuScanPorts = new ToolStripMenuItem("Scan Ports Now");
        mnuScanPorts.Click += MnuScanPortsNow_Click;
        mnuDeviceContext.Items.Add(mnuScanPorts);
        lvMonitoredDevices.ContextMenuStrip = mnuDeviceContext;

        lvMonitoredDevices.Anchor = AnchorStyles.Top | AnchorStyles.Bottom | AnchorStyles.Left | AnchorStyles.Right;
        monitoringTab.Controls.Add(lvMonitoredDevices);

        y += 160;

        btnAddToMonitoring = new Button
        {
            Text = "Add from Discovery",
            Font = new Font("Segoe UI", 9F),
            Size = new Size(130, 28),
            Location = new Point(labelX, y),
            Anchor = AnchorStyles.Bottom | AnchorStyles.Left
        };
        btnAddToMonitoring.Click += BtnAddToMonitoring_Click;
        monitoringTab.Controls.Add(btnAddToMonitoring);

        btnRemoveFromMonitoring = new Button
        {
            Text = "Remove Selected",
            Font = new Font("Segoe UI", 9F),
            Size = new Size(115, 28),
            Location = new Point(150, y),
            Anchor = AnchorStyles.Bottom | AnchorStyles.Left
        };
        btnRemoveFromMonitoring.Click += BtnRemoveFromMonitoring_Click;
        monitoringTab.Controls.Add(btnRemoveFromMonitoring);

        btnClearMonitoring = new Button
        {
            Text = "Clear All",
            Font = new Font("Segoe UI", 9F),
            Size = new Size(80, 28),
            Location = new Point(270, y),
            Anchor = AnchorStyles.Bottom | AnchorStyles.Left
        };
        btnClearMonitoring.Click += BtnClearMonitoring_Click;
        monitoringTab.Controls.Add(btnClearMonitoring);

        btnSyncToPortal = new Button
        {
            Text = "Sync to Portal",
            Font = new Font("Segoe UI", 9F, FontStyle.Bold),
            Size = new Size(110, 28),
            Location = new Point(380, y),
            BackColor = Color.FromArgb(0, 120, 200),
            ForeColor = Color.White,
            FlatStyle = FlatStyle.Flat,
            Cursor = Cursors.Hand,
            Anchor = AnchorStyles.Bottom | AnchorStyles.Left
        };
        btnSyncToPortal.FlatAppearance.BorderSize = 0;
        btnSyncToPortal.Click += BtnSyncToPortal_Click;
        monitoringTab.Controls.Add(btnSyncToPortal);
    }

}
