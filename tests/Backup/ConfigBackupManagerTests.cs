using System.Security.Cryptography;
using System.Text;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using ValbeNia.ConfigBackup;
using ValbeNia.Core.Models;

namespace ValbeNia.Tests;

/// <summary>
/// Backups against the local sshd (127.0.0.1:22, account valbetest, made by .ci/run) with the
/// generic_linux profile, each test with its own temporary data folder.
/// </summary>
public class ConfigBackupManagerTests : IDisposable
{
    /// <summary>
    /// xUnit builds a new instance for each test, so each test gets its own data folder, which
    /// Dispose removes with everything in it.
    /// </summary>
    private readonly string _dataDir = Path.Combine(Path.GetTempPath(), "valbenia-backup-" + Guid.NewGuid().ToString("N"));

    public void Dispose()
    {
        if (Directory.Exists(_dataDir))
            Directory.Delete(_dataDir, true);
    }

    /// <summary>
    /// The defaults match the valbetest account on the local sshd, so a test passes only the fields
    /// it varies.
    /// </summary>
    private static BackupTarget LinuxTarget(string password = "ValbeTest1!", BackupStorageLocation storage = BackupStorageLocation.Local,
        BackupScheduleType schedule = BackupScheduleType.Daily, int port = 22) => new()
    {
        IpAddress = "127.0.0.1", Port = port, Username = "valbetest", Password = password,
        DeviceType = "generic_linux", StorageLocation = storage, ScheduleType = schedule
    };

    [Fact]
    public async Task SecondUnchangedBackup_IsNoChange_WithoutNewFile()
    {
        var manager = new ConfigBackupManager(null, _dataDir);
        var target = LinuxTarget();
        var first = await manager.BackupNowAsync(target);

        var second = await manager.BackupNowAsync(target);

        Assert.Equal(BackupStatus.NoChange, second.Status);
        Assert.Equal(first.Hash, second.Hash);
        // Exactly one file in the backup folder: the unchanged second run must not write another
        // copy.
        Assert.Single(Directory.GetFiles(Path.GetDirectoryName(first.Filepath!)!));
        // A fresh manager has to read the last config from disk rather than from the first
        // manager's memory.
        Assert.Equal(first.Content, new ConfigBackupManager(null, _dataDir).GetLastConfig(target));
    }

    [Fact]
    public async Task WrongPassword_IsFailedWithError_AndStoresNothing()
    {
        var manager = new ConfigBackupManager(null, _dataDir);
        var target = LinuxTarget(password: "wrong");
        DeviceBackup? raised = null;
        // The event must fire for a failed backup too, carrying the same object that
        // BackupNowAsync returns.
        manager.BackupCompleted += (_, e) => raised = e.Backup;

        var backup = await manager.BackupNowAsync(target);

        Assert.Equal(BackupStatus.Failed, backup.Status);
        Assert.Same(backup, raised);
        Assert.Contains("SSH connection", backup.ErrorMessage);
        // A failed login must not even create the backups folder.
        Assert.False(Directory.Exists(Path.Combine(_dataDir, "backups")));
        // The result is also written onto the target itself.
        Assert.Equal(BackupStatus.Failed, target.LastStatus);
    }

    [Fact]
    public async Task AHostKeyOtherThanTheFirstOne_IsRefused()
    {
        var manager = new ConfigBackupManager(null, _dataDir);
        var target = LinuxTarget();
        // The first backup records the host's key fingerprint; later backups are checked against
        // it.
        await manager.BackupNowAsync(target);
        Assert.NotNull(target.HostKeyFingerprint);

        target.HostKeyFingerprint = "a key this host does not have";
        var backup = await manager.BackupNowAsync(target);

        Assert.Equal(BackupStatus.Failed, backup.Status);
        Assert.Contains("host key changed", backup.ErrorMessage);
    }

    [Fact]
    public async Task OutputLongerThanTheCommandTimeout_IsReadToItsEnd_WithLinesThatEndLikeAPrompt()
    {
        // The command runs about 4 seconds (four 1-second sleeps) against a 2-second timeout.
        // Output must go on being read while it keeps arriving, and lines ending in " #" must not
        // end the read as a prompt would.
        using var client = new SshDeviceClient(LinuxTarget(), DeviceProfiles.Get("generic_linux")!) { CommandTimeoutSeconds = 2 };
        Assert.True(await client.ConnectAsync());

        var output = await client.ExecuteCommandAsync("for i in 1 2 3 4; do printf 'part%s #\\nnext\\n' $i; sleep 1; done");

        // Eight lines are expected: "part1 #", "next", and so on up to "part4 #", "next". A
        // trailing \r is trimmed because the terminal may send CRLF.
        Assert.Equal(Enumerable.Range(1, 4).SelectMany(i => new[] { $"part{i} #", "next" }), output.Split('\n').Select(l => l.Trim('\r')));
    }

