using System.Diagnostics;
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;
using Newtonsoft.Json;
using Serilog;
using ValbeNia.Core.Configuration;
using ValbeNia.Core.Models;

namespace ValbeNia.ConfigBackup;

/// <summary>
/// Holds the backup targets (kept in backup_targets.json in the data folder), backs up a target's
/// running configuration over SSH, stores it locally and/or sends it encrypted to the portal, and
/// runs each target on its schedule.
/// </summary>
public class ConfigBackupManager
{
    private readonly ILogger _logger;
    private readonly string _dataDirectory;
    private readonly string _targetsFile;
    private readonly List<BackupTarget> _targets = new();
    private readonly Dictionary<BackupTarget, string> _lastConfigs = new();
    private readonly object _lock = new();
    private CancellationTokenSource? _schedulerCts;

    /// <summary>How often the scheduler looks for targets that are due.</summary>
    private static readonly TimeSpan SchedulerTick = TimeSpan.FromSeconds(30);

    /// <summary>Raised after every backup attempt, scheduled or not, also when it failed.</summary>
    public event EventHandler<(BackupTarget Target, DeviceBackup Backup)>? BackupCompleted;

    /// <summary>
    /// Sends an encrypted backup with its metadata (ip_address, hostname, device_type, hash,
    /// filename, size_bytes, backup_time) to the portal; returns whether the portal took it.
    /// </summary>
    public Func<byte[], Dictionary<string, string>, CancellationToken, Task<bool>>? UploadToPortalAsync { get; set; }

    /// <summary>Gives the current backup passphrase (AgentConfig.BackupPassphrase) that encrypts portal backups.</summary>
    public Func<string?>? GetBackupPassphrase { get; set; }

    public int TargetCount { get { lock (_lock) return _targets.Count; } }

    /// <summary>A copy of the target list; the targets in it are the manager's own.</summary>
    public List<BackupTarget> Targets { get { lock (_lock) return _targets.ToList(); } }

    /// <summary>
    /// Loads the saved targets. The data directory defaults to the agent's data folder.
    /// </summary>
    public ConfigBackupManager(ILogger? logger = null, string? dataDirectory = null)
    {
        _logger = logger ?? Log.Logger;
        _dataDirectory = dataDirectory ?? new ConfigurationManager(_logger).GetDataDirectory();
        Directory.CreateDirectory(_dataDirectory);
        _targetsFile = Path.Combine(_dataDirectory, "backup_targets.json");
        if (File.Exists(_targetsFile))
            _targets.AddRange(JsonConvert.DeserializeObject<List<BackupTarget>>(File.ReadAllText(_targetsFile)) ?? new());
    }

    /// <summary>Adds a target, replacing one with the same address and port.</summary>
    public void AddTarget(BackupTarget target)
    {
        lock (_lock)
        {
            _targets.RemoveAll(t => t.IpAddress == target.IpAddress && t.Port == target.Port);
            _targets.Add(target);
            SaveTargets();
        }
    }

    public void RemoveTarget(BackupTarget target)
    {
        lock (_lock)
        {
            _targets.Remove(target);
            SaveTargets();
        }
    }

    public void ClearTargets()
    {
        lock (_lock)
        {
            _targets.Clear();
            SaveTargets();
        }
    }

