/*
 * Decides which devices qualify for SNMP: monitoring and SNMP must be enabled, and both the IP
 * address and the community string must be non-empty. Metric collection only writes a debug log
 * and returns an empty list. Health is reported as Unknown without contacting the device.
 */
using ValbeNia.Core.Configuration;
using ValbeNia.Core.Interfaces;
using ValbeNia.Core.Models;
using Serilog;

namespace ValbeNia.Monitors;

public class SnmpMonitor : IDeviceMonitor
{
    private readonly SnmpSettings _settings;
    private readonly ILogger _logger;

    public string MonitorType => "snmp";
    public string DisplayName => "SNMP Monitor";
    public bool IsEnabled => true;

    public SnmpMonitor(SnmpSettings settings, ILogger? logger = null)
    {
        _settings = settings;
        _logger = logger ?? Log.Logger;
    }

    public bool CanMonitor(Device device)
    {
        return device.MonitoringEnabled && device.SnmpEnabled
            && !string.IsNullOrEmpty(device.IpAddress)
            && !string.IsNullOrEmpty(device.SnmpCommunity);
    }

    public async Task<IEnumerable<Metric>> CollectMetricsAsync(Device device, CancellationToken cancellationToken = default)
    {
        _logger.Debug("SNMP monitoring not yet implemented for device {DeviceId}", device.Id);
        return await Task.FromResult(new List<Metric>());
    }

    public async Task<DeviceStatus> CheckHealthAsync(Device device, CancellationToken cancellationToken = default)
    {
        // Unknown is returned for every device, including devices that CanMonitor rejects.
        return await Task.FromResult(DeviceStatus.Unknown);
    }
}
