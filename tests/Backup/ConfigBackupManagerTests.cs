using System.Text;
using Newtonsoft.Json;
using ValbeNia.ConfigBackup;
using ValbeNia.Core.Models;

namespace ValbeNia.Tests;

/// <summary>
/// Backups against the local sshd (127.0.0.1:22, account valbetest, made by .ci/run) with the
/// generic_linux profile, each test with its own temporary data folder.
/// </summary>
public class ConfigBackupManagerTests : IDisposable
{
    private readonly string _dataDir = Path.Combine(Path.GetTempPath(), "valbenia-backup-" + Guid.NewGuid().ToString("N"));

    public void Dispose() => Directory.Delete(_dataDir, true);

    private static BackupTarget LinuxTarget(string password = "ValbeTest1!", BackupStorageLocation storage = BackupStorageLocation.Local,
        BackupScheduleType schedule = BackupScheduleType.Daily, int port = 22) => new()
    {
        IpAddress = "127.0.0.1", Port = port, Username = "valbetest", Password = password,
        DeviceType = "generic_linux", StorageLocation = storage, ScheduleType = schedule
    };

    [Fact]
    public async Task BackupNow_StoresConfigLocallyWithHash_AndRaisesSuccess()
    {
        var manager = new ConfigBackupManager(null, _dataDir);
        var target = LinuxTarget();
        manager.AddTarget(target);
        (BackupTarget Target, DeviceBackup Backup)? raised = null;
        manager.BackupCompleted += (_, e) => raised = e;

        var backup = await manager.BackupNowAsync(target);

        Assert.Equal(BackupStatus.Success, backup.Status);
        Assert.Same(backup, raised?.Backup);
        Assert.Same(target, raised?.Target);
        Assert.Matches("^[0-9a-f]{64}$", backup.Hash);
        Assert.Equal(backup.Content, File.ReadAllText(backup.Filepath!));
        Assert.Contains("inet 127.0.0.1", backup.Content); // ip addr show lists the loopback address
        Assert.Equal(backup.Content, manager.GetLastConfig(target));
        Assert.Equal(backup.Content, new ConfigBackupManager(null, _dataDir).GetLastConfig(target));
    }

    [Fact]
    public async Task SecondUnchangedBackup_IsNoChange_WithoutNewFile()
    {
        var manager = new ConfigBackupManager(null, _dataDir);
        var target = LinuxTarget();
        var first = await manager.BackupNowAsync(target);

        var second = await manager.BackupNowAsync(target);

        Assert.Equal(BackupStatus.NoChange, second.Status);
        Assert.Equal(first.Hash, second.Hash);
        Assert.Single(Directory.GetFiles(Path.GetDirectoryName(first.Filepath!)!));
    }

    [Fact]
    public async Task WrongPassword_IsFailedWithError_AndStoresNothing()
    {
        var manager = new ConfigBackupManager(null, _dataDir);
        var target = LinuxTarget(password: "wrong");
        DeviceBackup? raised = null;
        manager.BackupCompleted += (_, e) => raised = e.Backup;

        var backup = await manager.BackupNowAsync(target);

        Assert.Equal(BackupStatus.Failed, backup.Status);
        Assert.Same(backup, raised);
        Assert.Contains("SSH connection", backup.ErrorMessage);
        Assert.False(Directory.Exists(Path.Combine(_dataDir, "backups")));
        Assert.Equal(BackupStatus.Failed, target.LastStatus);
    }

    [Fact]
    public async Task PortalStorage_UploadsEncryptedConfig_ThatDecryptsWithThePassphrase()
    {
        var manager = new ConfigBackupManager(null, _dataDir) { GetBackupPassphrase = () => "test passphrase" };
        byte[]? uploaded = null;
        Dictionary<string, string>? metadata = null;
        manager.UploadToPortalAsync = (data, meta, ct) => { uploaded = data; metadata = meta; return Task.FromResult(true); };

        var backup = await manager.BackupNowAsync(LinuxTarget(storage: BackupStorageLocation.Portal));

        Assert.Equal(BackupStatus.Success, backup.Status);
        var plain = Encoding.UTF8.GetBytes(backup.Content!);
        Assert.DoesNotContain(backup.Content!, Encoding.UTF8.GetString(uploaded!));
        Assert.Equal(plain, ConfigBackupManager.Decrypt(uploaded!, "test passphrase"));
        Assert.Equal("127.0.0.1", metadata!["ip_address"]);
        Assert.Null(backup.Filepath);
    }

    [Fact]
    public async Task PortalUploadRefused_IsFailed()
    {
        var manager = new ConfigBackupManager(null, _dataDir)
        {
            GetBackupPassphrase = () => "test passphrase",
            UploadToPortalAsync = (data, meta, ct) => Task.FromResult(false)
        };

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
        manager.RemoveTarget(manager.Targets[0]);

        var reloaded = new ConfigBackupManager(null, _dataDir);

        Assert.Equal(2222, Assert.Single(reloaded.Targets).Port);
    }

    [Fact]
    public void CsvExportThenImport_GivesTheSameTargets()
    {
        var manager = new ConfigBackupManager(null, _dataDir);
        manager.AddTarget(LinuxTarget(password: "a,\"b\"", storage: BackupStorageLocation.Both, schedule: BackupScheduleType.Minutes));
        manager.AddTarget(new BackupTarget { IpAddress = "10.0.0.1", Username = "admin", Password = "x", EnablePassword = "en", Hostname = "sw1" });
        var csv = Path.Combine(_dataDir, "targets.csv");
        manager.ExportCsv(csv);
        var expected = JsonConvert.SerializeObject(manager.Targets);
        manager.ClearTargets();

        Assert.Equal(2, manager.ImportCsv(csv));

        Assert.Equal(expected, JsonConvert.SerializeObject(manager.Targets));
    }

    [Fact]
    public async Task Scheduler_RunsDueTargets_ButNotCustomOnes()
    {
        var manager = new ConfigBackupManager(null, _dataDir);
        manager.AddTarget(LinuxTarget(schedule: BackupScheduleType.Custom, port: 2222));
        manager.AddTarget(LinuxTarget(schedule: BackupScheduleType.Minutes));
        var ran = new List<BackupTarget>();
        var done = new TaskCompletionSource<bool>();
        manager.BackupCompleted += (_, e) => { ran.Add(e.Target); if (e.Target.Port == 22) done.TrySetResult(true); };

        manager.Start();
        await Task.WhenAny(done.Task, Task.Delay(30000));
        manager.Stop();

        Assert.Equal(22, Assert.Single(ran).Port);
        Assert.Equal(BackupStatus.Success, manager.Targets[1].LastStatus);
    }
}
