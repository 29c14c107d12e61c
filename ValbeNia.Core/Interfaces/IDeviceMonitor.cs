using ValbeNia.Core.Models;

namespace ValbeNia.Core.Interfaces;

/// <summary>
/// Interface for a device monitor that collects metrics
/// </summary>
public interface IDeviceMonitor
{
    /// <summary>
    /// Monitor type identifier
    /// </summary>
    string MonitorType { get; }

    /// <summary>
    /// Display name of the monitor
    /// </summary>
    string DisplayName { get; }

    /// <summary>
    /// Whether the monitor is enabled
    /// </summary>
    bool IsEnabled { get; }

    /// <summary>
    /// Whether this monitor can handle the given device
    /// </summary>
    bool CanMonitor(Device device);

    /// <summary>
    /// Collect metrics from a device
    /// </summary>
    Task<IEnumerable<Metric>> CollectMetricsAsync(Device device, CancellationToken cancellationToken = default);

    /// <summary>
    /// Check the health status of a device
    /// </summary>
    Task<DeviceStatus> CheckHealthAsync(Device device, CancellationToken cancellationToken = default);
}
