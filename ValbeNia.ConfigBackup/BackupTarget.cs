using ValbeNia.Core.Models;

namespace ValbeNia.ConfigBackup;

/// <summary>
/// A device whose configuration the agent backs up: how to reach it, which profile it uses,
/// where the backup goes, how often, and how the last backup went.
/// </summary>
public class BackupTarget
{
    public string IpAddress { get; set; } = string.Empty;
    public int Port { get; set; } = 22;
    public string Username { get; set; } = string.Empty;
    public string Password { get; set; } = string.Empty;
    public string? EnablePassword { get; set; }

    /// <summary>SHA-256 fingerprint of the device's SSH host key, kept from the first connection.</summary>
    public string? HostKeyFingerprint { get; set; }

    /// <summary>Hostname, taken from the device's configuration when it names one.</summary>
    public string? Hostname { get; set; }

    /// <summary>Id of the device profile (see DeviceProfiles), e.g. "cisco_ios".</summary>
    public string DeviceType { get; set; } = "cisco_ios";

    public BackupStorageLocation StorageLocation { get; set; } = BackupStorageLocation.Local;
    public BackupScheduleType ScheduleType { get; set; } = BackupScheduleType.Daily;

    /// <summary>Time of the last backup attempt; the schedule counts from it.</summary>
    public DateTime? LastBackup { get; set; }
    public BackupStatus LastStatus { get; set; } = BackupStatus.Unknown;

    /// <summary>SHA-256 hash of the last stored configuration, for change detection.</summary>
    public string? LastHash { get; set; }
}
