/*
 * Handles the main window's Discovery and Device Monitoring tabs. A discovery run scans one subnet
 * through the discovery manager and fills a list whose rows carry each DiscoveredDevice in Tag.
 * Those rows can then be uploaded to the portal through the cloud client or added to the
 * monitoring manager. The monitoring tab starts and stops the monitoring manager and its trap
 * listener, and changes its device set from discovery, CSV or the portal. Every such change ends
 * in RefreshMonitoringList, which rebuilds the monitored list with each row's device id in Tag.
 * Portal actions require _cloudClient, which stays null until the agent is started.
 */
using System.Net.Sockets;
using ValbeNia.Core.Models;
using ValbeNia.Monitors;

namespace ValbeNia;

public partial class MainForm
{
    /// <summary>
    /// Shared by the run and cancel handlers; a new source is made for each run, and the cancel
    /// handler does nothing while it is still null.
    /// </summary>
    private CancellationTokenSource? _discoveryCts;

    // ══════════════════════════════════════════
    // Discovery Tab
    // ══════════════════════════════════════════

    private void BtnRefreshSubnets_Click(object? sender, EventArgs e) => RefreshSubnets();

    /// <summary>
    /// Lists the IPv4 subnets of this machine's interfaces in CIDR form, e.g. 192.168.1.0/24.
    /// </summary>
    private void RefreshSubnets()
    {
        cmbSubnet.Items.Clear();
        foreach (var nic in System.Net.NetworkInformation.NetworkInterface.GetAllNetworkInterfaces())
        {
            foreach (var unicast in nic.GetIPProperties().UnicastAddresses)
            {
                // Skips IPv6 and any address reported without a mask.
                if (unicast.Address.AddressFamily != AddressFamily.InterNetwork || unicast.IPv4Mask == null)
                    continue;
                var address = unicast.Address.GetAddressBytes();
                var mask = unicast.IPv4Mask.GetAddressBytes();
                var prefix = mask.Sum(b => Convert.ToString(b, 2).Count(c => c == '1'));
                var network = string.Join(".", address.Select((b, i) => b & mask[i]));
                var subnet = $"{network}/{prefix}";
                // Several addresses in the same subnet, on one interface or several, produce a
                // single entry.
                if (!cmbSubnet.Items.Contains(subnet))
                    cmbSubnet.Items.Add(subnet);
            }
        }
        // The first entry is preselected only when the box has no text, so text already present is
        // kept.
        if (cmbSubnet.Items.Count > 0 && string.IsNullOrEmpty(cmbSubnet.Text))
            cmbSubnet.SelectedIndex = 0;
    }

    private async void BtnRunDiscovery_Click(object? sender, EventArgs e)
    {
        var subnet = cmbSubnet.Text.Trim();
        if (string.IsNullOrEmpty(subnet))
        {
            MessageBox.Show("Please enter or choose a subnet, e.g. 192.168.1.0/24.", "Subnet Required",
                MessageBoxButtons.OK, MessageBoxIcon.Warning);
            return;
        }

        // Run is disabled for the whole scan so a second scan cannot start on top of it; the
        // finally block turns it back on.
        btnRunDiscovery.Enabled = false;
        btnCancelDiscovery.Enabled = true;
        // Upload stays off until this run finds devices, so stale selections from an earlier run
        // cannot be sent.
        btnUploadDiscovery.Enabled = false;
        lvDiscoveredDevices.Items.Clear();
        prgDiscovery.Value = 0;
        lblDiscoveryStatus.Text = "Scanning...";
        LogMessage($"Discovery started on {subnet}");
        _discoveryCts = new CancellationTokenSource();

        try
        {
            // Progress created on the UI thread posts its callbacks back to that thread. Values
            // are clamped to 0..100 before reaching the progress bar, e.g. 120 shows as 100.
            var progress = new Progress<int>(percent => prgDiscovery.Value = Math.Max(0, Math.Min(100, percent)));
            var devices = await _discoveryManager!.DiscoverSubnetAsync(subnet, progress, _discoveryCts.Token);
            foreach (var device in devices)
            {
                // Columns are IP, name (SNMP sysName first, then hostname), vendor, type and SNMP
                // yes/no. Tag holds the device itself, which the upload and add-to-monitoring
                // handlers cast back.
                lvDiscoveredDevices.Items.Add(new ListViewItem(new[]
                {
                    device.IpAddress,
                    device.SnmpSysName ?? device.Hostname ?? "",
                    device.Vendor ?? "",
                    device.DeviceType.ToString(),
                    device.RespondsToSnmp ? "Yes" : "No"
                }) { Tag = device });
            }
            lblDiscoveryStatus.Text = "Complete";
            lblDeviceCount.Text = $"{devices.Count} devices found";
            btnUploadDiscovery.Enabled = devices.Count > 0;
            LogMessage($"Discovery of {subnet} found {devices.Count} devices");
        }
        catch (OperationCanceledException)
        {
            lblDiscoveryStatus.Text = "Cancelled";
            LogMessage("Discovery cancelled");
        }
        catch (Exception ex)
        {
            lblDiscoveryStatus.Text = "Error";
            LogMessage($"Discovery error: {ex.Message}");
        }
        finally
        {
            // Runs on success, cancellation and error alike, so the buttons are always restored.
            btnRunDiscovery.Enabled = true;
            btnCancelDiscovery.Enabled = false;
        }
    }