    /// <summary>
    /// Backs up the target's running configuration now and raises BackupCompleted with the result.
    /// </summary>
    public async Task<DeviceBackup> BackupNowAsync(BackupTarget target, CancellationToken cancellationToken = default)
    {
        var stopwatch = Stopwatch.StartNew();
        var backup = new DeviceBackup
        {
            StorageLocation = target.StorageLocation,
            Protocol = ConnectionProtocol.SSH,
            CreatedAt = DateTime.Now,
            Status = BackupStatus.Failed
        };

        try
        {
            var profile = DeviceProfiles.Get(target.DeviceType);
            if (profile == null)
                throw new InvalidOperationException($"Unknown device type '{target.DeviceType}'");

            string output;
            using (var client = new SshDeviceClient(target, profile, _logger))
            {
                if (!await client.ConnectAsync(cancellationToken))
                    throw new InvalidOperationException($"SSH connection to {target.IpAddress}:{target.Port} failed (login refused, host unreachable or host key changed)");
                await client.EnterEnableModeAsync(cancellationToken);
                await client.DisablePagingAsync(cancellationToken);
                output = await client.GetRunningConfigAsync(cancellationToken);
            }

            var lines = output.Split('\n').Select(line => line.Trim('\r')).ToList();
            var config = string.Join(Environment.NewLine, lines);
            if (string.IsNullOrWhiteSpace(config))
                throw new InvalidOperationException("The device returned no configuration");

            // Only the hash leaves out the profile's StripPatterns lines; the stored configuration keeps them.
            var hashed = string.Join(Environment.NewLine, lines.Where(line => !profile.StripPatterns.Any(p => Regex.IsMatch(line, p))));
            var bytes = Encoding.UTF8.GetBytes(config);
            using (var sha = SHA256.Create())
                backup.Hash = BitConverter.ToString(sha.ComputeHash(Encoding.UTF8.GetBytes(hashed))).Replace("-", "").ToLowerInvariant();
            backup.Content = config;
            backup.SizeBytes = bytes.Length;

            var hostname = Regex.Match(config, @"^\s*(?:hostname|set system host-name|set hostname)\s+""?([^""\s;]+)", RegexOptions.Multiline);
            if (hostname.Success)
                target.Hostname = hostname.Groups[1].Value;
            backup.DeviceHostname = target.Hostname;
            lock (_lock) _lastConfigs[target] = config;

            if (backup.Hash == target.LastHash)
            {
                backup.Status = BackupStatus.NoChange;
                backup.HasChanges = false;
            }
            else
            {
                var folder = TargetFolder(target);
                backup.Filename = $"{Path.GetFileName(folder)}_{backup.CreatedAt:yyyyMMdd_HHmmss}.cfg";

                if (target.StorageLocation is BackupStorageLocation.Local or BackupStorageLocation.Both)
                {
                    Directory.CreateDirectory(folder);
                    backup.Filepath = Path.Combine(folder, backup.Filename);
                    File.WriteAllText(backup.Filepath, config);
                }

                if (target.StorageLocation is BackupStorageLocation.Portal or BackupStorageLocation.Both)
                {
                    var passphrase = GetBackupPassphrase?.Invoke();
                    if (string.IsNullOrEmpty(passphrase))
                        throw new InvalidOperationException("No backup passphrase is set");
                    if (UploadToPortalAsync == null)
                        throw new InvalidOperationException("No portal upload is set up");

                    var metadata = new Dictionary<string, string>
                    {
                        ["ip_address"] = target.IpAddress,
                        ["hostname"] = target.Hostname ?? string.Empty,
                        ["device_type"] = target.DeviceType,
                        ["hash"] = backup.Hash,
                        ["filename"] = backup.Filename,
                        ["size_bytes"] = backup.SizeBytes.ToString(),
                        ["backup_time"] = backup.CreatedAt.ToUniversalTime().ToString("o")
                    };
                    if (!await UploadToPortalAsync(Encrypt(bytes, passphrase!), metadata, cancellationToken))
                        throw new InvalidOperationException("The portal did not accept the backup");
                }

                backup.Status = BackupStatus.Success;
                backup.HasChanges = true;
                target.LastHash = backup.Hash;
            }

            _logger.Information("Backup of {IP}: {Status} ({Hash})", target.IpAddress, backup.Status, backup.Hash);
        }
        catch (Exception ex) when (!cancellationToken.IsCancellationRequested)
        {
            backup.ErrorMessage = ex.Message;
            _logger.Error(ex, "Backup of {IP} failed: {Error}", target.IpAddress, ex.Message);
        }

        backup.DurationMs = stopwatch.ElapsedMilliseconds;
        target.LastBackup = backup.CreatedAt;
        target.LastStatus = backup.Status;
        lock (_lock) SaveTargets();
        BackupCompleted?.Invoke(this, (target, backup));
        return backup;
    }

    /// <summary>
    /// The last configuration read from the target in this session, else its newest local backup
    /// file; null when there is none.
    /// </summary>
    public string? GetLastConfig(BackupTarget target)
    {
        lock (_lock)
        {
            if (_lastConfigs.TryGetValue(target, out var config))
                return config;
        }
        var folder = TargetFolder(target);
        var newest = Directory.Exists(folder) ? Directory.GetFiles(folder, "*.cfg").OrderBy(f => f).LastOrDefault() : null;
        return newest == null ? null : File.ReadAllText(newest);
    }

    private static readonly string[] CsvColumns =
        { "IpAddress", "Port", "Username", "Password", "EnablePassword", "Hostname", "DeviceType", "StorageLocation", "ScheduleType" };

    /// <summary>Writes all targets (with their credentials) to a CSV file with a header row.</summary>
    public void ExportCsv(string path)
    {
        var lines = new List<string> { string.Join(",", CsvColumns) };
        foreach (var t in Targets)
        {
            var fields = new[] { t.IpAddress, t.Port.ToString(), t.Username, t.Password, t.EnablePassword ?? "", t.Hostname ?? "",
                t.DeviceType, t.StorageLocation.ToString(), t.ScheduleType.ToString() };
            lines.Add(string.Join(",", fields.Select(f => f.IndexOfAny(new[] { ',', '"' }) >= 0 ? "\"" + f.Replace("\"", "\"\"") + "\"" : f)));
        }
        File.WriteAllLines(path, lines);
    }

