using ValbeNia.Core.Models;

namespace ValbeNia.Core.Interfaces;

/// <summary>
/// Interface for cloud communication client
/// </summary>
public interface ICloudClient
{
    /// <summary>
    /// Check if connected to cloud
    /// </summary>
    bool IsConnected { get; }

    /// <summary>
    /// Register this agent with the cloud
    /// </summary>
    Task<RegistrationResult> RegisterAsync(CancellationToken cancellationToken = default);

    /// <summary>
    /// Send heartbeat to cloud
    /// </summary>
    Task<HeartbeatResult> SendHeartbeatAsync(CancellationToken cancellationToken = default);

    /// <summary>
    /// Fetch configuration from cloud
    /// </summary>
    Task<ConfigUpdateResult> FetchConfigurationAsync(CancellationToken cancellationToken = default);

    /// <summary>
    /// Upload metrics batch to cloud
    /// </summary>
    Task<bool> SendMetricsAsync(MetricsBatch batch, CancellationToken cancellationToken = default);

    /// <summary>
    /// Upload alerts to cloud
    /// </summary>
    Task<bool> SendAlertsAsync(AlertsBatch batch, CancellationToken cancellationToken = default);

    /// <summary>
    /// Upload discovery results to cloud
    /// </summary>
    Task<bool> SendDiscoveryAsync(DiscoveryBatch batch, CancellationToken cancellationToken = default);
}
