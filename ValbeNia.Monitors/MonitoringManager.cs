/*
 * Keeps a saved list of network devices keyed by id and, while started, runs a background loop
 * that does several things in turn. Each pass pings due devices, polls basic SNMP system values,
 * fills missing hostnames by reverse DNS, periodically collects switch port and neighbor data, and
 * emits periodic status reports. Device state lives on the shared MonitoredDevice objects in the
 * dictionary, which the ping, SNMP, DNS and report steps all read and change; status transitions
 * are queued until the next report drains them. An optional SNMP trap listener triggers debounced
 * on-demand port scans through the same collector the periodic collection uses. Results leave
 * through events raised synchronously on background threads, and the device list is written to a
 * JSON file under the common application data folder after adds, removals, DNS updates and on
 * dispose.
 */
using System.Collections.Concurrent;
using System.Net;
using System.Net.NetworkInformation;
using System.Text.Json;
using ValbeNia.Core.Models;
using Serilog;

namespace ValbeNia.Monitors;

/// <summary>
/// Main monitoring manager that coordinates device monitoring
/// </summary>
public class MonitoringManager : IDisposable
{
    /// <summary>
    /// Falls back to the global Serilog logger when the constructor gets none.
    /// </summary>
    private readonly ILogger _logger;
    /// <summary>
    /// Keyed by device id, while most public methods look devices up by IP address with a linear
    /// scan over all values; AddDevice replaces an entry with the same IP rather than adding a
    /// second one.
    /// </summary>
    private readonly ConcurrentDictionary<string, MonitoredDevice> _devices;
    /// <summary>
    /// Filled by PingDeviceAsync on the ping workers and emptied by GenerateReport, so each status
    /// change reaches one periodic report; GetCurrentStatus leaves it untouched.
    /// </summary>
    private readonly ConcurrentQueue<DeviceStatusChange> _statusChanges;
    private readonly string _dataFilePath;
    /// <summary>
    /// A new source is created on each Start and cancelled by Stop; Dispose disposes the current
    /// one.
    /// </summary>
    private CancellationTokenSource? _cts;
    /// <summary>
    /// Held so Stop can wait up to five seconds for the loop to finish.
    /// </summary>
    private Task? _monitoringTask;
    private bool _isRunning;
    /// <summary>
    /// Serializes Start and Stop only; the device dictionary and the other fields are not guarded
    /// by it.
    /// </summary>
    private readonly object _lock = new();

    // Switch port collection interval (default 5 minutes)
    public int SwitchPortCollectionIntervalSeconds { get; set; } = 300;
    /// <summary>
    /// MinValue makes the first loop pass after construction collect port data at once instead of
    /// waiting a full interval.
    /// </summary>
    private DateTime _lastSwitchPortCollection = DateTime.MinValue;
    /// <summary>
    /// Created lazily by whichever of CollectSwitchPortDataAsync or ScanSingleDeviceAsync runs
    /// first, and that caller's timeout and retry settings then apply to both paths.
    /// </summary>
    private SwitchPortCollector? _switchPortCollector;

    /// <summary>
    /// Default monitoring settings
    /// </summary>
    public int DefaultPingIntervalSeconds { get; set; } = 60;
    /// <summary>
    /// This timeout, the ping interval above and the failure threshold below are applied only by
    /// AddDevicesFromDiscovery; devices added directly or loaded from file keep their own values.
    /// </summary>
    public int DefaultPingTimeoutMs { get; set; } = 1000;
    /// <summary>
    /// Number of consecutive failed pings that marks a device Offline; PingDeviceAsync shows the
    /// path through Warning.
    /// </summary>
    public int DefaultFailureThreshold { get; set; } = 3;
    /// <summary>
    /// Read when each ping round builds its semaphore, so a change takes effect from the next
    /// round.
    /// </summary>
    public int MaxConcurrentPings { get; set; } = 20;

    /// <summary>
    /// Report interval in seconds.
    /// </summary>
    public int StatusReportIntervalSeconds { get; set; } = 60;

    // SNMP trap listener
    private SnmpTrapListener? _trapListener;
    private const int TrapScanBatchDelayMs = 3000; // Wait 3s to batch traps from the same switch
    /// <summary>
    /// Maps a trap source IP to the time of its latest trap; whether the key is still present, not
    /// the time, decides if a delayed scan runs.
    /// </summary>
    private readonly ConcurrentDictionary<string, DateTime> _pendingTrapScans = new();
    /// <summary>
    /// IPs whose reverse lookup threw are skipped until the loop clears the set every 30 minutes;
    /// only the monitoring loop touches it.
    /// </summary>
    private readonly HashSet<string> _dnsFailedIps = new();
    private DateTime _lastDnsRetryReset = DateTime.UtcNow;

    /// <summary>
    /// Event raised when a device status changes
    /// </summary>
    public event EventHandler<DeviceStatusChange>? DeviceStatusChanged;

    /// <summary>
    /// Event raised when monitoring report is ready
    /// </summary>
    public event EventHandler<MonitoringReport>? ReportReady;

    /// <summary>
    /// Event raised when switch port data is collected and ready for upload
    /// </summary>
    public event EventHandler<SwitchPortBatch>? SwitchPortDataReady;

    /// <summary>
    /// Event raised for trap log messages that should appear in the dashboard console
    /// </summary>
    public event EventHandler<string>? TrapLogMessage;

    /// <summary>
    /// Whether monitoring is currently running
    /// </summary>
    public bool IsRunning => _isRunning;

    /// <summary>
    /// Number of monitored devices
    /// </summary>
    public int DeviceCount => _devices.Count;

    /// <summary>
    /// Get all monitored devices
    /// </summary>
    public IEnumerable<MonitoredDevice> Devices => _devices.Values;

    /// <summary>
    /// Creates the data folder if needed and loads the saved device list, so devices are available
    /// before Start is called.
    /// </summary>
    public MonitoringManager(ILogger? logger = null)
    {
        _logger = logger ?? Log.Logger;
        _devices = new ConcurrentDictionary<string, MonitoredDevice>();
        _statusChanges = new ConcurrentQueue<DeviceStatusChange>();

        // Load persisted devices
        var dataDir = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "ValbeNia");
        Directory.CreateDirectory(dataDir);
        _dataFilePath = Path.Combine(dataDir, "monitored_devices.json");

