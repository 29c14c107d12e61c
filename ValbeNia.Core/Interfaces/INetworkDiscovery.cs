using ValbeNia.Core.Models;

namespace ValbeNia.Core.Interfaces;

/// <summary>
/// Interface for a network discovery method
/// </summary>
public interface INetworkDiscovery
{
    /// <summary>
    /// Name of the discovery method
    /// </summary>
    string MethodName { get; }

    /// <summary>
    /// Discover devices on a subnet
    /// </summary>
    Task<IEnumerable<DiscoveredDevice>> DiscoverAsync(string subnet, CancellationToken cancellationToken = default);
}