    private void BtnCancelDiscovery_Click(object? sender, EventArgs e)
    {
        // Only requests cancellation; the run handler's catch block sets the final status.
        _discoveryCts?.Cancel();
        lblDiscoveryStatus.Text = "Cancelling...";
    }

    private async void BtnUploadDiscovery_Click(object? sender, EventArgs e)
    {
        var selected = lvDiscoveredDevices.SelectedItems.Cast<ListViewItem>().Select(i => (DiscoveredDevice)i.Tag).ToList();
        if (selected.Count == 0)
        {
            MessageBox.Show("Please select the devices to upload.", "No Selection", MessageBoxButtons.OK, MessageBoxIcon.Information);
            return;
        }
        // The cloud client exists only once the agent has been started.
        if (_cloudClient == null)
        {
            MessageBox.Show("Start the agent first to upload to the portal.", "Agent Not Running", MessageBoxButtons.OK, MessageBoxIcon.Information);
            return;
        }

        var config = _configManager!.CurrentConfig;
        // The batch takes the agent and site ids from the current config, and takes the subnet
        // from the box's text at upload time.
        var ok = await _cloudClient.SendDiscoveryAsync(new DiscoveryBatch
        {
            AgentId = config.AgentId,
            SiteId = config.SiteId,
            Subnet = cmbSubnet.Text.Trim(),
            Devices = selected
        });
        lblDiscoveryStatus.Text = ok ? "Uploaded" : "Upload failed";
        LogMessage(ok ? $"Uploaded {selected.Count} discovered devices to the portal" : "Discovery upload failed");
    }

    // ══════════════════════════════════════════
    // Device Monitoring Tab
    // ══════════════════════════════════════════

    /// <summary>
    /// Starts monitoring and, when enabled, the trap listener with it, as the auto-start does.
    /// </summary>
    private void BtnStartMonitoring_Click(object? sender, EventArgs e)
    {
        _monitoringManager!.Start();
        var snmpSettings = _configManager!.CurrentConfig.Snmp;
        // The listener is started only when enabled and not already running, so pressing Start
        // again does not open a second listener.
        if (snmpSettings.TrapListenerEnabled && !_monitoringManager.GetTrapStats().isRunning)
        {
            _monitoringManager.StartTrapListener(snmpSettings.TrapListenerPort);
            // Success is judged by reading isRunning again after the start attempt.
            TrapLog(_monitoringManager.GetTrapStats().isRunning
                ? $"Trap listener started on UDP port {snmpSettings.TrapListenerPort}"
                : "FAILED to start trap listener - port may be in use by another application");
        }
        btnStartMonitoring.Enabled = false;
        btnStopMonitoring.Enabled = true;
        lblMonitoringStatus.Text = "Running";
        // Same teal as Online rows in the monitored list.
        lblMonitoringStatus.ForeColor = Color.FromArgb(0, 150, 136);
        LogMessage($"Monitoring started for {_monitoringManager.DeviceCount} devices");
    }

    private void BtnStopMonitoring_Click(object? sender, EventArgs e)
    {
        _monitoringManager!.Stop();
        _monitoringManager.StopTrapListener();
        btnStartMonitoring.Enabled = true;
        btnStopMonitoring.Enabled = false;
        lblMonitoringStatus.Text = "Stopped";
        lblMonitoringStatus.ForeColor = Color.Gray;
        LogMessage("Monitoring stopped");
    }