        // Loaded devices start as Unknown with zero failures; see LoadDevices.
        LoadDevices();
    }

    /// <summary>
    /// Add a device to monitoring
    /// </summary>
    public void AddDevice(MonitoredDevice device)
    {
        // A device without an IP address is dropped with a warning and nothing is saved.
        if (string.IsNullOrEmpty(device.IpAddress))
        {
            _logger.Warning("Cannot add device without IP address");
            return;
        }

        // Check if device already exists
        var existing = _devices.Values.FirstOrDefault(d => d.IpAddress == device.IpAddress);
        // When the IP is already present, the incoming object takes over the existing id, creation
        // time and ping counters, so the assignment below replaces the old entry under the same
        // key; all other fields come from the incoming object.
        if (existing != null)
        {
            _logger.Information("Device {IP} already being monitored, updating", device.IpAddress);
            // Preserve some existing data
            device.Id = existing.Id;
            device.AddedAt = existing.AddedAt;
            device.TotalPings = existing.TotalPings;
            device.SuccessfulPings = existing.SuccessfulPings;
        }

        // Saves after every add; AddDevicesFromDiscovery therefore writes the file once per new
        // device.
        _devices[device.Id] = device;
        SaveDevices();

        _logger.Information("Added device to monitoring: {IP} ({Hostname})", device.IpAddress, device.Hostname);
    }

    /// <summary>
    /// Add discovered devices to monitoring
    /// </summary>
    public void AddDevicesFromDiscovery(IEnumerable<DiscoveredDevice> discovered)
    {
        // Counts only devices actually added, so the logged total excludes IPs already monitored.
        var added = 0;
        foreach (var disc in discovered)
        {
            // A device already monitored keeps its entry, with its SNMP settings and state.
            if (GetDeviceByIp(disc.IpAddress) != null)
                continue;
            // Fresh devices get the manager's default interval, timeout and threshold, overriding
            // whatever FromDiscoveredDevice set.
            var device = MonitoredDevice.FromDiscoveredDevice(disc);
            device.PingIntervalSeconds = DefaultPingIntervalSeconds;
            device.PingTimeoutMs = DefaultPingTimeoutMs;
            device.FailureThreshold = DefaultFailureThreshold;
            AddDevice(device);
            added++;
        }
        _logger.Information("Added {Count} devices from discovery", added);
    }

    /// <summary>
    /// Remove a device from monitoring
    /// </summary>
    public bool RemoveDevice(string deviceId)
    {
        // Removal is by id; an unknown id returns false without touching the file.
        if (_devices.TryRemove(deviceId, out var device))
        {
            SaveDevices();
            _logger.Information("Removed device from monitoring: {IP}", device.IpAddress);
            return true;
        }
        return false;
    }

    /// <summary>
    /// Remove device by IP address
    /// </summary>
    public bool RemoveDeviceByIp(string ipAddress)
    {
        // Only the first device with this IP is removed.
        var device = _devices.Values.FirstOrDefault(d => d.IpAddress == ipAddress);
        if (device != null)
        {
            // Delegates to RemoveDevice, so the file is saved and the removal logged there.
            return RemoveDevice(device.Id);
        }
        return false;
    }

    /// <summary>
    /// Clear all monitored devices
    /// </summary>
    public void ClearAllDevices()
    {
        // The empty list is saved too, so the cleared state survives a restart.
        _devices.Clear();
        SaveDevices();
        _logger.Information("Cleared all monitored devices");
    }

    /// <summary>
    /// Get device by ID
    /// </summary>
    public MonitoredDevice? GetDevice(string deviceId)
    {
        // Returns null for an unknown id.
        _devices.TryGetValue(deviceId, out var device);
        return device;
    }

    /// <summary>
    /// Get device by IP
    /// </summary>
    public MonitoredDevice? GetDeviceByIp(string ipAddress)
    {
        // Returns the first device with this IP, or null.
        return _devices.Values.FirstOrDefault(d => d.IpAddress == ipAddress);
    }

    /// <summary>
    /// Start the monitoring loop
    /// </summary>
    public void Start()
    {
        // The lock and flag make a second Start while running a no-op. Start does not open the
        // trap listener; StartTrapListener must be called separately, including after a Stop.
        lock (_lock)
        {
            if (_isRunning) return;

            _cts = new CancellationTokenSource();
            _isRunning = true;

            // The loop runs on the thread pool with the token of the source just created.
            _monitoringTask = Task.Run(() => MonitoringLoop(_cts.Token));
            _logger.Information("Monitoring started for {Count} devices", _devices.Count);
        }
    }

    /// <summary>
    /// Stop the monitoring loop
    /// </summary>
    public void Stop()
    {
        lock (_lock)
        {
            if (!_isRunning) return;

            // Stop also closes the trap listener, so new traps stop queueing scans, though delayed
            // scans already queued still run.
            StopTrapListener();

            _cts?.Cancel();
            _isRunning = false;

            try
            {
                // Waits at most five seconds; if the loop is still inside a ping or SNMP round,
                // Stop returns while that round finishes in the background. A task that ended as
                // cancelled surfaces here as an AggregateException, which is swallowed.
                _monitoringTask?.Wait(TimeSpan.FromSeconds(5));
            }
            catch (AggregateException)
            {
                // Task was cancelled, this is expected
            }

            _logger.Information("Monitoring stopped");
        }
    }

    /// <summary>
    /// Start the SNMP trap listener
    /// </summary>
    public void StartTrapListener(int port = 162)
    {
        // A second call while a listener exists is ignored, even with a different port.
        if (_trapListener != null) return;

        _trapListener = new SnmpTrapListener(port, _logger);

        _trapListener.TrapReceived += HandleTrapReceived;
        // Trap log lines are re-raised with the manager as sender, so subscribers need only this
        // class.
        _trapListener.TrapLogOutput += (s, msg) => TrapLogMessage?.Invoke(this, msg);

        _trapListener.Start();
    }

    /// <summary>
    /// Stop the SNMP trap listener
    /// </summary>
    public void StopTrapListener()
    {
        // TrapReceived is detached before stopping, so the listener no longer calls into this
        // manager.
        if (_trapListener != null)
        {
            _trapListener.TrapReceived -= HandleTrapReceived;
            _trapListener.Stop();
            _trapListener.Dispose();
            _trapListener = null;
        }
    }

    /// <summary>
    /// Get trap listener status
    /// </summary>
    public (bool isRunning, long received, long processed, long debounced, DateTime? lastTrap) GetTrapStats()
    {
        // With no listener, every count is zero and there is no last trap time.
        if (_trapListener == null) return (false, 0, 0, 0, null);
        return (_trapListener.IsRunning, _trapListener.TrapsReceived, _trapListener.TrapsProcessed,
            _trapListener.TrapsDebounced, _trapListener.LastTrapTime);
    }

    /// <summary>
    /// Debounces traps per source IP: each trap records the IP and starts a task that waits
    /// TrapScanBatchDelayMs, and only a task that still finds the IP pending removes it and scans.
    /// Example: traps from one switch at 0 s, 1 s and 2 s start three tasks that wake at 3, 4 and 5
    /// s; the first removes the key and scans, the other two find nothing, so the burst costs one
    /// scan.
    /// </summary>
    private void HandleTrapReceived(object? sender, TrapReceivedEventArgs e)
    {
        // Traps from addresses not in the device list are logged to the console feed and dropped.
        var device = _devices.Values.FirstOrDefault(d => d.IpAddress == e.SourceIp);
        if (device == null)
        {
            TrapLogMessage?.Invoke(this, $"  [not monitored — ignored]");
            return;
        }

        // The name is captured now, falling back to the IP when the hostname is empty, so the
        // delayed scan's messages use it.
        var deviceName = !string.IsNullOrEmpty(device.Hostname) ? device.Hostname : e.SourceIp;
        TrapLogMessage?.Invoke(this, $"  -> Scan queued for {deviceName}");
        _pendingTrapScans[e.SourceIp] = DateTime.UtcNow;

        // Fire and forget; since ScanSingleDeviceAsync rethrows, its errors are caught below and
        // reported only through TrapLogMessage.
        _ = Task.Run(async () =>
        {
            await Task.Delay(TrapScanBatchDelayMs);

            // TryRemove is atomic, so of several waiting tasks for one IP only one wins.
            if (_pendingTrapScans.TryRemove(e.SourceIp, out _))
            {
                try
                {
                    TrapLogMessage?.Invoke(this, $"  -> Scanning {deviceName}...");
                    // On success ScanSingleDeviceAsync itself raises SwitchPortDataReady, which is
                    // what the "uploaded" message refers to.
                    var snapshot = await ScanSingleDeviceAsync(e.SourceIp);
                    if (snapshot != null)
                    {
                        TrapLogMessage?.Invoke(this, $"  -> Done: {snapshot.TotalPorts} ports ({snapshot.PortsUp} up, {snapshot.PortsDown} down) — uploaded");
                    }
                    else
                    {
                        // Null covers both a device removed since the trap and a scan that
                        // returned no ports.
                        TrapLogMessage?.Invoke(this, $"  -> No data returned for {deviceName}");
                    }
                }
                catch (Exception ex)
                {
                    TrapLogMessage?.Invoke(this, $"  -> FAILED: {ex.Message}");
                }
            }
        });
    }

    /// <summary>
    /// Runs five steps in a fixed order each pass, then sleeps one second, so a pass takes one
    /// second plus the time of the awaited steps. Pinging first matters: the SNMP, DNS and port
    /// steps pick only Online devices, so a device that just answered its first ping is eligible in
    /// the same pass.
    /// </summary>
    private async Task MonitoringLoop(CancellationToken cancellationToken)
    {
        // Starting the report clock here means the first report comes one
        // StatusReportIntervalSeconds after Start, not at once.
        var lastReportTime = DateTime.UtcNow;
        int loopCount = 0;

        _logger.Information("Monitoring loop started. Report interval: {Interval}s", StatusReportIntervalSeconds);

        while (!cancellationToken.IsCancellationRequested)
        {
            try
            {
                // loopCount only feeds the report log line.
                loopCount++;

                // 1. Ping all devices that are due
                var devicesToPing = _devices.Values
                    .Where(d => d.MonitoringEnabled && NeedsPing(d))
                    .ToList();

                if (devicesToPing.Count > 0)
                {
                    // If cancellation arrives while a device waits for a ping slot,
                    // OperationCanceledException ends the loop through the catch below.
                    await PingDevicesAsync(devicesToPing, cancellationToken);
                }

                // 2. Poll SNMP for online devices that are due
                var snmpDevices = _devices.Values
                    .Where(d => d.MonitoringEnabled && d.SnmpEnabled &&
                           d.Status == DeviceStatus.Online && NeedsSnmpPoll(d))
                    .ToList();

                if (snmpDevices.Count > 0)
                {
                    await PollSnmpDevicesAsync(snmpDevices, cancellationToken);
                }

                // 3. Resolve hostnames via PTR for online devices with missing hostnames
                if ((DateTime.UtcNow - _lastDnsRetryReset).TotalMinutes >= 30)
                {
                    // Clearing the failure set every 30 minutes gives IPs whose reverse lookup
                    // failed another try.
                    _dnsFailedIps.Clear();
                    _lastDnsRetryReset = DateTime.UtcNow;
                }

                // Devices already named from SNMP sysName in step 2 have a hostname and are
                // skipped here.
                var needsHostname = _devices.Values
                    .Where(d => d.Status == DeviceStatus.Online &&
                           string.IsNullOrEmpty(d.Hostname) &&
                           !string.IsNullOrEmpty(d.IpAddress) &&
                           !_dnsFailedIps.Contains(d.IpAddress))
                    .ToList();

                if (needsHostname.Count > 0)
                {
                    await ResolveDnsHostnamesAsync(needsHostname, cancellationToken);
                }

                // 4. Collect switch port data (on longer interval)
                if ((DateTime.UtcNow - _lastSwitchPortCollection).TotalSeconds >= SwitchPortCollectionIntervalSeconds)
                {
                    // Only these device types are queried for ports; UpdateDeviceCredentials can
                    // overwrite the type from the portal.
                    var switchDevices = _devices.Values
                        .Where(d => d.MonitoringEnabled && d.SnmpEnabled && d.Status == DeviceStatus.Online &&
                               (d.DeviceType == DeviceType.Switch || d.DeviceType == DeviceType.Router ||
                                d.DeviceType == DeviceType.AccessPoint || d.DeviceType == DeviceType.Server))
                        .ToList();

                    if (switchDevices.Count > 0)
                    {
                        await CollectSwitchPortDataAsync(switchDevices, cancellationToken);
                    }

                    // The timestamp moves on even when no device qualified, so the next try waits
                    // a full interval.
                    _lastSwitchPortCollection = DateTime.UtcNow;
                }

                // 5. Generate report when it's time
                var elapsed = (DateTime.UtcNow - lastReportTime).TotalSeconds;
                // Checked once per pass, so a report can fire later than the interval by up to one
                // pass plus the steps above; the log line shows the actual elapsed time.
                if (elapsed >= StatusReportIntervalSeconds)
                {
                    _logger.Information("Report timer fired after {Elapsed:F0}s (loop #{Loop})", elapsed, loopCount);
                    GenerateReport();
                    // Reset after the report, so the next interval counts from now rather than
                    // from the previous due time.
                    lastReportTime = DateTime.UtcNow;
                }

                // Wait before next check
                await Task.Delay(1000, cancellationToken);
            }
            catch (OperationCanceledException)
            {
                // Cancellation from the delay or a ping slot wait ends the loop normally.
                break;
            }
            catch (Exception ex)
            {
                _logger.Error(ex, "Error in monitoring loop");
                // Other errors are logged and the loop resumes after five seconds; a cancellation
                // during this wait leaves the loop and ends the task as cancelled.
                await Task.Delay(5000, cancellationToken);
            }
        }
    }

    /// <summary>
    /// Counts from the last ping, answered or not, so a device that keeps failing is pinged once
    /// per interval too. A device that has never been pinged is always due.
    /// </summary>
    private bool NeedsPing(MonitoredDevice device)
    {
        if (device.LastPinged == null) return true;
        var elapsed = (DateTime.UtcNow - device.LastPinged.Value).TotalSeconds;
        return elapsed >= device.PingIntervalSeconds;
    }

    /// <summary>
    /// Pings all due devices in parallel, at most MaxConcurrentPings at once, and returns only when
    /// every ping has finished.
    /// </summary>
    private async Task PingDevicesAsync(List<MonitoredDevice> devices, CancellationToken cancellationToken)
    {
        // Use semaphore to limit concurrent pings
        using var semaphore = new SemaphoreSlim(MaxConcurrentPings);

        var tasks = devices.Select(async device =>
        {
            await semaphore.WaitAsync(cancellationToken);
            try
            {
                await PingDeviceAsync(device, cancellationToken);
            }
            finally
            {
                semaphore.Release();
            }
        });

        await Task.WhenAll(tasks);
    }

    /// <summary>
    /// Sends one ping and moves the device between Unknown, Online, Warning and Offline. Success
    /// always gives Online and resets the failure count. A failure gives Offline once
    /// ConsecutiveFailures reaches FailureThreshold, gives Warning when an Online device fails
    /// below it, and otherwise leaves the status alone. Example with threshold 3: Online goes to
    /// Warning, stays Warning, then Offline on the third failure; a freshly loaded Unknown device
    /// stays Unknown for two failures and becomes Offline on the third.
    /// </summary>
    private async Task PingDeviceAsync(MonitoredDevice device, CancellationToken cancellationToken)
    {
        var previousStatus = device.Status;
        var success = false;
        int? pingMs = null;

        try
        {
            using var ping = new Ping();
            // The timeout comes from the device; the token is not passed, so a ping in flight
            // completes or times out even during Stop.
            var reply = await ping.SendPingAsync(device.IpAddress, device.PingTimeoutMs);

            // Any reply status other than Success counts as a failure, just like an exception.
            success = reply.Status == IPStatus.Success;
            if (success)
            {
                pingMs = (int)reply.RoundtripTime;
            }
        }
        catch (Exception ex)
        {
            // Exceptions are logged at debug level and counted as a failed ping.
            _logger.Debug("Ping failed for {IP}: {Error}", device.IpAddress, ex.Message);
        }

        // Update device stats
        device.LastPinged = DateTime.UtcNow;
        // AddDevice carries these counters over when a device with the same IP is added again.
        device.TotalPings++;
        // Null after a failure, so reports show no latency for devices that did not answer.
        device.LastPingMs = pingMs;

        if (success)
        {
            device.SuccessfulPings++;
            device.LastSeen = DateTime.UtcNow;
            device.ConsecutiveFailures = 0;

            if (device.Status != DeviceStatus.Online)
            {
                device.Status = DeviceStatus.Online;
                device.LastStatusChange = DateTime.UtcNow;
            }
        }
        else
        {
            device.ConsecutiveFailures++;

            if (device.ConsecutiveFailures >= device.FailureThreshold)
            {
                if (device.Status != DeviceStatus.Offline)
                {
                    device.Status = DeviceStatus.Offline;
                    device.LastStatusChange = DateTime.UtcNow;
                }
            }
            else if (device.Status == DeviceStatus.Online)
            {
                // Only an Online device is demoted to Warning; Unknown and Warning stay as they
                // are until the threshold.
                device.Status = DeviceStatus.Warning;
                device.LastStatusChange = DateTime.UtcNow;
            }
        }

        // Check for status change
        if (device.Status != previousStatus)
        {
            // The event carries the round-trip time of the ping that caused it, null when that
            // ping failed.
            var statusChange = new DeviceStatusChange
            {
                DeviceId = device.Id,
                IpAddress = device.IpAddress,
                Hostname = device.Hostname,
                PreviousStatus = previousStatus,
                NewStatus = device.Status,
                Timestamp = DateTime.UtcNow,
                LastPingMs = pingMs,
                Message = GetStatusChangeMessage(device, previousStatus)
            };

            // Queued for the next report and also raised at once; the handler runs on a ping
            // worker thread, possibly on several in parallel.
            _statusChanges.Enqueue(statusChange);
            DeviceStatusChanged?.Invoke(this, statusChange);

            _logger.Information("Device {IP} ({Hostname}) status changed: {Old} -> {New}",
                device.IpAddress, device.Hostname, previousStatus, device.Status);
        }
    }

    private string GetStatusChangeMessage(MonitoredDevice device, DeviceStatus previousStatus)
    {
        return device.Status switch
        {
            DeviceStatus.Online when previousStatus == DeviceStatus.Offline =>
                $"Device {device.IpAddress} ({device.Hostname}) is back online",
            DeviceStatus.Online when previousStatus == DeviceStatus.Unknown =>
                $"Device {device.IpAddress} ({device.Hostname}) is online",
            DeviceStatus.Offline =>
                $"Device {device.IpAddress} ({device.Hostname}) is offline after {device.ConsecutiveFailures} failed pings",
            DeviceStatus.Warning =>
                $"Device {device.IpAddress} ({device.Hostname}) has intermittent connectivity",
            _ => $"Device {device.IpAddress} status: {device.Status}"
        };
    }

    /// <summary>
    /// Same pattern as NeedsPing, using the SNMP interval; a device never polled is due at once.
    /// </summary>
    private bool NeedsSnmpPoll(MonitoredDevice device)
    {
        if (device.LastSnmpPoll == null) return true;
        var elapsed = (DateTime.UtcNow - device.LastSnmpPoll.Value).TotalSeconds;
        return elapsed >= device.SnmpIntervalSeconds;
    }

    /// <summary>
    /// Polls due devices at most five at a time and waits for all of them.
    /// </summary>
    private async Task PollSnmpDevicesAsync(List<MonitoredDevice> devices, CancellationToken cancellationToken)
    {
        // Limit to 5 concurrent SNMP polls — fewer concurrent UDP requests reduces
        // the chance of losing responses on congested networks
        using var semaphore = new SemaphoreSlim(5);

        var tasks = devices.Select(async device =>
        {
            await semaphore.WaitAsync(cancellationToken);
            try
            {
                // The token is not passed on, so polls already started run to their own timeout
                // after Stop.
                await PollSnmpDeviceAsync(device);
            }
            finally
            {
                semaphore.Release();
            }
        });

        await Task.WhenAll(tasks);
    }

    /// <summary>
    /// Fetches system description, uptime and name from UDP port 161 and stores them on the device.
    /// LastSnmpPoll is stamped on success, on an empty result and on an exception alike, so a
    /// failing device is retried only after a full SnmpIntervalSeconds, not every pass.
    /// </summary>
    private async Task PollSnmpDeviceAsync(MonitoredDevice device)
    {
        try
        {
            // IPAddress.Parse accepts only an IP literal; anything else throws and is handled by
            // the catch like a failed poll.
            var endpoint = new IPEndPoint(IPAddress.Parse(device.IpAddress), 161);
            // A GET request carries only these OIDs; the null values are not sent as data.
            var oids = new List<Lextm.SharpSnmpLib.Variable>
            {
                new Lextm.SharpSnmpLib.Variable(new Lextm.SharpSnmpLib.ObjectIdentifier("1.3.6.1.2.1.1.1.0"), null!), // sysDescr
                new Lextm.SharpSnmpLib.Variable(new Lextm.SharpSnmpLib.ObjectIdentifier("1.3.6.1.2.1.1.3.0"), null!), // sysUpTime
                new Lextm.SharpSnmpLib.Variable(new Lextm.SharpSnmpLib.ObjectIdentifier("1.3.6.1.2.1.1.5.0"), null!)  // sysName
            };

            IList<Lextm.SharpSnmpLib.Variable>? result = null;

            // SNMPv3 is used only with version "v3" and a non-empty user; everything else,
            // including v3 without a user, falls back to v2c with the community string.
            if (device.SnmpVersion == "v3" && !string.IsNullOrEmpty(device.SnmpV3User))
            {
                result = await PollSnmpV3Async(device, endpoint, oids);
            }
            else
            {
                result = await PollSnmpV2cAsync(device.SnmpCommunity, endpoint, oids);
            }

            if (result != null && result.Count > 0)
            {
                foreach (var variable in result)
                {
                    var oid = variable.Id.ToString();
                    // Values are stored in their string form, so sysUpTime holds the library's
                    // text rendering rather than a number.
                    var value = variable.Data.ToString();
                    _logger.Debug("SNMP {IP} OID {OID} = {Value} (type: {Type})",
                        device.IpAddress, oid, value, variable.Data.TypeCode);

                    if (oid == "1.3.6.1.2.1.1.1.0")
                        device.SnmpSysDescr = value;
                    else if (oid == "1.3.6.1.2.1.1.3.0")
                        device.SnmpSysUpTime = value;
                    else if (oid == "1.3.6.1.2.1.1.5.0")
                    {
                        device.SnmpSysName = value;
                        // Use sysName as hostname fallback if no DNS resolved name
                        if (!string.IsNullOrEmpty(value))
                        {
                            // sysName replaces the hostname only when none is set or the current
                            // one is an IP literal, so a name from DNS or discovery wins.
                            if (string.IsNullOrEmpty(device.Hostname) ||
                                IPAddress.TryParse(device.Hostname, out _))
                            {
                                device.Hostname = value;
                            }
                        }
                    }
                }
                device.LastSnmpPoll = DateTime.UtcNow;
                _logger.Debug("SNMP poll OK for {IP}: sysName={Name}, sysUpTime={UpTime}",
                    device.IpAddress, device.SnmpSysName, device.SnmpSysUpTime);
            }
            else
            {
                device.LastSnmpPoll = DateTime.UtcNow;
                _logger.Debug("SNMP poll for {IP}: no results (result={Result})",
                    device.IpAddress, result == null ? "null" : $"count={result.Count}");
            }
        }
        catch (Exception ex)
        {
            device.LastSnmpPoll = DateTime.UtcNow;
            _logger.Debug("SNMP poll failed for {IP}: {Error}", device.IpAddress, ex.Message);
        }
    }

    /// <summary>
    /// Wraps the blocking Messenger.Get in Task.Run with a five-second timeout and turns any error
    /// into null, which the caller treats as no result.
    /// </summary>
    private async Task<IList<Lextm.SharpSnmpLib.Variable>?> PollSnmpV2cAsync(
        string community, IPEndPoint endpoint, List<Lextm.SharpSnmpLib.Variable> oids)
    {
        return await Task.Run(() =>
        {
            try
            {
                return Lextm.SharpSnmpLib.Messaging.Messenger.Get(
                    Lextm.SharpSnmpLib.VersionCode.V2,
                    endpoint,
                    new Lextm.SharpSnmpLib.OctetString(community),
                    oids,
                    5000);
            }
            catch (Exception ex)
            {
                _logger.Debug("SNMPv2c poll error for {Endpoint}: {Error}", endpoint, ex.Message);
                return null;
            }
        });
    }

    /// <summary>
    /// Builds the security providers and runs a discovery exchange to learn the agent's engine
    /// details. It then sends the GET, retrying once when the agent answers with the single report
    /// OID checked below instead of data. Any exception, a non-zero error status or two report
    /// answers in a row give null.
    /// </summary>
    private async Task<IList<Lextm.SharpSnmpLib.Variable>?> PollSnmpV3Async(
        MonitoredDevice device, IPEndPoint endpoint, List<Lextm.SharpSnmpLib.Variable> oids)
    {
        return await Task.Run(() =>
        {
            try
            {
                // Build auth/priv providers
                var authProvider = GetAuthProvider(device.SnmpV3AuthProtocol, device.SnmpV3AuthKey);
                Lextm.SharpSnmpLib.Security.IPrivacyProvider privacyProvider;

                // Three security levels: a privacy key gives authPriv through GetPrivProvider, an
                // auth key without privacy gives authNoPriv, and no keys give noAuthNoPriv. The
                // reference comparison works because GetAuthProvider returns the shared default
                // instance when the auth key is empty.
                if (!string.IsNullOrEmpty(device.SnmpV3PrivKey))
                {
                    privacyProvider = GetPrivProvider(device.SnmpV3PrivProtocol, device.SnmpV3PrivKey, authProvider);
                }
                else if (authProvider != Lextm.SharpSnmpLib.Security.DefaultAuthenticationProvider.Instance)
                {
                    privacyProvider = new Lextm.SharpSnmpLib.Security.DefaultPrivacyProvider(authProvider);
                }
                else
                {
                    privacyProvider = new Lextm.SharpSnmpLib.Security.DefaultPrivacyProvider(
                        Lextm.SharpSnmpLib.Security.DefaultAuthenticationProvider.Instance);
                }

                // RFC 3414 time synchronization: discover engine ID and boot time first.
                Lextm.SharpSnmpLib.Messaging.ISnmpMessage report = Lextm.SharpSnmpLib.Messaging.Messenger.GetNextDiscovery(
                    Lextm.SharpSnmpLib.SnmpType.GetRequestPdu).GetResponse(2000, endpoint);

                // At most two attempts; each takes engine id and time from the latest report, and
                // a report answer replaces it before the next try.
                for (int attempt = 0; attempt < 2; attempt++)
                {
                    var request = new Lextm.SharpSnmpLib.Messaging.GetRequestMessage(
                        Lextm.SharpSnmpLib.VersionCode.V3,
                        Lextm.SharpSnmpLib.Messaging.Messenger.NextMessageId,
                        Lextm.SharpSnmpLib.Messaging.Messenger.NextRequestId,
                        new Lextm.SharpSnmpLib.OctetString(device.SnmpV3User),
                        oids,
                        privacyProvider,
                        Lextm.SharpSnmpLib.Messaging.Messenger.MaxMessageSize,
                        report);

                    // Five-second timeout per attempt, on top of the two-second discovery above.
                    var response = request.GetResponse(5000, endpoint);
                    var vars = response.Pdu().Variables;

                    // If we still get a report varbind, ask again with updated engine time
                    if (vars.Count == 1 &&
                        vars[0].Id.ToString() == "1.3.6.1.6.3.15.1.1.2.0")
                    {
                        _logger.Debug("SNMPv3 time sync for {IP}, retrying (attempt {Attempt})",
                            device.IpAddress, attempt + 1);
                        // The report reply becomes the reference for engine time in the next
                        // request.
                        report = response;
                        continue;
                    }

                    // Check for error status
                    if (response.Pdu().ErrorStatus.ToInt32() != 0)
                    {
                        _logger.Debug("SNMPv3 error status {Status} for {IP}",
                            response.Pdu().ErrorStatus.ToInt32(), device.IpAddress);
                        // A non-zero error status makes the whole poll return null, discarding any
                        // variables in the reply.
                        return null;
                    }

                    // A normal answer returns its variables in the order the agent sent them.
                    return vars;
                }

                // Reached only when both attempts got a report back.
                _logger.Debug("SNMPv3 time sync failed after retries for {IP}", device.IpAddress);
                return null;
            }
            catch (Exception ex)
            {
                _logger.Debug("SNMPv3 exception for {IP}: {Error}", device.IpAddress, ex.Message);
                return null;
            }
        });
    }

    /// <summary>
    /// Maps the protocol name case-insensitively; an empty key means no authentication, and any
    /// unknown or missing protocol, including "MD5" itself, selects MD5. Example: "sha256"
    /// upper-cases to "SHA256" and selects the SHA-256 provider.
    /// </summary>
    private static Lextm.SharpSnmpLib.Security.IAuthenticationProvider GetAuthProvider(string protocol, string key)
    {
        if (string.IsNullOrEmpty(key))
            return Lextm.SharpSnmpLib.Security.DefaultAuthenticationProvider.Instance;

        var passphrase = new Lextm.SharpSnmpLib.OctetString(key);
        // The null-conditional sends a null protocol to the default arm.
        return protocol?.ToUpperInvariant() switch
        {
            "SHA" or "SHA1" => new Lextm.SharpSnmpLib.Security.SHA1AuthenticationProvider(passphrase),
            "SHA256" => new Lextm.SharpSnmpLib.Security.SHA256AuthenticationProvider(passphrase),
            "SHA384" => new Lextm.SharpSnmpLib.Security.SHA384AuthenticationProvider(passphrase),
            "SHA512" => new Lextm.SharpSnmpLib.Security.SHA512AuthenticationProvider(passphrase),
            _ => new Lextm.SharpSnmpLib.Security.MD5AuthenticationProvider(passphrase)
        };
    }

    /// <summary>
    /// Same pattern for privacy: "aes" and "AES128" both select AES-128, unknown or missing names
    /// select DES, and an empty key returns the no-privacy provider bound to the given
    /// authentication.
    /// </summary>
    private static Lextm.SharpSnmpLib.Security.IPrivacyProvider GetPrivProvider(string protocol, string privKey, Lextm.SharpSnmpLib.Security.IAuthenticationProvider authProvider)
    {
        if (string.IsNullOrEmpty(privKey))
            return new Lextm.SharpSnmpLib.Security.DefaultPrivacyProvider(authProvider);

        var passphrase = new Lextm.SharpSnmpLib.OctetString(privKey);
        return protocol?.ToUpperInvariant() switch
        {
            "AES" or "AES128" => new Lextm.SharpSnmpLib.Security.AESPrivacyProvider(passphrase, authProvider),
            "AES192" => new Lextm.SharpSnmpLib.Security.AES192PrivacyProvider(passphrase, authProvider),
            "AES256" => new Lextm.SharpSnmpLib.Security.AES256PrivacyProvider(passphrase, authProvider),
            _ => new Lextm.SharpSnmpLib.Security.DESPrivacyProvider(passphrase, authProvider)
        };
    }

    /// <summary>
    /// Update monitored devices with SNMP credentials and device types from portal
    /// </summary>
    public void UpdateDeviceCredentials(List<Core.Models.Device> portalDevices)
    {
        // Counts only devices that end up configured as v3 or defaulted to v2c without
        // credentials; a device set to v2c from explicit credentials is updated but not counted.
        int updated = 0;
        foreach (var serverDevice in portalDevices)
        {
            // Portal entries are matched to monitored devices by IP; entries without an IP or not
            // monitored here are skipped.
            if (string.IsNullOrEmpty(serverDevice.IpAddress)) continue;

            var monitored = GetDeviceByIp(serverDevice.IpAddress);
            if (monitored == null) continue;

            // Update device type from portal
            monitored.DeviceType = serverDevice.DeviceType;

            // The device type is overwritten for every matched device, but SNMP fields change only
            // when the portal has SNMP enabled; a portal entry with SNMP off leaves the local SNMP
            // settings as they are.
            if (serverDevice.SnmpEnabled)
            {
                monitored.SnmpEnabled = true;
                // An empty community falls back to "public".
                monitored.SnmpCommunity = !string.IsNullOrEmpty(serverDevice.SnmpCommunity) ? serverDevice.SnmpCommunity : "public";

                // Apply per-device SNMPv3 credentials from portal if available
                if (serverDevice.Credentials?.Snmp != null)
                {
                    var snmpCreds = serverDevice.Credentials.Snmp;
                    // A missing version means v2c. The v3 fields below are copied only for v3, so
                    // a device switched to v2c keeps its old v3 values, but PollSnmpDeviceAsync no
                    // longer uses them.
                    monitored.SnmpVersion = snmpCreds.Version ?? "v2c";
                    if (monitored.SnmpVersion == "v3")
                    {
                        monitored.SnmpV3User = snmpCreds.User ?? "";
                        monitored.SnmpV3AuthProtocol = snmpCreds.AuthProtocol ?? "";
                        monitored.SnmpV3AuthKey = snmpCreds.AuthKey ?? "";
                        monitored.SnmpV3PrivProtocol = snmpCreds.PrivProtocol ?? "";
                        monitored.SnmpV3PrivKey = snmpCreds.PrivKey ?? "";
                        // The security level follows from the privacy key alone: empty means
                        // authNoPriv, anything else authPriv.
                        monitored.SnmpV3SecurityLevel = string.IsNullOrEmpty(monitored.SnmpV3PrivKey) ? "authNoPriv" : "authPriv";
                        updated++;
                        _logger.Debug("Set SNMPv3 creds for {IP}: user={User}, auth={Auth}",
                            serverDevice.IpAddress, monitored.SnmpV3User, monitored.SnmpV3AuthProtocol);
                    }
                }
                else if (monitored.SnmpVersion != "v3")
                {
                    // Default to v2c
                    monitored.SnmpVersion = "v2c";
                    updated++;
                }
            }
        }

        // These changes are in memory only and reach the file on the next SaveDevices call, such
        // as after a DNS update or on Dispose.
        _logger.Information("Updated SNMP credentials for {Count} monitored device(s)", updated);
    }

    /// <summary>
    /// Resolve DNS hostnames for online devices that don't have one
    /// </summary>
    private async Task ResolveDnsHostnamesAsync(List<MonitoredDevice> devices, CancellationToken cancellationToken)
    {
        // Looks devices up one at a time and saves the whole file after each resolved name; the
        // token only stops the loop between lookups.
        foreach (var device in devices)
        {
            if (cancellationToken.IsCancellationRequested) break;

            try
            {
                var entry = await System.Net.Dns.GetHostEntryAsync(device.IpAddress);
                // A reply that is empty or just repeats the IP leaves the hostname unset without
                // marking the IP as failed.
                if (!string.IsNullOrEmpty(entry.HostName) && entry.HostName != device.IpAddress)
                {
                    // Once set, this name also keeps sysName from replacing it, since sysName
                    // fills only empty or IP-literal hostnames.
                    device.Hostname = entry.HostName;
                    // Persist the resolved hostname
                    SaveDevices();
                    _logger.Information("DNS resolved {IP} -> {Hostname}", device.IpAddress, device.Hostname);
                }
            }
            catch (Exception ex)
            {
                _logger.Debug("DNS resolve failed for {IP}: {Error}", device.IpAddress, ex.Message);
                // Only exceptions put an IP on the failed list, suppressing retries until the
                // 30-minute reset.
                _dnsFailedIps.Add(device.IpAddress);
            }
        }
    }

    /// <summary>
    /// Collect switch port data from SNMP-enabled devices
    /// </summary>
    private async Task CollectSwitchPortDataAsync(List<MonitoredDevice> devices, CancellationToken cancellationToken)
    {
        // On first use the collector gets a 5-second timeout and two retries; if
        // ScanSingleDeviceAsync created it first, its settings apply instead.
        if (_switchPortCollector == null)
        {
            var snmpSettings = new ValbeNia.Core.Configuration.SnmpSettings
            {
                TimeoutMs = 5000,
                Retries = 2
            };
            _switchPortCollector = new SwitchPortCollector(snmpSettings, _logger);
        }

        _logger.Information("Collecting switch port data from {Count} device(s)", devices.Count);

        var batch = new SwitchPortBatch
        {
            CollectedAt = DateTime.UtcNow
        };

        // Devices are collected one after another; a failure is logged and skipped without
        // affecting the rest of the batch.
        foreach (var device in devices)
        {
            if (cancellationToken.IsCancellationRequested) break;

            try
            {
                var snapshot = await _switchPortCollector.CollectFromDeviceAsync(device, 0, cancellationToken);

                // Snapshots with no ports are left out of the batch.
                if (snapshot != null && snapshot.TotalPorts > 0)
                {
                    batch.Switches.Add(snapshot);
                    _logger.Information("Switch port data from {IP}: {Total} ports ({Up} up, {Down} down)",
                        device.IpAddress, snapshot.TotalPorts, snapshot.PortsUp, snapshot.PortsDown);
                }
                else
                {
                    _logger.Debug("No switch port data from {IP}", device.IpAddress);
                }
            }
            catch (Exception ex)
            {
                _logger.Warning("Switch port collection failed for {IP}: {Error}", device.IpAddress, ex.Message);
            }
        }

        // Generate topology links from LLDP/CDP
        foreach (var sw in batch.Switches)
        {
            // Each neighbor with a known management IP becomes a directed link from this switch's
            // port to the neighbor's port; two switches in the batch that see each other produce
            // two links, one per direction.
            foreach (var neighbor in sw.LldpNeighbors)
            {
                // Only create links where we know the remote device's management IP
                if (!string.IsNullOrEmpty(neighbor.RemoteMgmtIp))
                {
                    batch.TopologyLinks.Add(new TopologyLink
                    {
                        SourceDeviceIp = sw.IpAddress,
                        SourcePort = neighbor.LocalPortName,
                        TargetDeviceIp = neighbor.RemoteMgmtIp,
                        TargetPort = neighbor.RemotePortId,
                        LinkType = "ethernet"
                    });
                }
            }
        }

        // An empty batch raises no event.
        if (batch.Switches.Count > 0)
        {
            _logger.Information("Switch port batch ready: {Switches} switches, {Links} topology links",
                batch.Switches.Count, batch.TopologyLinks.Count);

            // Fire event so the agent can upload to portal
            SwitchPortDataReady?.Invoke(this, batch);
        }
    }

    /// <summary>
    /// Scan a single device for switch port data on demand
    /// </summary>
    public async Task<SwitchPortSnapshot?> ScanSingleDeviceAsync(string ipAddress, CancellationToken ct = default)
    {
        // Unlike the periodic collection, this ignores the monitoring, SNMP and online flags and
        // scans any device in the list.
        var device = _devices.Values.FirstOrDefault(d => d.IpAddress == ipAddress);
        if (device == null)
        {
            _logger.Warning("ScanSingleDevice: device {IP} not found in monitored devices", ipAddress);
            return null;
        }

        // First-use settings here are longer (10 s, three retries); whichever path creates the
        // collector first fixes its settings for both.
        if (_switchPortCollector == null)
        {
            var snmpSettings = new ValbeNia.Core.Configuration.SnmpSettings
            {
                TimeoutMs = 10000,
                Retries = 3
            };
            _switchPortCollector = new SwitchPortCollector(snmpSettings, _logger);
        }

        _logger.Information("On-demand port scan starting for {IP}", ipAddress);

        try
        {
            var snapshot = await _switchPortCollector.CollectFromDeviceAsync(device, 0, ct);

            // A snapshot with no ports is treated like no data: no event is raised and null is
            // returned.
            if (snapshot != null && snapshot.TotalPorts > 0)
            {
                // Wrap in a batch and fire the upload event
                var batch = new SwitchPortBatch { CollectedAt = DateTime.UtcNow };
                batch.Switches.Add(snapshot);

                // Generate topology links from LLDP neighbors
                foreach (var neighbor in snapshot.LldpNeighbors)
                {
                    if (!string.IsNullOrEmpty(neighbor.RemoteMgmtIp))
                    {
                        batch.TopologyLinks.Add(new TopologyLink
                        {
                            SourceDeviceIp = snapshot.IpAddress,
                            SourcePort = neighbor.LocalPortName,
                            TargetDeviceIp = neighbor.RemoteMgmtIp,
                            TargetPort = neighbor.RemotePortId,
                            LinkType = "ethernet"
                        });
                    }
                }

                _logger.Information("On-demand scan complete for {IP}: {Total} ports ({Up} up, {Down} down)",
                    ipAddress, snapshot.TotalPorts, snapshot.PortsUp, snapshot.PortsDown);

                // Raised on the caller's thread before returning, so upload handlers run before
                // the caller gets the snapshot.
                SwitchPortDataReady?.Invoke(this, batch);
                return snapshot;
            }

            _logger.Warning("On-demand scan for {IP}: no port data returned", ipAddress);
            return null;
        }
        catch (Exception ex)
        {
            _logger.Error(ex, "On-demand port scan failed for {IP}", ipAddress);
            // Errors are logged and rethrown; the trap handler catches them and reports the
            // message.
            throw;
        }
    }

    /// <summary>
    /// Builds counts and per-device summaries from the current shared state, drains every queued
    /// status change into the report, and raises ReportReady on the loop thread.
    /// </summary>
    private void GenerateReport()
    {
        // Devices with monitoring disabled are still counted, under their last known status.
        var report = new MonitoringReport
        {
            ReportTime = DateTime.UtcNow,
            TotalDevices = _devices.Count,
            DevicesUp = _devices.Values.Count(d => d.Status == DeviceStatus.Online),
            DevicesDown = _devices.Values.Count(d => d.Status == DeviceStatus.Offline),
            DevicesWarning = _devices.Values.Count(d => d.Status == DeviceStatus.Warning),
            DevicesUnknown = _devices.Values.Count(d => d.Status == DeviceStatus.Unknown)
        };

        // Add device summaries
        foreach (var device in _devices.Values)
        {
            var summary = new DeviceStatusSummary
            {
                DeviceId = device.Id,
                IpAddress = device.IpAddress,
                Hostname = device.Hostname,
                Status = device.Status,
                LastSeen = device.LastSeen,
                LastPingMs = device.LastPingMs,
                UptimePercent = device.UptimePercent,
                SnmpSysName = device.SnmpSysName,
                SnmpSysUpTime = device.SnmpSysUpTime,
                SnmpVersion = device.SnmpVersion
            };

            // Add SNMP data if available
            if (!string.IsNullOrEmpty(device.SnmpSysDescr))
            {
                // SNMP values go into the map only when present, so a device never polled carries
                // no SNMP entries.
                summary.SnmpData["sysDescr"] = device.SnmpSysDescr;
            }
            if (!string.IsNullOrEmpty(device.SnmpSysUpTime))
            {
                summary.SnmpData["sysUpTime"] = device.SnmpSysUpTime;
            }
            if (!string.IsNullOrEmpty(device.SnmpSysName))
            {
                summary.SnmpData["sysName"] = device.SnmpSysName;
            }

            report.Devices.Add(summary);
        }

        // Collect status changes
        while (_statusChanges.TryDequeue(out var change))
        {
            // Each change leaves the queue here, so it appears in one report only; changes left
            // over from a previous run go into the next report.
            report.StatusChanges.Add(change);
        }

        ReportReady?.Invoke(this, report);

        _logger.Debug("Monitoring report generated: {Up} up, {Down} down, {Warning} warning, {Unknown} unknown",
            report.DevicesUp, report.DevicesDown, report.DevicesWarning, report.DevicesUnknown);
    }

    /// <summary>
    /// Get current monitoring status
    /// </summary>
    public MonitoringReport GetCurrentStatus()
    {
        // Builds the same counts as GenerateReport on demand, but sorts devices, omits SNMP values
        // and leaves the status-change queue alone, so periodic reports are not disturbed.
        var report = new MonitoringReport
        {
            ReportTime = DateTime.UtcNow,
            TotalDevices = _devices.Count,
            DevicesUp = _devices.Values.Count(d => d.Status == DeviceStatus.Online),
            DevicesDown = _devices.Values.Count(d => d.Status == DeviceStatus.Offline),
            DevicesWarning = _devices.Values.Count(d => d.Status == DeviceStatus.Warning),
            DevicesUnknown = _devices.Values.Count(d => d.Status == DeviceStatus.Unknown)
        };

        foreach (var device in _devices.Values.OrderBy(d => d.IpAddress))
        {
            report.Devices.Add(new DeviceStatusSummary
            {
                DeviceId = device.Id,
                IpAddress = device.IpAddress,
                Hostname = device.Hostname,
                Status = device.Status,
                LastSeen = device.LastSeen,
                LastPingMs = device.LastPingMs,
                UptimePercent = device.UptimePercent
            });
        }

        return report;
    }

    private void LoadDevices()
    {
        try
        {
            // No file gives an empty list; an unreadable or invalid file is logged and also leaves
            // the list empty.
            if (File.Exists(_dataFilePath))
            {
                var json = File.ReadAllText(_dataFilePath);
                var devices = JsonSerializer.Deserialize<List<MonitoredDevice>>(json);

                if (devices != null)
                {
                    foreach (var device in devices)
                    {
                        // Reset runtime state
                        device.Status = DeviceStatus.Unknown;
                        // Status and failure count restart, so a device that was Offline before
                        // shutdown shows as Unknown until pinged again; the other saved fields are
                        // kept as stored.
                        device.ConsecutiveFailures = 0;
                        // Entries are keyed by their stored id, so two saved entries with the same
                        // id collapse to the last one.
                        _devices[device.Id] = device;
                    }
                    _logger.Information("Loaded {Count} monitored devices from storage", devices.Count);
                }
            }
        }
        catch (Exception ex)
        {
            _logger.Error(ex, "Failed to load monitored devices");
        }
    }

    /// <summary>
    /// Persist the current device list to disk
    /// </summary>
    public void SaveDevices()
    {
        try
        {
            // Serializes a snapshot of the current values and rewrites the whole file; write
            // errors are logged, not thrown, so after a failure the file can differ from memory.
            var json = JsonSerializer.Serialize(_devices.Values.ToList(), new JsonSerializerOptions
            {
                WriteIndented = true
            });
            File.WriteAllText(_dataFilePath, json);
        }
        catch (Exception ex)
        {
            _logger.Error(ex, "Failed to save monitored devices");
        }
    }

    /// <summary>
    /// Stops the loop and trap listener, then saves once more so counters and names gathered since
    /// the last save are kept, then disposes the token source.
    /// </summary>
    public void Dispose()
    {
        Stop();
        SaveDevices();
        _cts?.Dispose();
    }
}
