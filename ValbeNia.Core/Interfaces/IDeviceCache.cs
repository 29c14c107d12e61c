using ValbeNia.Core.Models;

namespace ValbeNia.Core.Interfaces;

/// <summary>
/// Interface for the local cache of monitored devices
/// </summary>
public interface IDeviceCache
{
    /// <summary>
    /// Get all cached devices
    /// </summary>
    IEnumerable<Device> GetAll();

    /// <summary>
    /// Get a device by its ID
    /// </summary>
    Device? GetById(int deviceId);

    /// <summary>
    /// Get a device by its IP address
    /// </summary>
    Device? GetByIp(string ipAddress);

    /// <summary>
    /// Replace cached devices with the list from the cloud
    /// </summary>
    void UpdateFromCloud(IEnumerable<Device> devices);

    /// <summary>
    /// Update the status of a cached device
    /// </summary>
    void UpdateStatus(int deviceId, DeviceStatus status);

    /// <summary>
    /// Persist the cache
    /// </summary>
    Task SaveAsync();

    /// <summary>
    /// Load the cache from storage
    /// </summary>
    Task LoadAsync();
}