    /// <summary>
    /// Adds the selected discovered devices, or all of them when none is selected.
    /// </summary>
    private void BtnAddToMonitoring_Click(object? sender, EventArgs e)
    {
        // The selected rows are used when any are selected; otherwise every discovered row is
        // used.
        var items = lvDiscoveredDevices.SelectedItems.Count > 0
            ? lvDiscoveredDevices.SelectedItems.Cast<ListViewItem>()
            : lvDiscoveredDevices.Items.Cast<ListViewItem>();
        var devices = items.Select(i => (DiscoveredDevice)i.Tag).ToList();
        if (devices.Count == 0)
        {
            MessageBox.Show("Run a discovery first.", "No Devices", MessageBoxButtons.OK, MessageBoxIcon.Information);
            return;
        }

        _monitoringManager!.AddDevicesFromDiscovery(devices);
        LogMessage($"Added {devices.Count} devices to monitoring");
        RefreshMonitoringList();
    }

    private void BtnRemoveFromMonitoring_Click(object? sender, EventArgs e)
    {
        // Each Tag holds the device id that RefreshMonitoringList stored.
        foreach (ListViewItem item in lvMonitoredDevices.SelectedItems)
            _monitoringManager!.RemoveDevice(item.Tag?.ToString() ?? "");
        RefreshMonitoringList();
    }

    private void BtnClearMonitoring_Click(object? sender, EventArgs e)
    {
        if (MessageBox.Show("Remove all devices from monitoring?", "Clear All",
                MessageBoxButtons.YesNo, MessageBoxIcon.Question) != DialogResult.Yes)
            return;
        _monitoringManager!.ClearAllDevices();
        LogMessage("All monitored devices removed");
        RefreshMonitoringList();
    }

    private void BtnExportMonitoringCsv_Click(object? sender, EventArgs e)
    {
        using var dialog = new SaveFileDialog { Filter = "CSV files (*.csv)|*.csv", FileName = "monitored_devices.csv" };
        if (dialog.ShowDialog() != DialogResult.OK)
            return;
        // The column order here is the order the import handler reads back as fields 0 to 4.
        // Values are written without quoting.
        var lines = new List<string> { "IpAddress,Hostname,DeviceType,SnmpEnabled,SnmpCommunity" };
        lines.AddRange(_monitoringManager!.Devices.Select(d =>
            $"{d.IpAddress},{d.Hostname},{d.DeviceType},{d.SnmpEnabled},{d.SnmpCommunity}"));
        File.WriteAllLines(dialog.FileName, lines);
        // One is subtracted for the header row.
        LogMessage($"Exported {lines.Count - 1} monitored devices to {dialog.FileName}");
    }

    private void BtnImportMonitoringCsv_Click(object? sender, EventArgs e)
    {
        using var dialog = new OpenFileDialog { Filter = "CSV files (*.csv)|*.csv" };
        if (dialog.ShowDialog() != DialogResult.OK)
            return;
        var imported = 0;
        // Skip(1) drops the header row.
        foreach (var line in File.ReadLines(dialog.FileName).Skip(1))
        {
            var fields = line.Split(',');
            // Rows with fewer than five fields, or with a blank IP, are skipped; fields beyond the
            // fifth are ignored.
            if (fields.Length < 5 || string.IsNullOrWhiteSpace(fields[0]))
                continue;
            _monitoringManager!.AddDevice(new MonitoredDevice
            {
                IpAddress = fields[0].Trim(),
                Hostname = fields[1].Trim(),
                DeviceType = Enum.TryParse<DeviceType>(fields[2], out var type) ? type : DeviceType.Unknown,
                SnmpEnabled = bool.TryParse(fields[3], out var snmp) && snmp,
                SnmpCommunity = fields[4].Trim()
            });
            imported++;
        }
        LogMessage($"Imported {imported} monitored devices from {dialog.FileName}");
        RefreshMonitoringList();
    }

