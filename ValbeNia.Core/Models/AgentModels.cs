/*
 * Defines the JSON shapes for alerts and the shared vocabulary of enums, metric names and unit
 * strings. Alert and AlertsBatch use Newtonsoft JsonProperty names in snake_case, so renaming a C#
 * property leaves the JSON unchanged, while editing a JsonProperty string changes what is written
 * and read. An alert is resolved only through ResolvedAt: is_resolved is written from it, and
 * because that property has no setter, an incoming value is not applied. The string constants are
 * plain values with no type link to Metric.MetricType or Metric.Unit, so nothing checks that a
 * metric uses one of them.
 */
using Newtonsoft.Json;
using System.Runtime.Serialization;

namespace ValbeNia.Core.Models;

/// <summary>
/// Represents an alert from the agent
/// </summary>
public class Alert
{
    /// <summary>Unique alert ID (may be assigned by cloud)</summary>
    [JsonProperty("id")]
    public int? Id { get; set; }

    /// <summary>Device ID this alert relates to</summary>
    [JsonProperty("device_id")]
    public int? DeviceId { get; set; }

    /// <summary>Site ID</summary>
    [JsonProperty("site_id")]
    public int? SiteId { get; set; }

    /// <summary>Client ID</summary>
    [JsonProperty("client_id")]
    public int? ClientId { get; set; }

    /// <summary>Alert type</summary>
    [JsonProperty("alert_type")]
    public AlertType AlertType { get; set; }

    /// <summary>Alert severity level</summary>
    [JsonProperty("severity")]
    public AlertSeverity Severity { get; set; }

    /// <summary>Alert message/description</summary>
    [JsonProperty("message")]
    public string Message { get; set; } = string.Empty;

    /// <summary>Additional details as JSON</summary>
    [JsonProperty("details")]
    public string? Details { get; set; }

    /// <summary>When the alert was triggered</summary>
    [JsonProperty("triggered_at")]
    public DateTime TriggeredAt { get; set; } = DateTime.UtcNow;

    /// <summary>When the alert was resolved (null if still active)</summary>
    [JsonProperty("resolved_at")]
    public DateTime? ResolvedAt { get; set; }

    /// <summary>Whether the alert has been resolved</summary>
    [JsonProperty("is_resolved")]
    public bool IsResolved => ResolvedAt.HasValue;

    /// <summary>Source metric that triggered this alert</summary>
    [JsonProperty("source_metric")]
    public string? SourceMetric { get; set; }

    /// <summary>Threshold value that was exceeded</summary>
    [JsonProperty("threshold_value")]
    public double? ThresholdValue { get; set; }

    /// <summary>Actual value that triggered the alert</summary>
    [JsonProperty("actual_value")]
    public double? ActualValue { get; set; }
}

/// <summary>
/// Alerts uploaded to the portal in one request
/// </summary>
public class AlertsBatch
{
    /// <summary>
    /// Defaults to empty rather than null, so an unset id is written as an empty string.
    /// </summary>
    [JsonProperty("agent_id")]
    public string AgentId { get; set; } = string.Empty;

    /// <summary>
    /// A plain int, so an unset site is written as 0, unlike Alert.SiteId, which is nullable and
    /// stays null.
    /// </summary>
    [JsonProperty("site_id")]
    public int SiteId { get; set; }

    /// <summary>
    /// Stamped when the batch object is constructed, not when it is sent, so a batch that is built
    /// and then held before upload keeps the earlier time.
    /// </summary>
    [JsonProperty("sent_at")]
    public DateTime SentAt { get; set; } = DateTime.UtcNow;

    /// <summary>
    /// Starts as an empty list, so callers can Add without a null check, and an empty batch is
    /// written as an empty array.
    /// </summary>
    [JsonProperty("alerts")]
    public List<Alert> Alerts { get; set; } = new();
}

/// <summary>
/// Alert severity levels
/// </summary>
public enum AlertSeverity
{
    /// <summary>
    /// Values rise with severity, so a numeric comparison such as Severity &gt;= Warning selects
    /// Warning, Critical and Emergency. Info is 0, so a new Alert holds Info until Severity is set.
    /// </summary>
    Info = 0,
    Warning = 1,
    Critical = 2,
    Emergency = 3
}

/// <summary>
/// Alert types
/// </summary>
public enum AlertType
{
    /// <summary>
    /// Numbering starts at 1, so an Alert whose AlertType is never assigned holds 0, which matches
    /// no name here.
    /// </summary>
    ThresholdViolation = 1,
    DeviceDown = 2,
    DeviceUp = 3,
    ServiceStopped = 4,
    ServiceStarted = 5,
    EventLogError = 6,
    EventLogWarning = 7,
    SnmpTrap = 8,
    DeviceDiscovered = 9,
    InterfaceDown = 10,
    InterfaceUp = 11,
    VoipQualityDegraded = 12,
    SecurityEvent = 13,
    ConfigurationChange = 14,
    /// <summary>
    /// Custom sits at 99, apart from the run 1 to 14. New types can take numbers 15 to 98, and an
    /// existing number must keep its meaning once stored data uses it.
    /// </summary>
    Custom = 99
}

/// <summary>
/// Device status values
/// </summary>
public enum DeviceStatus
{
    /// <summary>
    /// Under Newtonsoft's default settings enums are written as their numbers; the EnumMember
    /// strings apply only where a string enum converter is used.
    /// </summary>
    [EnumMember(Value = "unknown")]
    Unknown = 0,
    [EnumMember(Value = "online")]
    Online = 1,
    [EnumMember(Value = "offline")]
    Offline = 2,
    [EnumMember(Value = "warning")]
    Warning = 3,
    [EnumMember(Value = "critical")]
    Critical = 4,
    [EnumMember(Value = "maintenance")]
    Maintenance = 5,
    [EnumMember(Value = "degraded")]
    Degraded = 6
}

