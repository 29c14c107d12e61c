using Newtonsoft.Json;

namespace ValbeNia.Core.Models;

/// <summary>
/// Represents a device configuration backup
/// </summary>
public class DeviceBackup
{
    /// <summary>
    /// Unique backup ID
    /// </summary>
    [JsonProperty("id")]
    public int? Id { get; set; }

    /// <summary>
    /// Device ID this backup belongs to
    /// </summary>
    [JsonProperty("deviceId")]
    public int? DeviceId { get; set; }

    /// <summary>
    /// Backup job ID that created this backup
    /// </summary>
    [JsonProperty("jobId")]
    public int? JobId { get; set; }

    /// <summary>
    /// Filename of the backup
    /// </summary>
    [JsonProperty("filename")]
    public string Filename { get; set; } = string.Empty;

    /// <summary>
    /// Full path to backup file (local storage)
    /// </summary>
    [JsonProperty("filepath")]
    public string? Filepath { get; set; }

    /// <summary>
    /// Storage location
    /// </summary>
    [JsonProperty("storageLocation")]
    public BackupStorageLocation StorageLocation { get; set; } = BackupStorageLocation.Local;

    /// <summary>
    /// SHA256 hash of backup content for change detection
    /// </summary>
    [JsonProperty("hash")]
    public string? Hash { get; set; }

    /// <summary>
    /// Size of backup in bytes
    /// </summary>
    [JsonProperty("sizeBytes")]
    public long SizeBytes { get; set; }

    /// <summary>
    /// Hostname from device
    /// </summary>
    [JsonProperty("deviceHostname")]
    public string? DeviceHostname { get; set; }

    /// <summary>
    /// Device model (if detected)
    /// </summary>
    [JsonProperty("deviceModel")]
    public string? DeviceModel { get; set; }

    /// <summary>
    /// Firmware version at time of backup
    /// </summary>
    [JsonProperty("firmwareVersion")]
    public string? FirmwareVersion { get; set; }

    /// <summary>
    /// Serial number at time of backup
    /// </summary>
    [JsonProperty("serialNumber")]
    public string? SerialNumber { get; set; }

    /// <summary>
    /// Backup status
    /// </summary>
    [JsonProperty("status")]
    public BackupStatus Status { get; set; } = BackupStatus.Unknown;

    /// <summary>
    /// Error message if failed
    /// </summary>
    [JsonProperty("errorMessage")]
    public string? ErrorMessage { get; set; }

    /// <summary>
    /// Whether backup content differs from previous backup
    /// </summary>
    [JsonProperty("hasChanges")]
    public bool? HasChanges { get; set; }

    /// <summary>
    /// Number of lines changed compared to previous backup
    /// </summary>
    [JsonProperty("changedLines")]
    public int? ChangedLines { get; set; }

    /// <summary>
    /// Unified diff against previous backup (if hasChanges is true)
    /// </summary>
    [JsonProperty("diffPatch")]
    public string? DiffPatch { get; set; }

    /// <summary>
    /// Protocol used for backup (SSH, Telnet)
    /// </summary>
    [JsonProperty("protocol")]
    public ConnectionProtocol Protocol { get; set; }

    /// <summary>
    /// Time taken to complete backup (ms)
    /// </summary>
    [JsonProperty("durationMs")]
    public long? DurationMs { get; set; }

    /// <summary>
    /// Timestamp when backup was taken
    /// </summary>
    [JsonProperty("createdAt")]
    public DateTime CreatedAt { get; set; }

    /// <summary>
    /// Base64 encoded backup content (for transfer)
    /// </summary>
    [JsonProperty("contentBase64")]
    public string? ContentBase64 { get; set; }

    /// <summary>
    /// Raw content (not serialized, used locally)
    /// </summary>
    [JsonIgnore]
    public string? Content { get; set; }
}

/// <summary>
/// Where to store backup
/// </summary>
public enum BackupStorageLocation
{
    /// <summary>
    /// Local directory on agent
    /// </summary>
    Local = 0,
    
    /// <summary>
    /// Send to portal
    /// </summary>
    Portal = 1,
    