    /// <summary>
    /// Adds the portal's devices to monitoring under their portal ids and applies their
    /// credentials.
    /// </summary>
    private async void BtnPullFromPortal_Click(object? sender, EventArgs e)
    {
        if (_cloudClient == null)
        {
            MessageBox.Show("Start the agent first to pull devices from the portal.", "Agent Not Running", MessageBoxButtons.OK, MessageBoxIcon.Information);
            return;
        }

        var result = await _cloudClient.FetchConfigurationAsync();
        if (!result.Success || result.Devices == null)
        {
            LogMessage("Pull from portal failed");
            return;
        }

        var added = 0;
        // Devices without an IP are skipped. Devices already monitored under the same IP are not
        // added again but still count toward the logged total.
        foreach (var device in result.Devices.Where(d => !string.IsNullOrEmpty(d.IpAddress)))
        {
            if (_monitoringManager!.GetDeviceByIp(device.IpAddress) != null)
                continue;
            _monitoringManager.AddDevice(new MonitoredDevice
            {
                Id = device.Id.ToString(),
                IpAddress = device.IpAddress,
                Hostname = device.Name,
                DeviceType = device.DeviceType
            });
            added++;
        }
        // Credentials are applied to every fetched device, including those that were already
        // monitored, and then the device set is saved.
        _monitoringManager!.UpdateDeviceCredentials(result.Devices);
        _monitoringManager.SaveDevices();
        // For example, 10 fetched with 3 new logs "Pulled 10 devices from the portal (3 new)".
        LogMessage($"Pulled {result.Devices.Count} devices from the portal ({added} new)");
        RefreshMonitoringList();
    }

    private async void BtnSyncToPortal_Click(object? sender, EventArgs e)
    {
        if (_cloudClient == null)
        {
            MessageBox.Show("Start the agent first to sync to the portal.", "Agent Not Running", MessageBoxButtons.OK, MessageBoxIcon.Information);
            return;
        }

        var report = _monitoringManager!.GetCurrentStatus();
        var ok = await _cloudClient.SendMonitoringReportAsync(report);
        LogMessage(ok ? $"Synced {report.TotalDevices} monitored devices to the portal" : "Sync to portal failed");
    }

    private async void MnuScanPortsNow_Click(object? sender, EventArgs e)
    {
        if (lvMonitoredDevices.SelectedItems.Count == 0)
            return;
        // Only the first selected row is scanned, looked up by the id in its Tag.
        var device = _monitoringManager?.GetDevice(lvMonitoredDevices.SelectedItems[0].Tag?.ToString() ?? "");
        if (device == null)
            return;

        LogMessage($"Scanning switch ports on {device.IpAddress}...");
        var snapshot = await _monitoringManager!.ScanSingleDeviceAsync(device.IpAddress);
        // A null snapshot means the scan returned no port data.
        var message = snapshot == null
            ? $"No port data from {device.IpAddress} (SNMP not answering or no interfaces)."
            : $"{device.IpAddress}: {snapshot.TotalPorts} ports, {snapshot.PortsUp} up, {snapshot.PortsDown} down.";
        LogMessage(message);
        MessageBox.Show(message, "Scan Ports", MessageBoxButtons.OK, MessageBoxIcon.Information);
    }

    private void RefreshMonitoringList()
    {
        if (_monitoringManager == null)
            return;

        var devices = _monitoringManager.Devices.OrderBy(d => d.IpAddress).ToList();
        // The list is rebuilt, so the selection is carried over by device id.
        var selectedIds = lvMonitoredDevices.SelectedItems.Cast<ListViewItem>().Select(i => i.Tag as string).ToList();
        // BeginUpdate and EndUpdate suppress redrawing while the list is cleared and refilled.
        lvMonitoredDevices.BeginUpdate();
        lvMonitoredDevices.Items.Clear();
        foreach (var device in devices)
        {
            var item = new ListViewItem(new[]
            {
                device.Status.ToString(),
                device.IpAddress,
                string.IsNullOrEmpty(device.SnmpSysName) ? device.Hostname : device.SnmpSysName,
                device.LastSeen?.ToLocalTime().ToString("HH:mm:ss") ?? "-",
                device.LastPingMs.HasValue ? $"{device.LastPingMs} ms" : "-",
                $"{device.UptimePercent:F0}%"
            })
            {
                // The device id stored here is what the remove, scan and selection-restore code
                // reads back.
                Tag = device.Id,
                ForeColor = device.Status == DeviceStatus.Online ? Color.FromArgb(0, 150, 136)
                    : device.Status == DeviceStatus.Offline ? Color.Red : Color.Black
            };
            // Rows whose id was selected before the rebuild are selected again.
            lvMonitoredDevices.Items.Add(item).Selected = selectedIds.Contains(device.Id);
        }
        lvMonitoredDevices.EndUpdate();

        // Devices in any status other than Online or Offline count toward the total but toward
        // neither up nor down.
        lblMonitoringSummary.Text = $"{devices.Count} devices monitored | " +
            $"{devices.Count(d => d.Status == DeviceStatus.Online)} up | " +
            $"{devices.Count(d => d.Status == DeviceStatus.Offline)} down";
    }
}
