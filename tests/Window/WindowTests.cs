/*
 * Runs one window job per test against a real MainForm, a portal fixture on port 5183, and the
 * local snmpd and sshd. The constructor backs up the machine-wide files, deletes the live copies
 * so every test starts unregistered, and sets the trap port. It then installs a Windows Forms
 * synchronization context and routes Serilog through this class into the form's log box. Tests
 * reach private controls and handlers by reflection and wait with PumpUntil, which pumps messages.
 * A one-second watchdog closes modal dialogs and records their title, which fails the next Click
 * or PumpUntil. Dispose restores the files and removes backups that a test created.
 */
using System.Diagnostics;
using System.Net.Http;
using System.Reflection;
using System.Text.RegularExpressions;
using Serilog;
using Serilog.Core;
using Serilog.Events;
using ValbeNia.Core.Configuration;
using ValbeNia.Core.Models;

namespace ValbeNia.Tests;

/// <summary>
/// One job of the window each, through the real MainForm under Xvfb, against the portal stand-in
/// (127.0.0.1:5183), snmpd on 127.0.0.1:161 and the local sshd (account valbetest). The window
/// uses the machine-wide config.json, monitored_devices.json and data/backup_targets.json, so the
/// class shares the MonitoringManager tests' collection and puts the files back. Private handlers
/// and controls are reached by reflection; async handlers continue on the test thread, which pumps
/// the window's messages while it waits. The class is also the window's Serilog sink, as
/// Program's WindowSink.
/// </summary>
[Collection("monitored_devices.json")]
public sealed class WindowTests : IDisposable, ILogEventSink
{
    /// <summary>
    /// This UDP port is written into config.json, so the window's listener does not contend with
    /// the ports used by ServiceTests (16296) or the SnmpTests theory (16298, 16299).
    /// </summary>
    private const int TrapPort = 16297;
    /// <summary>
    /// NonPublic is included so Field and Call reach the form's private controls, fields and
    /// handlers.
    /// </summary>
    private const BindingFlags Instance = BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance;
    private static readonly string Dir = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "ValbeNia");
    private static readonly string[] Files = { "config.json", "monitored_devices.json", Path.Combine("data", "backup_targets.json") };
    private static readonly string Backups = Path.Combine(Dir, "data", "backups");
    /// <summary>Copies of the files as they were, kept until Dispose, so a killed run is undone by the next one.</summary>
    private static readonly string Saved = Path.Combine(Dir, "before-window-tests");

    /// <summary>
    /// Captured in the initializer, before the constructor writes anything, so Dispose deletes the
    /// folder only when it was absent at the start.
    /// </summary>
    private readonly bool _dirExisted = Directory.Exists(Dir);
    /// <summary>
    /// Backup files present before the test; Dispose deletes only files not in this set.
    /// </summary>
    private readonly HashSet<string> _backupFiles;
    private readonly PortalFixture _portal = new(5183);
    /// <summary>
    /// Kept so Dispose can hand the global logger back after this instance stops acting as the
    /// sink.
    /// </summary>
    private readonly ILogger _previousLogger = Log.Logger;
    private readonly MainForm _form;
    private readonly ILogEventSink _textBoxSink;
    private readonly System.Threading.Timer _watchdog;
    /// <summary>
    /// Set on the UI thread by CloseDialogs to the closed dialog's title; any non-null value fails
    /// the next Click or PumpUntil.
    /// </summary>
    private string? _dialog;

    /// <summary>
    /// Builds and shows the window as Program does, with the synchronization context
    /// Application.Run would install, for a fresh, unregistered agent without portal settings (so
    /// it does not auto-start). A message box would block the test thread for good, so a watchdog
    /// closes it and the test fails.
    /// </summary>
    public WindowTests()
    {
        // An existing folder means an earlier run stopped before Dispose; its copies are kept
        // because they hold the files from before that run, while the live files may hold its
        // leftovers.
        if (!Directory.Exists(Saved))
        {
            Directory.CreateDirectory(Saved);
            foreach (var file in Files.Where(f => File.Exists(Path.Combine(Dir, f))))
                File.Copy(Path.Combine(Dir, file), Path.Combine(Saved, Path.GetFileName(file)));
        }
        foreach (var file in Files)
            File.Delete(Path.Combine(Dir, file));
        // The set is taken before the window exists, so any file the test's backups add is absent
        // from it.
        _backupFiles = new(Directory.Exists(Backups) ? Directory.GetFiles(Backups, "*", SearchOption.AllDirectories) : Array.Empty<string>());

        var config = new ConfigurationManager();
        // The trap port is saved before MainForm is built, so the window's listener opens on
        // TrapPort.
        config.Load().Snmp.TrapListenerPort = TrapPort;
        config.Save();

        // Installed before the form is built, so awaits inside the async handlers resume on this
        // thread through the message queue that PumpUntil and ShowTab pump.
        SynchronizationContext.SetSynchronizationContext(new WindowsFormsSynchronizationContext());
        // Serilog events reach Emit below, which forwards them to the form's TextBoxSink, so
        // logged lines appear in the window's log box.
        Log.Logger = new LoggerConfiguration().WriteTo.Sink(this).CreateLogger();
        _form = new MainForm();
        _textBoxSink = new TextBoxSink(_form);
        // First fires after one second, then every second, for the whole life of the test.
        _watchdog = new System.Threading.Timer(_ => CloseDialogs(), null, 1000, 1000);
        _form.Show();
    }

    /// <summary>Closes the window for good (the tray's Exit path), stopping the agent if it still runs, and puts the files back.</summary>
    public void Dispose()
    {
        // The watchdog is stopped first, so it no longer posts to a window that is being closed.
        _watchdog.Dispose();
        // StopAgent runs only when the form's running flag is set, because not every test starts
        // the agent.
        if (Field<bool>("_isRunning"))
            Call("StopAgent");
        Field<System.Windows.Forms.Timer>("_uiTimer").Stop();
        Field<NotifyIcon>("_trayIcon").Visible = false;
        typeof(MainForm).GetField("_exitRequested", Instance)!.SetValue(_form, true);
        _form.Close();
        // DoEvents processes the messages that Close posts before the logger is handed back.
        Application.DoEvents();
        Log.Logger = _previousLogger;

        // A missing saved copy means the file did not exist before the tests, so the live file is
        // deleted rather than restored.
        foreach (var (file, saved) in Files.Select(f => (Path.Combine(Dir, f), Path.Combine(Saved, Path.GetFileName(f)))))
        {
            if (File.Exists(saved))
                File.Copy(saved, file, true);
            else
                File.Delete(file);
        }
        // The backup folder is removed only after every file is restored; if Dispose never gets
        // here, the next constructor reuses it.
        Directory.Delete(Saved, true);
        if (Directory.Exists(Backups))
        {
            // Only files outside the set taken at construction are deleted, so backups from before
            // the tests stay.
            foreach (var file in Directory.GetFiles(Backups, "*", SearchOption.AllDirectories).Where(f => !_backupFiles.Contains(f)))
                File.Delete(file);
        }
        if (!_dirExisted)
            Directory.Delete(Dir, true);
        // The portal is disposed last, after the agent has been stopped above.
        _portal.Dispose();
    }

    /// <summary>
    /// Explicit implementation: every Serilog event goes straight to the form's TextBoxSink, as the
    /// window's own logging would.
    /// </summary>
    void ILogEventSink.Emit(LogEvent logEvent) => _textBoxSink.Emit(logEvent);

    [Fact]
    public void SaveSettings_KeepsPortalAndKey_AndGeneratesABlankPassphrase()
    {
        SaveSettings();

        Assert.Equal("Settings saved", Field<Label>("lblSettingsStatus").Text);
        var saved = new ConfigurationManager().Load();
        // SaveSettings enters the URL with a trailing slash, so this comparison also checks that
        // the saved URL has the slash removed.
        Assert.Equal(($"http://127.0.0.1:{_portal.Port}", PortalFixture.ApiKey), (saved.PortalUrl, saved.ApiKey));
        // An empty passphrase field makes saving generate one of at least 32 characters, which is
        // also written back into the field.
        Assert.True(saved.BackupPassphrase.Length >= 32);
        Assert.Equal(Text("txtBackupPassphraseField"), saved.BackupPassphrase);
    }

    [Fact]
    public void Logs_ShowTheWindowsLinesAndSerilogEvents()
    {
        SaveSettings();

        ShowTab("logsTab");
        Assert.Contains("Settings saved", Text("txtLogs"));
        Assert.Contains("Credentials updated", Text("txtLogs"));
    }

    [Fact]
    public void StartStop_RegistersSendsHeartbeats_AndRunsTheBackupScheduler()
    {
        AddBackupTarget("5 Min (Test)");

        StartAgent();

        // Select(Text) maps each control name to its text, so the four labels are checked in one
        // comparison.
        Assert.Equal(new[] { "42", "Connected", "0", "Stop Agent" },
            new[] { "lblSiteIdValue", "lblPortalStatusValue", "lblFailedValue", "btnStartStop" }.Select(Text));
        // The "5 Min (Test)" schedule must fire on its own within 30 seconds, with no Backup Now
        // click.
        PumpUntil(() => Text("txtBackupLog").Contains("SUCCESS: 127.0.0.1"), 30, "the scheduled backup");
        Click("BtnStartStop_Click");
        Assert.Equal(new[] { "Disconnected", "Start Agent" }, new[] { "lblPortalStatusValue", "btnStartStop" }.Select(Text));
    }

    [Fact]
    public void Discovery_FindsTheLoopbackHosts_AndUploadsTheSelectedOne()
    {
        StartAgent();
        ShowTab("discoveryTab");
        var subnets = Field<ComboBox>("cmbSubnet");
        Assert.Contains("127.0.0.0/8", subnets.Items.Cast<string>());
        subnets.Text = "127.0.0.0/29";

        Click("BtnRunDiscovery_Click");
        PumpUntil(() => Text("lblDiscoveryStatus") != "Scanning...", 60, "the discovery");

        Assert.Equal("Complete", Text("lblDiscoveryStatus"));
        var discovered = Field<ListView>("lvDiscoveredDevices").Items;
        // A /29 spans .0 to .7; the list must hold exactly .1 to .6, in ascending order, without
        // the network and broadcast addresses.
        Assert.Equal(Enumerable.Range(1, 6).Select(i => $"127.0.0.{i}"), discovered.Cast<ListViewItem>().Select(i => i.Text));
        Assert.Equal("Yes", discovered[0].SubItems[4].Text);
        discovered[0].Selected = true;
        Click("BtnUploadDiscovery_Click");
        // The status leaves Complete once the upload finishes, whether it succeeded or not; the
        // next line tells which.
        PumpUntil(() => Text("lblDiscoveryStatus") != "Complete", 20, "the upload");
        Assert.Equal("Uploaded", Text("lblDiscoveryStatus"));
        var upload = File.ReadAllText(Assert.Single(Directory.GetFiles(_portal.Uploads, "*-discovery.json")));
        Assert.Contains("\"127.0.0.0/29\"", upload);
        Assert.Contains("\"127.0.0.1\"", upload);
        // Only the selected row is uploaded, so the unselected .2 must not appear in the file.
        Assert.DoesNotContain("\"127.0.0.2\"", upload);
    }

    [Fact]
    public void Monitoring_AddedFromDiscovery_TurnsOnline()
    {
        var monitored = MonitorTheSnmpAgent();

        Assert.Equal("Running", Text("lblMonitoringStatus"));
        // The row is checked again on every pump, because monitoring updates the list while the
        // window's messages are processed.
        PumpUntil(() => monitored.Count == 1 && monitored[0].Text == "Online", 30, "127.0.0.1 Online");
        Assert.StartsWith("1 devices monitored | 1 up", Text("lblMonitoringSummary"));
    }

    [Fact]
    public void Traps_FromAMonitoredDevice_AreLoggedAndQueueAScan()
    {
        MonitorTheSnmpAgent();

        ShowTab("trapsTab");
        Assert.Contains($"Trap listener started on UDP port {TrapPort}", Text("txtTrapLog"));
        using (var trap = Process.Start(new ProcessStartInfo("snmptrap",
            $"-v 2c -c public 127.0.0.1:{TrapPort} 0 1.3.6.1.6.3.1.1.5.3 1.3.6.1.2.1.2.2.1.1.3 i 3") { UseShellExecute = false })!)
        {
            trap.WaitForExit();
        }
        // The trap must reach the listener and come from a monitored device before a scan is
        // queued; the counter is checked separately after that.
        PumpUntil(() => Text("txtTrapLog").Contains("Scan queued for"), 15, "the trap in the log");
        PumpUntil(() => Text("lblTrapStats").StartsWith("Received: 1 |"), 5, "the trap counter");
        Assert.Equal("Listening", Text("lblTrapStatus"));
    }

    [Fact]
    public void Terminal_OpenedFromThePortal_IsRelayedUntilThePortalClosesIt()
    {
        // The session is opened on the portal before the agent starts; the agent picks it up after
        // its start, and the returned text is the session id used in later paths.
        var session = PortalUser("open", """{"ip_address":"127.0.0.1","port":22,"protocol":"ssh","username":"valbetest","password":"ValbeTest1!"}""");
        StartAgent();

        ShowTab("terminalTab");
        PumpUntil(() => Text("txtTerminalLog").Contains($"Session {session}: connected"), 20, "the terminal session");
        PumpUntil(() => Text("lblTerminalStatus") == "1 session(s) open", 10, "the terminal status");
        PortalUser(session + "/input", "echo hello-relay\n");
        // The output line, not the echoed command.
        PumpUntil(() => Regex.IsMatch(PortalUser(session + "/output", null), @"[\r\n]hello-relay\r?\n"), 20, "the device's answer");
        // An empty body still makes PortalUser POST, which asks the portal to close the session.
        PortalUser(session + "/close", "");
        PumpUntil(() => Text("lblTerminalStatus") == "Idle", 20, "the terminal to close");
        Assert.Contains($"Session {session}: closed (closed by the portal)", Text("txtTerminalLog"));
    }

    [Fact]
    public void SnmpTest_AnswersOverV2cAndV3AuthPriv_AndFailsForAWrongCommunity()
    {
        ShowTab("snmpTestTab");
        Enter(("txtSnmpTestIp", "127.0.0.1"), ("txtSnmpTestCommunity", "public"));
        RunSnmpTest("SUCCESS");
        Assert.Contains("sysName        = valbenia-test", Text("txtSnmpTestResults"));
        Assert.Contains("Device Type    =", Text("txtSnmpTestResults"));

        // Only user and keys are entered; the SHA, AES and authPriv shown in the result come from
        // the form's defaults.
        Field<ComboBox>("cmbSnmpTestVersion").SelectedItem = "v3";
        Enter(("txtSnmpTestV3User", "privuser"), ("txtSnmpTestV3AuthKey", "authpass123"), ("txtSnmpTestV3PrivKey", "privpass123"));
        RunSnmpTest("SUCCESS");
        Assert.Contains("User: privuser  Auth: SHA  Priv: AES  Level: authPriv", Text("txtSnmpTestResults"));

        Field<ComboBox>("cmbSnmpTestVersion").SelectedItem = "v2c";
        Enter(("txtSnmpTestCommunity", "wrongcomm"));
        RunSnmpTest("FAILED");
        Assert.Contains("Result: NO RESPONSE", Text("txtSnmpTestResults"));
        // The community is masked in the results instead of being written out.
        Assert.Contains("Community: ****", Text("txtSnmpTestResults"));
    }

    [Fact]
    public void BackupNow_StoresTheConfiguration_AndViewConfigShowsIt()
    {
        var target = AddBackupTarget("Custom");
        // Columns 0 and 2 to 5 are read, skipping column 1; "Never" is the last-backup column
        // before any run.
        Assert.Equal(new[] { "127.0.0.1", "generic_linux", "Local", "Custom", "Never" }, new[] { 0, 2, 3, 4, 5 }.Select(i => target.SubItems[i].Text));

        Click("BtnBackupNow_Click");
        var targets = Field<ListView>("lvBackupTargets").Items;
        // Both conditions are needed: Ready alone could be seen before the run starts, while the
        // last-backup column changes only once it is recorded.
        PumpUntil(() => Text("lblBackupStatus") == "Ready" && targets[0].SubItems[5].Text != "Never", 30, "the backup");

        Assert.Equal("Success", targets[0].SubItems[6].Text);
        Assert.StartsWith("1 targets | 1 successful | 0 failed", Text("lblBackupSummary"));
        Assert.Contains("SUCCESS: 127.0.0.1", Text("txtBackupLog"));
        targets[0].Selected = true;
        Click("BtnViewConfig_Click");
        // The config viewer must be the only form the window owns, and its first control holds the
        // stored text.
        var viewer = Assert.Single(_form.OwnedForms);
        Assert.Contains("inet 127.0.0.1", viewer.Controls[0].Text); // ip addr show lists the loopback address
        viewer.Close();
    }

    private void SaveSettings()
    {
        ShowTab("settingsTab");
        // The empty passphrase field is what makes saving generate one.
        Enter(("txtPortalUrl", $"http://127.0.0.1:{_portal.Port}/"), ("txtApiKey", PortalFixture.ApiKey), ("txtBackupPassphraseField", ""));
        Click("BtnSaveSettings_Click");
    }

    /// <summary>Saves the portal settings and starts the agent (site 42 in the stand-in's data) until its first heartbeat.</summary>
    private void StartAgent()
    {
        SaveSettings();
        ShowTab("statusTab");
        Click("BtnStartStop_Click");
        // The wait ends at the first heartbeat, so callers can rely on the site being registered.
        PumpUntil(() => Text("lblHeartbeatsValue") != "0", 20, "a heartbeat");
    }

    /// <summary>A generic_linux target (the last type) on the local sshd, stored locally.</summary>
    private ListViewItem AddBackupTarget(string schedule)
    {
        ShowTab("configBackupTab");
        Enter(("txtBackupIp", "127.0.0.1"), ("txtBackupUsername", "valbetest"), ("txtBackupPassword", "ValbeTest1!"));
        var types = Field<ComboBox>("cmbDeviceType");
        // The last entry of the device type list is taken as generic_linux.
        types.SelectedIndex = types.Items.Count - 1;
        Field<ComboBox>("cmbStorageLocation").SelectedItem = "Local";
        Field<ComboBox>("cmbScheduleType").SelectedItem = schedule;
        Click("BtnAddBackupTarget_Click");
        return Assert.Single(Field<ListView>("lvBackupTargets").Items.Cast<ListViewItem>());
    }

    /// <summary>127.0.0.1 as discovery lists it (answering SNMP), added to monitoring, which is started.</summary>
    private ListView.ListViewItemCollection MonitorTheSnmpAgent()
    {
        ShowTab("discoveryTab");
        var device = new DiscoveredDevice { IpAddress = "127.0.0.1", RespondsToPing = true, RespondsToSnmp = true, SnmpSysName = "valbenia-test" };
        // The row is added straight to the list with the device as its Tag, so no discovery scan
        // is needed before adding it to monitoring.
        Field<ListView>("lvDiscoveredDevices").Items.Add(new ListViewItem(device.IpAddress) { Tag = device });
        ShowTab("monitoringTab");
        Click("BtnAddToMonitoring_Click");
        var monitored = Field<ListView>("lvMonitoredDevices").Items;
        Assert.Equal("127.0.0.1", Assert.Single(monitored.Cast<ListViewItem>()).SubItems[1].Text);
        Click("BtnStartMonitoring_Click");
        return monitored;
    }

    private void RunSnmpTest(string status)
    {
        Click("BtnRunSnmpTest_Click");
        // The button comes back after the device-type probe that follows the SUCCESS status.
        PumpUntil(() => Field<Button>("btnRunSnmpTest").Enabled, 20, "the SNMP test");
        Assert.Equal(status, Text("lblSnmpTestStatus"));
    }

    /// <summary>Runs on a timer thread; a message box's modal loop still runs calls posted to the window.</summary>
    private void CloseDialogs()
    {
        try
        {
            // BeginInvoke only posts, so this timer thread never blocks; the modal dialog's own
            // loop runs the posted call, and only modal forms are closed.
            _form.BeginInvoke(new Action(() =>
            {
                foreach (var dialog in Application.OpenForms.Cast<Form>().Where(f => f.Modal).ToList())
                {
                    _dialog = dialog.Text;
                    dialog.Close();
                }
            }));
        }
        catch (Exception)
        {
            // the window is already gone
        }
    }

    /// <summary>
    /// A missing field name makes GetField return null, which surfaces as a NullReferenceException
    /// here rather than an assertion message.
    /// </summary>
    private T Field<T>(string name) => (T)typeof(MainForm).GetField(name, Instance)!.GetValue(_form)!;

    private string Text(string field) => Field<Control>(field).Text;

    private void Enter(params (string Field, string Text)[] entries)
    {
        foreach (var (field, text) in entries)
            Field<Control>(field).Text = text;
    }

    private void ShowTab(string tab)
    {
        Field<TabControl>("tabControl").SelectedTab = Field<TabPage>(tab);
        Application.DoEvents();
    }

    private void Call(string method, params object?[] args)
    {
        // Methods are matched by name and parameter count; two overloads with the same count would
        // make Single throw.
        typeof(MainForm).GetMethods(Instance).Single(m => m.Name == method && m.GetParameters().Length == args.Length).Invoke(_form, args);
    }

    private void Click(string handler)
    {
        // Handlers get a null sender, as the service test does; the dialog check catches any
        // message box the handler raised.
        Call(handler, null, EventArgs.Empty);
        Assert.True(_dialog == null, "Unexpected dialog: " + _dialog);
    }

    /// <summary>
    /// The condition is tested before each pump, so an already true condition returns at once; the
    /// dialog is checked before the timeout, so a dialog is reported as the cause.
    /// </summary>
    private void PumpUntil(Func<bool> condition, int seconds, string what)
    {
        var end = DateTime.UtcNow.AddSeconds(seconds);
        while (!condition())
        {
            Assert.True(_dialog == null, "Unexpected dialog: " + _dialog);
            Assert.True(DateTime.UtcNow < end, "Timed out waiting for " + what);
            Application.DoEvents();
            Thread.Sleep(20);
        }
    }

    /// <summary>What the portal user does (POST /stub/terminal/..., or GET without a body), off the window's thread.</summary>
    private string PortalUser(string path, string? body)
    {
        // Task.Run runs the requests on the thread pool, with no window synchronization context,
        // so blocking on Result cannot deadlock the awaits inside.
        return Task.Run(async () =>
        {
            using var http = new HttpClient();
            var url = $"http://127.0.0.1:{_portal.Port}/stub/terminal/{path}";
            // A null body selects GET, and any string, even an empty one, selects POST.
            if (body == null)
                return await http.GetStringAsync(url);
            var response = await http.PostAsync(url, new StringContent(body));
            return await response.Content.ReadAsStringAsync();
        }).Result;
    }
}
