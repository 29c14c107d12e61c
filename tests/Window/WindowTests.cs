using System.Collections;
using System.Diagnostics;
using System.Net.Http;
using System.Reflection;
using Serilog;
using Serilog.Core;
using Serilog.Events;
using ValbeNia.Core.Configuration;

namespace ValbeNia.Tests;

/// <summary>
/// Drives each tab's main button through the real MainForm under Xvfb, against the portal stand-in
/// (127.0.0.1:5183), snmpd on 127.0.0.1:161 and the local sshd (account valbetest). The window
/// uses the machine-wide config.json, monitored_devices.json and data/backup_targets.json, so the
/// class shares the MonitoringManager tests' collection and puts the files back. Handlers,
/// controls and the Windows Forms types (this project has no System.Windows.Forms reference) are
/// reached by reflection; async handlers continue on the test thread, which pumps the window's
/// messages while it waits. The class is also the window's Serilog sink, as Program's WindowSink.
/// </summary>
[Collection("monitored_devices.json")]
public sealed class WindowTests : IDisposable, ILogEventSink
{
    private const int TrapPort = 16297;
    private const BindingFlags Instance = BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance;
    private static readonly string Dir = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "ValbeNia");
    private static readonly string[] Files = { "config.json", "monitored_devices.json", Path.Combine("data", "backup_targets.json") };
    private static readonly string Backups = Path.Combine(Dir, "data", "backups");
    /// <summary>Copies of the files as they were, kept until Dispose, so a killed run is undone by the next one.</summary>
    private static readonly string Saved = Path.Combine(Dir, "before-window-tests");
    private static readonly Assembly Forms = typeof(MainForm).BaseType!.Assembly;
    private static readonly Type Application = Forms.GetType("System.Windows.Forms.Application", true);

    private readonly HashSet<string> _backupFiles;
    private readonly PortalFixture _portal = new(5183);
    private object _form = null!;
    private ILogEventSink? _textBoxSink;
    private string? _dialog;

    public WindowTests()
    {
        if (!Directory.Exists(Saved))
        {
            Directory.CreateDirectory(Saved);
            foreach (var file in Files.Where(f => File.Exists(Path.Combine(Dir, f))))
                File.Copy(Path.Combine(Dir, file), Path.Combine(Saved, Path.GetFileName(file)));
        }
        foreach (var file in Files)
            File.Delete(Path.Combine(Dir, file));
        _backupFiles = new(Directory.Exists(Backups) ? Directory.GetFiles(Backups, "*", SearchOption.AllDirectories) : Array.Empty<string>());

        // A fresh, unregistered agent without portal settings, so the window does not auto-start.
        var config = new ConfigurationManager();
        config.Load().Snmp.TrapListenerPort = TrapPort;
        config.Save();
    }

    public void Dispose()
    {
        foreach (var (file, saved) in Files.Select(f => (Path.Combine(Dir, f), Path.Combine(Saved, Path.GetFileName(f)))))
            if (File.Exists(saved)) File.Copy(saved, file, true); else File.Delete(file);
        Directory.Delete(Saved, true);
        if (Directory.Exists(Backups))
            foreach (var file in Directory.GetFiles(Backups, "*", SearchOption.AllDirectories).Where(f => !_backupFiles.Contains(f)))
                File.Delete(file);
        _portal.Dispose();
    }

    void ILogEventSink.Emit(LogEvent logEvent) => _textBoxSink?.Emit(logEvent);

    [Fact]
    public void SettingsStatusTerminalDiscoveryMonitoringTrapsAndLogs()
    {
        WithForm(() =>
        {
            // Settings: both fields filled, the blank passphrase is generated; a new load sees it all.
            ShowTab("settingsTab");
            Enter(("txtPortalUrl", $"http://127.0.0.1:{_portal.Port}/"), ("txtApiKey", PortalFixture.ApiKey), ("txtBackupPassphraseField", ""));
            Click("BtnSaveSettings_Click");
            Assert.Equal("Settings saved", Text("lblSettingsStatus"));
            var saved = new ConfigurationManager().Load();
            Assert.Equal(($"http://127.0.0.1:{_portal.Port}", PortalFixture.ApiKey), (saved.PortalUrl, saved.ApiKey));
            Assert.True(saved.BackupPassphrase.Length >= 32);
            Assert.Equal(Text("txtBackupPassphraseField"), saved.BackupPassphrase);

            // The portal user opens a terminal before the start, so the first heartbeat carries it.
            var session = PortalUser("open", """{"ip_address":"127.0.0.1","port":22,"protocol":"ssh","username":"valbetest","password":"ValbeTest1!"}""");

            // Status: Start registers (site 42 in the stand-in's data) and sends heartbeats.
            ShowTab("statusTab");
            Click("BtnStartStop_Click");
            PumpUntil(() => Text("lblHeartbeatsValue") != "0", 20, "a heartbeat");
            Assert.Equal(new[] { "42", "Connected", "0", "Stop Agent" },
                new[] { "lblSiteIdValue", "lblPortalStatusValue", "lblFailedValue", "btnStartStop" }.Select(Text));

            // Terminal: the relayed session shows in the activity log and the status.
            ShowTab("terminalTab");
            PumpUntil(() => Text("txtTerminalLog").Contains($"Session {session}: connected"), 20, "the terminal session");
            PumpUntil(() => Text("lblTerminalStatus") == "1 session(s) open", 10, "the terminal status");

            // Discovery: the local subnets are listed; a loopback run finds 127.0.0.1 with SNMP.
            ShowTab("discoveryTab");
            Assert.Contains("127.0.0.0/8", Items(Field("cmbSubnet")).Cast<string>());
            Enter(("cmbSubnet", "127.0.0.0/29"));
            Click("BtnRunDiscovery_Click");
            PumpUntil(() => Text("lblDiscoveryStatus") != "Scanning...", 60, "the discovery");
            Assert.Equal("Complete", Text("lblDiscoveryStatus"));
            var discovered = Items(Field("lvDiscoveredDevices"));
            Assert.Equal(Enumerable.Range(1, 6).Select(i => $"127.0.0.{i}"), discovered.Cast<object>().Select(i => Cell(i, 0)));
            Assert.Equal("Yes", Cell(discovered[0], 4));

            // Upload Selected sends only the selected device to the portal.
            SetProp(discovered[0], "Selected", true);
            Click("BtnUploadDiscovery_Click");
            PumpUntil(() => Text("lblDiscoveryStatus") != "Complete", 20, "the upload");
            Assert.Equal("Uploaded", Text("lblDiscoveryStatus"));
            var upload = File.ReadAllText(Assert.Single(Directory.GetFiles(_portal.Uploads, "*-discovery.json")));
            Assert.Contains("\"127.0.0.0/29\"", upload);
            Assert.Contains("\"127.0.0.1\"", upload);
            Assert.DoesNotContain("\"127.0.0.2\"", upload);

            // Monitoring: the selected device is added; once started it turns Online.
            ShowTab("monitoringTab");
            Click("BtnAddToMonitoring_Click");
            var monitored = Items(Field("lvMonitoredDevices"));
            Assert.Equal("127.0.0.1", Cell(Assert.Single(monitored.Cast<object>()), 1));
            Click("BtnStartMonitoring_Click");
            Assert.Equal("Running", Text("lblMonitoringStatus"));
            PumpUntil(() => monitored.Count == 1 && Cell(monitored[0], 0) == "Online", 30, "127.0.0.1 Online");
            Assert.StartsWith("1 devices monitored | 1 up", Text("lblMonitoringSummary"));

            // Traps: the listener started with monitoring; a trap from the monitored device queues a scan.
            ShowTab("trapsTab");
            Assert.Contains($"Trap listener started on UDP port {TrapPort}", Text("txtTrapLog"));
            using (var trap = Process.Start(new ProcessStartInfo("snmptrap",
                $"-v 2c -c public 127.0.0.1:{TrapPort} 0 1.3.6.1.6.3.1.1.5.3 1.3.6.1.2.1.2.2.1.1.3 i 3") { UseShellExecute = false })!)
                trap.WaitForExit();
            PumpUntil(() => Text("txtTrapLog").Contains("Scan queued for"), 15, "the trap in the log");
            PumpUntil(() => Text("lblTrapStats").StartsWith("Received: 1 |"), 5, "the trap counter");
            Assert.Equal("Listening", Text("lblTrapStatus"));

            // Terminal: the portal user closes the session; the tab goes back to Idle.
            ShowTab("terminalTab");
            PortalUser(session + "/close", "");
            PumpUntil(() => Text("lblTerminalStatus") == "Idle", 20, "the terminal to close");
            Assert.Contains($"Session {session}: closed", Text("txtTerminalLog"));

            // Logs: the window's own lines and Serilog events (through TextBoxSink) both show.
            ShowTab("logsTab");
            Assert.Contains("Agent started (site 42)", Text("txtLogs"));
            Assert.Contains("Agent registered - SiteId: 42, ClientId: 7", Text("txtLogs"));

            // Status: the same button stops the agent and monitoring with it.
            ShowTab("statusTab");
            Click("BtnStartStop_Click");
            Assert.Equal(new[] { "Disconnected", "Stopped", "Start Agent" },
                new[] { "lblPortalStatusValue", "lblMonitoringStatus", "btnStartStop" }.Select(Text));
        });
    }

    [Fact]
    public void SnmpTestAndBackup()
    {
        WithForm(() =>
        {
            // SNMP Test: a wrong community gets no answer (10 s timeout); the backup runs meanwhile.
            ShowTab("snmpTestTab");
            Enter(("txtSnmpTestIp", "127.0.0.1"), ("txtSnmpTestCommunity", "wrongcomm"));
            Click("BtnRunSnmpTest_Click");

            // Backup: a generic_linux target (the last type) on the local sshd, stored locally.
            ShowTab("configBackupTab");
            Enter(("txtBackupIp", "127.0.0.1"), ("txtBackupUsername", "valbetest"), ("txtBackupPassword", "ValbeTest1!"));
            SetProp(Field("cmbDeviceType"), "SelectedIndex", Items(Field("cmbDeviceType")).Count - 1);
            SetProp(Field("cmbStorageLocation"), "SelectedItem", "Local");
            SetProp(Field("cmbScheduleType"), "SelectedItem", "Custom");
            Click("BtnAddBackupTarget_Click");
            var targets = Items(Field("lvBackupTargets"));
            var target = Assert.Single(targets.Cast<object>());
            Assert.Equal(new[] { "127.0.0.1", "generic_linux", "Local", "Custom", "Never" }, new[] { 0, 2, 3, 4, 5 }.Select(i => Cell(target, i)));

            Click("BtnBackupNow_Click");
            PumpUntil(() => Text("lblBackupStatus") == "Ready" && Cell(targets[0], 5) != "Never", 30, "the backup");
            Assert.Equal("Success", Cell(targets[0], 6));
            Assert.StartsWith("1 targets | 1 successful | 0 failed", Text("lblBackupSummary"));
            Assert.Contains("SUCCESS: 127.0.0.1", Text("txtBackupLog"));

            // View Config shows the configuration just read (ip addr show lists the loopback address).
            SetProp(targets[0], "Selected", true);
            Click("BtnViewConfig_Click");
            var viewer = Assert.Single(((IList)Prop(_form, "OwnedForms")!).Cast<object>());
            Assert.Contains("inet 127.0.0.1", (string)Prop(((IList)Prop(viewer, "Controls")!)[0]!, "Text")!);
            Call(viewer, "Close");

            ShowTab("snmpTestTab");
            PumpUntil(SnmpTestDone, 20, "the wrong-community test");
            Assert.Equal("FAILED", Text("lblSnmpTestStatus"));
            Assert.Contains("Result: NO RESPONSE", Text("txtSnmpTestResults"));
            Assert.Contains("Community: ****", Text("txtSnmpTestResults"));

            // v2c with the right community answers with the agent's system info and its type.
            Enter(("txtSnmpTestCommunity", "public"));
            RunSnmpTest();
            Assert.Contains("Device Type    =", Text("txtSnmpTestResults"));

            // v3 with SHA/AES keys runs at authPriv.
            SetProp(Field("cmbSnmpTestVersion"), "SelectedItem", "v3");
            Enter(("txtSnmpTestV3User", "privuser"), ("txtSnmpTestV3AuthKey", "authpass123"), ("txtSnmpTestV3PrivKey", "privpass123"));
            RunSnmpTest();
            Assert.Contains("User: privuser  Auth: SHA  Priv: AES  Level: authPriv", Text("txtSnmpTestResults"));
        });
    }

    /// <summary>The button comes back after the device-type probe that follows the SUCCESS status.</summary>
    private bool SnmpTestDone() => (bool)Prop(Field("btnRunSnmpTest"), "Enabled")!;

    private void RunSnmpTest()
    {
        Click("BtnRunSnmpTest_Click");
        PumpUntil(SnmpTestDone, 20, "the SNMP test");
        Assert.Equal("SUCCESS", Text("lblSnmpTestStatus"));
        Assert.Contains("sysName        = valbenia-test", Text("txtSnmpTestResults"));
    }

    /// <summary>
    /// Builds and shows the window as Program does, with the synchronization context
    /// Application.Run would install, runs the steps and closes the window for good (the tray's
    /// Exit path), stopping the agent if it still runs. A message box would block the test thread
    /// for good, so a watchdog closes it and the test fails.
    /// </summary>
    private void WithForm(Action steps)
    {
        SynchronizationContext.SetSynchronizationContext((SynchronizationContext)Activator.CreateInstance(
            Forms.GetType("System.Windows.Forms.WindowsFormsSynchronizationContext", true))!);
        var previousLogger = Log.Logger;
        Log.Logger = new LoggerConfiguration().WriteTo.Sink(this).CreateLogger();
        _form = Activator.CreateInstance(typeof(MainForm))!;
        _textBoxSink = (ILogEventSink)Activator.CreateInstance(typeof(TextBoxSink), _form)!;
        var watchdog = new System.Threading.Timer(_ => CloseDialogs(), null, 1000, 1000);
        try
        {
            Call(_form, "Show");
            steps();
        }
        finally
        {
            watchdog.Dispose();
            if ((bool)Field("_isRunning"))
                Call(_form, "StopAgent");
            Call(Field("_uiTimer"), "Stop");
            SetProp(Field("_trayIcon"), "Visible", false);
            typeof(MainForm).GetField("_exitRequested", Instance)!.SetValue(_form, true);
            Call(_form, "Close");
            DoEvents();
            Log.Logger = previousLogger;
        }
    }

    /// <summary>Runs on a timer thread; a message box's modal loop still runs calls posted to the window.</summary>
    private void CloseDialogs()
    {
        try
        {
            Call(_form, "BeginInvoke", new Action(() =>
            {
                foreach (var dialog in ((IEnumerable)Application.GetProperty("OpenForms")!.GetValue(null)!).Cast<object>().Where(f => (bool)Prop(f, "Modal")!).ToList())
                {
                    _dialog = (string)Prop(dialog, "Text")!;
                    Call(dialog, "Close");
                }
            }));
        }
        catch (Exception) { /* the window is already gone */ }
    }

    private object Field(string name) => typeof(MainForm).GetField(name, Instance)!.GetValue(_form)!;
    private string Text(string field) => (string)Prop(Field(field), "Text")!;

    private void Enter(params (string Field, string Text)[] entries)
    {
        foreach (var (field, text) in entries)
            SetProp(Field(field), "Text", text);
    }

    private void ShowTab(string tab)
    {
        SetProp(Field("tabControl"), "SelectedTab", Field(tab));
        DoEvents();
    }

    private void Click(string handler)
    {
        Call(_form, handler, null, EventArgs.Empty);
        Assert.True(_dialog == null, "Unexpected dialog: " + _dialog);
    }

    private void PumpUntil(Func<bool> condition, int seconds, string what)
    {
        var end = DateTime.UtcNow.AddSeconds(seconds);
        while (!condition())
        {
            Assert.True(_dialog == null, "Unexpected dialog: " + _dialog);
            Assert.True(DateTime.UtcNow < end, "Timed out waiting for " + what);
            DoEvents();
            Thread.Sleep(20);
        }
    }

    /// <summary>What the portal user does (POST /stub/terminal/...), off the window's thread.</summary>
    private string PortalUser(string path, string body) => Task.Run(async () =>
    {
        using var http = new HttpClient();
        var response = await http.PostAsync($"http://127.0.0.1:{_portal.Port}/stub/terminal/{path}", new StringContent(body));
        return await response.Content.ReadAsStringAsync();
    }).Result;

    private static void DoEvents() => Application.GetMethod("DoEvents")!.Invoke(null, null);
    private static object? Prop(object target, string name) => target.GetType().GetProperty(name)!.GetValue(target);
    private static void SetProp(object target, string name, object? value) => target.GetType().GetProperty(name)!.SetValue(target, value);
    private static object? Call(object target, string name, params object?[] args) =>
        target.GetType().GetMethods(Instance).Single(m => m.Name == name && m.GetParameters().Length == args.Length).Invoke(target, args);

    private static IList Items(object listOrCombo) => (IList)Prop(listOrCombo, "Items")!;
    private static string Cell(object listViewItem, int column) => (string)Prop(((IList)Prop(listViewItem, "SubItems")!)[column]!, "Text")!;
}