    /// <summary>
    /// Adds the targets of a CSV file in ExportCsv's column order (header row optional); returns how many.
    /// </summary>
    public int ImportCsv(string path)
    {
        int count = 0;
        foreach (var line in File.ReadAllLines(path))
        {
            var f = ParseCsvLine(line);
            if (string.IsNullOrWhiteSpace(f[0]) || f[0].Equals(CsvColumns[0], StringComparison.OrdinalIgnoreCase))
                continue;
            string Field(int i) => i < f.Count ? f[i].Trim() : "";
            AddTarget(new BackupTarget
            {
                IpAddress = Field(0),
                Port = int.TryParse(Field(1), out var port) ? port : 22,
                Username = Field(2),
                Password = Field(3),
                EnablePassword = string.IsNullOrEmpty(Field(4)) ? null : Field(4),
                Hostname = string.IsNullOrEmpty(Field(5)) ? null : Field(5),
                DeviceType = string.IsNullOrEmpty(Field(6)) ? "cisco_ios" : Field(6),
                StorageLocation = Enum.TryParse<BackupStorageLocation>(Field(7), true, out var storage) ? storage : BackupStorageLocation.Local,
                ScheduleType = Enum.TryParse<BackupScheduleType>(Field(8), true, out var schedule) && Enum.IsDefined(typeof(BackupScheduleType), schedule)
                    ? schedule : BackupScheduleType.Daily
            });
            count++;
        }
        return count;
    }

    private static List<string> ParseCsvLine(string line)
    {
        var fields = new List<string>();
        var current = new StringBuilder();
        bool quoted = false;
        for (int i = 0; i < line.Length; i++)
        {
            var c = line[i];
            if (quoted && c == '"' && i + 1 < line.Length && line[i + 1] == '"')
            {
                current.Append('"');
                i++;
            }
            else if (c == '"')
                quoted = !quoted;
            else if (c == ',' && !quoted)
            {
                fields.Add(current.ToString());
                current.Clear();
            }
            else
                current.Append(c);
        }
        fields.Add(current.ToString());
        return fields;
    }

    /// <summary>
    /// Starts the scheduler: every 30 seconds each target whose schedule is due is backed up.
    /// Custom targets run only on Backup Now.
    /// </summary>
    public void Start()
    {
        if (_schedulerCts != null)
            return;
        var cts = _schedulerCts = new CancellationTokenSource();
        _ = Task.Run(async () =>
        {
            try
            {
                while (!cts.Token.IsCancellationRequested)
                {
                    foreach (var target in Targets.Where(IsDue))
                        await BackupNowAsync(target, cts.Token);
                    await Task.Delay(SchedulerTick, cts.Token);
                }
            }
            catch (OperationCanceledException) { }
        });
        _logger.Information("Backup scheduler started");
    }

    public void Stop()
    {
        _schedulerCts?.Cancel();
        _schedulerCts = null;
    }

    private static bool IsDue(BackupTarget target)
    {
        TimeSpan? interval = target.ScheduleType switch
        {
            BackupScheduleType.Minutes => TimeSpan.FromMinutes(5),
            BackupScheduleType.Hourly => TimeSpan.FromHours(1),
            BackupScheduleType.Daily => TimeSpan.FromDays(1),
            BackupScheduleType.Weekly => TimeSpan.FromDays(7),
            _ => null
        };
        return interval != null && (target.LastBackup == null || DateTime.Now - target.LastBackup >= interval);
    }

    /// <summary>backups/&lt;address&gt; in the data folder, with characters a file name cannot hold replaced by _.</summary>
    private string TargetFolder(BackupTarget target)
    {
        var unsafeChars = Path.GetInvalidFileNameChars().Append(':').ToArray();
        return Path.Combine(_dataDirectory, "backups", string.Join("_", target.IpAddress.Split(unsafeChars)));
    }

    /// <summary>Caller holds _lock.</summary>
    private void SaveTargets()
    {
        File.WriteAllText(_targetsFile, JsonConvert.SerializeObject(_targets, Formatting.Indented));
    }

    /// <summary>
    /// AES-256-CBC with PKCS7 padding; the key is PBKDF2 (HMAC-SHA256, 100,000 iterations) of the
    /// passphrase and a random 16-byte salt. Output: salt (16) | IV (16) | ciphertext.
    /// </summary>
    public static byte[] Encrypt(byte[] plain, string passphrase)
    {
        var salt = new byte[16];
        using (var rng = RandomNumberGenerator.Create())
            rng.GetBytes(salt);
        using var aes = Aes.Create();
        aes.Key = DeriveKey(passphrase, salt);
        aes.GenerateIV();
        using var encryptor = aes.CreateEncryptor();
        return salt.Concat(aes.IV).Concat(encryptor.TransformFinalBlock(plain, 0, plain.Length)).ToArray();
    }

    private static byte[] DeriveKey(string passphrase, byte[] salt)
    {
        using var kdf = new Rfc2898DeriveBytes(passphrase, salt, 100_000, HashAlgorithmName.SHA256);
        return kdf.GetBytes(32);
    }
}