    /// <summary>
    /// Both local and portal
    /// </summary>
    Both = 2
}

/// <summary>
/// Status of a backup attempt
/// </summary>
public enum BackupStatus
{
    Unknown = 0,
    Success = 1,
    Failed = 2,
    InProgress = 3,
    NoChange = 4
}

/// <summary>
/// Protocol used to connect to a device
/// </summary>
public enum ConnectionProtocol
{
    SSH = 1,
    Telnet = 2
}

/// <summary>
/// Backup job configuration (synced from cloud)
/// </summary>
public class BackupJob
{
    /// <summary>
    /// Backup job ID
    /// </summary>
    [JsonProperty("id")]
    public int Id { get; set; }

    /// <summary>
    /// Device ID to backup
    /// </summary>
    [JsonProperty("deviceId")]
    public int DeviceId { get; set; }

    /// <summary>
    /// Credential ID to use
    /// </summary>
    [JsonProperty("credentialId")]
    public int? CredentialId { get; set; }

    /// <summary>
    /// Connection protocol (SSH or Telnet)
    /// </summary>
    [JsonProperty("protocol")]
    public ConnectionProtocol Protocol { get; set; } = ConnectionProtocol.SSH;

    /// <summary>
    /// Schedule type
    /// </summary>
    [JsonProperty("scheduleType")]
    public BackupScheduleType ScheduleType { get; set; } = BackupScheduleType.Daily;

    /// <summary>
    /// Cron expression for custom schedule
    /// </summary>
    [JsonProperty("scheduleCron")]
    public string? ScheduleCron { get; set; }

    /// <summary>
    /// Where to store backup
    /// </summary>
    [JsonProperty("storageLocation")]
    public BackupStorageLocation StorageLocation { get; set; } = BackupStorageLocation.Both;

    /// <summary>
    /// Number of backup versions to retain
    /// </summary>
    [JsonProperty("retentionCount")]
    public int RetentionCount { get; set; } = 30;

    /// <summary>
    /// Commands to run to display config (Cisco/Juniper/MikroTik specific)
    /// </summary>
    [JsonProperty("configCommand")]
    public string ConfigCommand { get; set; } = "show running-config";

    /// <summary>
    /// Whether this job is enabled
    /// </summary>
    [JsonProperty("enabled")]
    public bool Enabled { get; set; } = true;

    /// <summary>
    /// Last run timestamp
    /// </summary>
    [JsonProperty("lastRun")]
    public DateTime? LastRun { get; set; }

    /// <summary>
    /// Next scheduled run
    /// </summary>
    [JsonProperty("nextRun")]
    public DateTime? NextRun { get; set; }
}

/// <summary>
/// Backup schedule types
/// </summary>
public enum BackupScheduleType
{
    Daily = 0,
    Weekly = 1,
    Custom = 2,
    Hourly = 3,
    Minutes = 4
}

/// <summary>
/// Credential for device access
/// </summary>
public class DeviceCredential
{
    /// <summary>Credential ID</summary>
    [JsonProperty("id")]
    public int Id { get; set; }

    /// <summary>Credential name</summary>
    [JsonProperty("name")]
    public string Name { get; set; } = string.Empty;

    /// <summary>Credential type</summary>
    [JsonProperty("type")]
    public string Type { get; set; } = "ssh_password";

    /// <summary>Decrypted username</summary>
    [JsonIgnore]
    public string Username { get; set; } = string.Empty;

    /// <summary>Decrypted password</summary>
    [JsonIgnore]
    public string? Password { get; set; }

    /// <summary>Decrypted enable password (for Cisco)</summary>
    [JsonIgnore]
    public string? EnablePassword { get; set; }

    /// <summary>Decrypted SSH private key</summary>
    [JsonIgnore]
    public string? PrivateKey { get; set; }

    /// <summary>Decrypted SSH key passphrase</summary>
    [JsonIgnore]
    public string? KeyPassphrase { get; set; }

    /// <summary>Decrypted SNMP community</summary>
    [JsonIgnore]
    public string? SnmpCommunity { get; set; }
}