    [Fact]
    public async Task PortalStorage_UploadsEncryptedConfig_ThatDecryptsWithThePassphrase()
    {
        // Each test class uses its own portal port, so fixtures in classes running in parallel do
        // not clash.
        using var portal = new PortalFixture(5187);
        var client = portal.Client();
        var manager = new ConfigBackupManager(null, _dataDir)
        {
            GetBackupPassphrase = () => "test passphrase",
            UploadToPortalAsync = client.UploadConfigBackupAsync
        };

        var backup = await manager.BackupNowAsync(LinuxTarget(storage: BackupStorageLocation.Portal));

        Assert.Equal(BackupStatus.Success, backup.Status);
        // Portal-only storage keeps no local file.
        Assert.Null(backup.Filepath);
        var received = JObject.Parse(File.ReadAllText(Assert.Single(Directory.GetFiles(portal.Uploads, "*-config-backup.json"))));
        Assert.Equal("127.0.0.1", (string?)received["metadata"]!["ip_address"]);
        // salt (16) | IV (16) | AES-256-CBC ciphertext, the key PBKDF2-SHA256 (100,000 rounds) of the passphrase and salt.
        var data = Convert.FromBase64String((string)received["data"]!);
        using var aes = Aes.Create();
        using (var kdf = new Rfc2898DeriveBytes("test passphrase", data.Take(16).ToArray(), 100_000, HashAlgorithmName.SHA256))
            aes.Key = kdf.GetBytes(32);
        aes.IV = data.Skip(16).Take(16).ToArray();
        using var decryptor = aes.CreateDecryptor();
        // The ciphertext starts at offset 32, after the 16-byte salt and the 16-byte IV.
        Assert.Equal(backup.Content, Encoding.UTF8.GetString(decryptor.TransformFinalBlock(data, 32, data.Length - 32)));
    }

    [Fact]
    public async Task PortalUploadRefused_IsFailed()
    {
        // The upload delegate returns false, as a refused upload would.
        var manager = new ConfigBackupManager(null, _dataDir)
        {
            GetBackupPassphrase = () => "test passphrase",
            UploadToPortalAsync = (data, meta, ct) => Task.FromResult(false)
        };

        // With Both, a refused portal upload fails the whole backup even though a local copy is
        // possible.
        var backup = await manager.BackupNowAsync(LinuxTarget(storage: BackupStorageLocation.Both));

        Assert.Equal(BackupStatus.Failed, backup.Status);
        Assert.Contains("portal", backup.ErrorMessage);
    }

    [Fact]
    public void Targets_SurviveANewManager()
    {
        var manager = new ConfigBackupManager(null, _dataDir);
        manager.AddTarget(LinuxTarget());
        manager.AddTarget(LinuxTarget(port: 2222));
        // This removes the port 22 target, so only the port 2222 one should persist.
        manager.RemoveTarget(manager.Targets[0]);

        var reloaded = new ConfigBackupManager(null, _dataDir);

        Assert.Equal(2222, Assert.Single(reloaded.Targets).Port);
    }

    [Fact]
    public void CsvExportThenImport_GivesTheSameTargets()
    {
        var manager = new ConfigBackupManager(null, _dataDir);
        // A comma and quotes in the password check that CSV quoting survives the round trip.
        manager.AddTarget(LinuxTarget(password: "a,\"b\"", storage: BackupStorageLocation.Both, schedule: BackupScheduleType.Minutes));
        // This target leaves port, device type, storage and schedule at their defaults, and sets
        // the enable password and hostname.
        manager.AddTarget(new BackupTarget { IpAddress = "10.0.0.1", Username = "admin", Password = "x", EnablePassword = "en", Hostname = "sw1" });
        var csv = Path.Combine(_dataDir, "targets.csv");
        manager.ExportCsv(csv);
        // Comparing the whole serialized list checks every field and the order.
        var expected = JsonConvert.SerializeObject(manager.Targets);
        manager.ClearTargets();

        Assert.Equal(2, manager.ImportCsv(csv));

        Assert.Equal(expected, JsonConvert.SerializeObject(manager.Targets));
        // A schedule that names no defined value falls back to Daily.
        File.WriteAllText(csv, "127.0.0.9,22,admin,x,,,cisco_ios,Local,9");
        manager.ImportCsv(csv);
        Assert.Equal(BackupScheduleType.Daily, manager.Targets.Single(t => t.IpAddress == "127.0.0.9").ScheduleType);
    }

    [Fact]
    public async Task Scheduler_RunsDueTargets_ButNotCustomOnes()
    {
        var manager = new ConfigBackupManager(null, _dataDir);
        // Custom targets must never be run by the scheduler; the port tells the two targets apart
        // in the event.
        manager.AddTarget(LinuxTarget(schedule: BackupScheduleType.Custom, port: 2222));
        manager.AddTarget(LinuxTarget(schedule: BackupScheduleType.Minutes));
        var ran = new List<BackupTarget>();
        var done = new TaskCompletionSource<bool>();
        // Only the port 22 target completes the wait. An event for port 2222 is still recorded and
        // fails the Single below.
        manager.BackupCompleted += (_, e) => { ran.Add(e.Target); if (e.Target.Port == 22) done.TrySetResult(true); };

        manager.Start();
        // The wait is at most 30 seconds; on timeout, the assertions below report it.
        await Task.WhenAny(done.Task, Task.Delay(30000));
        manager.Stop();

        Assert.Equal(22, Assert.Single(ran).Port);
        // Targets[1] is the Minutes target, added second.
        Assert.Equal(BackupStatus.Success, manager.Targets[1].LastStatus);
    }
}