/// <summary>
/// Device types
/// </summary>
public enum DeviceType
{
    [EnumMember(Value = "unknown")]
    Unknown = 0,
    [EnumMember(Value = "server")]
    Server = 1,
    [EnumMember(Value = "workstation")]
    Workstation = 2,
    [EnumMember(Value = "laptop")]
    Laptop = 3,
    [EnumMember(Value = "switch")]
    Switch = 4,
    [EnumMember(Value = "router")]
    Router = 5,
    [EnumMember(Value = "firewall")]
    Firewall = 6,
    /// <summary>
    /// The text form is wireless_ap, so searching JSON for the member name AccessPoint will not
    /// find it.
    /// </summary>
    [EnumMember(Value = "wireless_ap")]
    AccessPoint = 7,
    [EnumMember(Value = "printer")]
    Printer = 8,
    [EnumMember(Value = "voip_phone")]
    VoipPhone = 9,
    [EnumMember(Value = "voip_pbx")]
    VoipPbx = 10,
    [EnumMember(Value = "camera")]
    Camera = 11,
    [EnumMember(Value = "ups")]
    Ups = 12,
    /// <summary>
    /// Storage is written as nas in its text form.
    /// </summary>
    [EnumMember(Value = "nas")]
    Storage = 13,
    [EnumMember(Value = "hypervisor")]
    Hypervisor = 14,
    [EnumMember(Value = "virtual_machine")]
    VirtualMachine = 15,
    /// <summary>
    /// Other is 99, so the numbers 16 to 98 are free for new device types.
    /// </summary>
    [EnumMember(Value = "other")]
    Other = 99
}

/// <summary>
/// Metric types
/// </summary>
public static class MetricTypes
{
    // Basic metrics
    public const string Ping = "ping";
    public const string PingLatency = "ping_latency";
    public const string Uptime = "uptime";
    
    // CPU & Memory
    public const string CpuUsage = "cpu_usage";
    public const string CpuTemperature = "cpu_temperature";
    public const string MemoryUsage = "memory_usage";
    public const string MemoryUsed = "memory_used";
    public const string MemoryTotal = "memory_total";
    public const string MemoryAvailable = "memory_available";
    
    // Disk
    public const string DiskUsage = "disk_usage";
    public const string DiskUsed = "disk_used";
    public const string DiskTotal = "disk_total";
    public const string DiskFree = "disk_free";
    public const string DiskReadBps = "disk_read_bps";
    public const string DiskWriteBps = "disk_write_bps";
    
    // Network interface
    public const string InterfaceStatus = "interface_status";
    public const string InterfaceInBps = "interface_in_bps";
    public const string InterfaceOutBps = "interface_out_bps";
    public const string InterfaceInErrors = "interface_in_errors";
    public const string InterfaceOutErrors = "interface_out_errors";
    public const string InterfaceInDiscards = "interface_in_discards";
    public const string InterfaceOutDiscards = "interface_out_discards";
    public const string InterfaceUtilization = "interface_utilization";
    
    // Device health
    public const string DeviceCpu = "device_cpu";
    public const string DeviceMemory = "device_memory";
    public const string DeviceTemperature = "device_temperature";
    public const string FanSpeed = "fan_speed";
    public const string PowerStatus = "power_status";
    
    // VoIP
    public const string VoipRegistrationStatus = "voip_registration";
    /// <summary>
    /// The value drops the _status suffix that the constant's name has.
    /// </summary>
    public const string VoipActiveCalls = "voip_active_calls";
    public const string VoipJitter = "voip_jitter";
    public const string VoipLatency = "voip_latency";
    public const string VoipPacketLoss = "voip_packet_loss";
    public const string VoipMos = "voip_mos";
    
    // Windows services/events
    public const string ServiceStatus = "service_status";
    /// <summary>
    /// The value spells eventlog as one word, unlike the member name.
    /// </summary>
    public const string EventLogError = "eventlog_error";
    public const string EventLogWarning = "eventlog_warning";
    
    // Agent meta
    public const string ProbeHeartbeat = "probe_heartbeat";
    public const string ProbeCpu = "probe_cpu";
    public const string ProbeMemory = "probe_memory";
    public const string ProbeDisk = "probe_disk";
    public const string ProbeQueueSize = "probe_queue_size";
}

/// <summary>
/// Standard unit names
/// </summary>
public static class MetricUnits
{
    public const string Percent = "%";
    public const string Bytes = "B";
    public const string Kilobytes = "KB";
    public const string Megabytes = "MB";
    public const string Gigabytes = "GB";
    /// <summary>
    /// B/s and bps differ as bytes against bits per second, a factor of 8 apart: 125 B/s equals
    /// 1000 bps.
    /// </summary>
    public const string BytesPerSecond = "B/s";
    public const string KilobytesPerSecond = "KB/s";
    public const string MegabytesPerSecond = "MB/s";
    public const string BitsPerSecond = "bps";
    public const string KilobitsPerSecond = "Kbps";
    public const string MegabitsPerSecond = "Mbps";
    public const string Milliseconds = "ms";
    public const string Seconds = "s";
    /// <summary>
    /// Celsius and Fahrenheit contain a non-ASCII degree sign, so any file or request that carries
    /// them needs a Unicode-capable encoding.
    /// </summary>
    public const string Celsius = "°C";
    public const string Fahrenheit = "°F";
    public const string Rpm = "RPM";
    public const string Count = "count";
    /// <summary>
    /// Boolean is only a unit label. Metric.Value is a double, so a boolean reading still travels
    /// as a number.
    /// </summary>
    public const string Boolean = "bool";
}
