/*
 * Exercises the window's service buttons by invoking their private click handlers through
 * reflection and reading the service status label after each one. It then checks that the
 * installed service runs the agent on its own, sending heartbeats and one backup upload to a local
 * portal fixture. Before anything changes, the machine-wide config and backup target files are
 * saved as bytes. The portal credentials and a single portal-stored backup target are then
 * written, and SC_STATE_DIR points service state at a fresh temp folder. The finally block
 * uninstalls, then rewrites the saved bytes or deletes files that had not existed.
 */
using System.Diagnostics;
using System.Reflection;
using ValbeNia.ConfigBackup;
using ValbeNia.Core.Configuration;
using ValbeNia.Core.Models;

namespace ValbeNia.Tests;

/// <summary>
/// The Settings tab's service buttons through the sc.exe stand-in (stubs/bin on PATH), with the
/// headless agent talking to the portal stand-in. The service uses the machine-wide config file
/// and backup targets, which are put back as they were.
/// </summary>
[Collection("monitored_devices.json")]
public class ServiceTests
{
    private static readonly string Dir = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "ValbeNia");
    private static readonly string[] Files = { "config.json", Path.Combine("data", "backup_targets.json") };

    [Fact]
    public void InstallStartStopUninstall_RunsTheHeadlessAgent_WithPortalBackups()
    {
        // A GUID-named folder per run keeps pid and output.log files from earlier runs out of this
        // one; the assertions read both under its ValbeNia subfolder.
        var scState = Path.Combine(Path.GetTempPath(), "valbenia-sc-" + Guid.NewGuid().ToString("N"));
        Environment.SetEnvironmentVariable("SC_STATE_DIR", scState);
        var dirExisted = Directory.Exists(Dir);
        // Maps each relative path to its bytes, or to null when the file is absent; null tells the
        // finally block to delete that file rather than rewrite it.
        var saved = Files.ToDictionary(f => f, f => File.Exists(Path.Combine(Dir, f)) ? File.ReadAllBytes(Path.Combine(Dir, f)) : null);
        using var portal = new PortalFixture(5185);
        var manager = new ConfigurationManager();
        var config = manager.Load();
        config.IsRegistered = false;
        config.BackupPassphrase = "service passphrase";
        config.Snmp.TrapListenerPort = 16296;
        manager.SetCredentials(PortalFixture.ApiKey, $"http://127.0.0.1:{portal.Port}");
        var backups = new ConfigBackupManager();
        // Clearing the targets first means the single-upload assertion below can only be met by
        // the one target added here.
        backups.ClearTargets();
        backups.AddTarget(new BackupTarget
        {
            IpAddress = "127.0.0.1", Username = "valbetest", Password = "ValbeTest1!", DeviceType = "generic_linux",
            StorageLocation = BackupStorageLocation.Portal, ScheduleType = BackupScheduleType.Minutes
        });

        using var form = new MainForm();
        var status = (Label)typeof(MainForm).GetField("lblServiceStatusValue", BindingFlags.NonPublic | BindingFlags.Instance)!.GetValue(form)!;
        // Calls the named handler with a null sender and returns the status label text right
        // afterwards, so each assertion sees the status that handler left behind.
        string Click(string handler)
        {
            typeof(MainForm).GetMethod(handler, BindingFlags.NonPublic | BindingFlags.Instance)!.Invoke(form, new object?[] { null, EventArgs.Empty });
            return status.Text;
        }

        try
        {
            Assert.Equal("Not installed", status.Text);
            Assert.Equal("Stopped", Click("BtnInstallService_Click"));
            Assert.Equal("Running", Click("BtnStartService_Click"));
            // The pid is read while the service runs, so the process can still be awaited after
            // the stop button returns.
            var process = Process.GetProcessById(int.Parse(File.ReadAllText(Path.Combine(scState, "ValbeNia", "pid"))));
            // Polls at most 300 times at 100 ms, about 30 seconds, and stops early once both a
            // heartbeat and an uploaded backup file are seen.
            for (var i = 0; i < 300 && (portal.Server.HeartbeatCount == 0 || Directory.GetFiles(portal.Uploads, "*-config-backup.json").Length == 0); i++)
                Thread.Sleep(100);
            Assert.True(portal.Server.HeartbeatCount > 0, "the headless agent sent no heartbeat");
            Assert.Single(Directory.GetFiles(portal.Uploads, "*-config-backup.json"));

            Assert.Equal("Stopped", Click("BtnStopService_Click"));
            // Stopping only sets the label; this waits up to 10 seconds for the process itself to
            // exit, and the log line confirms an orderly shutdown.
            Assert.True(process.WaitForExit(10000), "the service process is still running");
            Assert.Contains("Application is shutting down", File.ReadAllText(Path.Combine(scState, "ValbeNia", "output.log")));
            Assert.Equal("Not installed", Click("BtnUninstallService_Click"));
        }
        finally
        {
            // Runs again even after the success path uninstalled, so a failed assertion midway
            // still leaves no service behind; its result is not checked here.
            Click("BtnUninstallService_Click");
            foreach (var file in Files)
            {
                if (saved[file] != null)
                    File.WriteAllBytes(Path.Combine(Dir, file), saved[file]!);
                else
                    File.Delete(Path.Combine(Dir, file));
            }
            // The whole tree is removed only when the folder did not exist before the test.
            if (!dirExisted)
                Directory.Delete(Dir, true);
        }
    }
}
