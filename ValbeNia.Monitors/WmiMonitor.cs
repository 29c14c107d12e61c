/*
 * Implements the device monitor contract for devices flagged for WMI. CanMonitor selects eligible
 * devices, metric collection yields an empty list, and health checks report Unknown for any
 * device.
 */
using ValbeNia.Core.Configuration;
using ValbeNia.Core.Interfaces;
using ValbeNia.Core.Models;
using Serilog;

namespace ValbeNia.Monitors;

public class WmiMonitor : IDeviceMonitor
{
    private readonly MonitoringSettings _settings;
    private readonly ILogger _logger;
    
    public string MonitorType => "wmi";
    public string DisplayName => "WMI Monitor";
    public bool IsEnabled => true;
    
    public WmiMonitor(MonitoringSettings settings, ILogger? logger = null)
    {
        _settings = settings;
        // Falls back to the global Serilog logger when none is passed, so _logger is never null.
        _logger = logger ?? Log.Logger;
    }
    
    public bool CanMonitor(Device device)
    {
        // All three conditions must hold; a null or empty IP address excludes the device even when
        // both flags are set.
        return device.MonitoringEnabled && device.WmiEnabled && !string.IsNullOrEmpty(device.IpAddress);
    }
    
    public async Task<IEnumerable<Metric>> CollectMetricsAsync(Device device, CancellationToken cancellationToken = default)
    {
        _logger.Debug("WMI monitoring not yet implemented for device {DeviceId}", device.Id);
        // Completes synchronously with an empty list, so callers receive no metrics.
        return await Task.FromResult(new List<Metric>());
    }
    
    public async Task<DeviceStatus> CheckHealthAsync(Device device, CancellationToken cancellationToken = default)
    {
        // Returns Unknown for every device without contacting it.
        return await Task.FromResult(DeviceStatus.Unknown);
    }
}
