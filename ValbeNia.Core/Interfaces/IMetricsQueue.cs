using ValbeNia.Core.Models;

namespace ValbeNia.Core.Interfaces;

/// <summary>
/// Interface for the queue of metrics batches awaiting upload
/// </summary>
public interface IMetricsQueue
{
    /// <summary>
    /// Add a batch to the queue
    /// </summary>
    Task EnqueueAsync(MetricsBatch batch);

    /// <summary>
    /// Take the next batch from the queue
    /// </summary>
    Task<MetricsBatch?> DequeueAsync();

    /// <summary>
    /// Number of queued batches
    /// </summary>
    int Count { get; }

    /// <summary>
    /// Remove batches older than the given age
    /// </summary>
    Task PruneExpiredAsync(TimeSpan maxAge);
}
