using Newtonsoft.Json;

namespace ValbeNia.Core.Models;

/// <summary>
/// Represents a single metric measurement
/// </summary>
public class Metric
{
    /// <summary>Device ID this metric belongs to</summary>
    [JsonProperty("device_id")]
    public int? DeviceId { get; set; }

    /// <summary>
    /// Probe ID where this metric was collected (for distributed probes)
    /// </summary>
    [JsonProperty("probe_id")]
    public int? ProbeId { get; set; }

    /// <summary>
    /// Monitor ID this metric is associated with
    /// </summary>
    [JsonProperty("monitorId")]
    public int? MonitorId { get; set; }

    /// <summary>
    /// Rule ID that generated this metric
    /// </summary>
    [JsonProperty("ruleId")]
    public int? RuleId { get; set; }

    /// <summary>
    /// Interface ID for interface-related metrics
    /// </summary>
    [JsonProperty("interfaceId")]
    public int? InterfaceId { get; set; }

    /// <summary>Metric type name (e.g., "ping", "cpu_usage", "memory_usage")</summary>
    [JsonProperty("metric_type")]
    public string MetricType { get; set; } = string.Empty;

    /// <summary>Metric name (e.g., "ping_success", "probe_memory_used")</summary>
    [JsonProperty("metric_name")]
    public string? MetricName { get; set; }

    /// <summary>Metric value</summary>
    [JsonProperty("value")]
    public double Value { get; set; }

    /// <summary>
    /// Whether the metric measurement was successful
    /// </summary>
    [JsonProperty("success")]
    public bool? Success { get; set; } = true;

    /// <summary>
    /// Response time in milliseconds (for latency metrics)
    /// </summary>
    [JsonProperty("responseTimeMs")]
    public double? ResponseTimeMs { get; set; }

    /// <summary>
    /// Additional status information
    /// </summary>
    [JsonProperty("message")]
    public string? Message { get; set; }

    /// <summary>
    /// Time-to-live in seconds for data retention (90 days = 7776000 seconds)
    /// </summary>
    [JsonProperty("ttl")]
    public int TTL { get; set; } = 7776000;

    /// <summary>String value for non-numeric metrics (e.g., status text)</summary>
    [JsonProperty("string_value")]
    public string? StringValue { get; set; }

    /// <summary>Unit of measurement (e.g., "ms", "%", "bytes", "C")</summary>
    [JsonProperty("unit")]
    public string? Unit { get; set; }

    /// <summary>Interface index for per-interface metrics</summary>
    [JsonProperty("interfaceIndex")]
    public int? InterfaceIndex { get; set; }

    /// <summary>Interface name (e.g., "Gi0/1", "eth0")</summary>
    [JsonProperty("interfaceName")]
    public string? InterfaceName { get; set; }

    /// <summary>Interface name in legacy format (for backward compat)</summary>
    [JsonProperty("interface_name")]
    public string? InterfaceNameLegacy { get; set; }

    /// <summary>Timestamp when metric was collected (UTC)</summary>
    [JsonProperty("collected_at")]
    public DateTime CollectedAt { get; set; } = DateTime.UtcNow;

    /// <summary>Collection time under the name the monitors use</summary>
    [JsonIgnore]
    public DateTime Timestamp { get => CollectedAt; set => CollectedAt = value; }
}

/// <summary>
/// Metrics uploaded to the portal in one request
/// </summary>
public class MetricsBatch
{
    [JsonProperty("agent_id")]
    public string AgentId { get; set; } = string.Empty;

    [JsonProperty("site_id")]
    public int SiteId { get; set; }

    [JsonProperty("collected_at")]
    public DateTime CollectedAt { get; set; } = DateTime.UtcNow;

    [JsonProperty("metrics")]
    public List<Metric> Metrics { get; set; } = new();
}
