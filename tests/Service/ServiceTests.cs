using System.Reflection;
using ValbeNia.Core.Configuration;

namespace ValbeNia.Tests;

/// <summary>
/// The Settings tab's service buttons through the sc.exe stand-in (stubs/bin on PATH), with the
/// headless agent talking to the portal stand-in. The service uses the machine-wide config file.
/// </summary>
[Collection("monitored_devices.json")]
public class ServiceTests
{
    private static readonly string ConfigFile = Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "ValbeNia", "config.json");

    private static string Parse(string scOutput) => (string)typeof(MainForm)
        .GetMethod("ParseServiceState", BindingFlags.NonPublic | BindingFlags.Static)!.Invoke(null, new object[] { scOutput })!;

    [Fact]
    public void ServiceStateIsReadFromScAnswers()
    {
        Assert.Equal("Not installed", Parse("[SC] EnumQueryServicesStatus:OpenService FAILED 1060:\n\nThe specified service does not exist as an installed service."));
        Assert.Equal("Running", Parse("SERVICE_NAME: ValbeNia\n        STATE              : 4  RUNNING\n"));
        Assert.Equal("Stopped", Parse("SERVICE_NAME: ValbeNia\n        STATE              : 1  STOPPED\n"));
    }

    [Fact]
    public void InstallStartStopUninstallRunsTheHeadlessAgent()
    {
        Environment.SetEnvironmentVariable("SC_STATE_DIR", Path.Combine(Path.GetTempPath(), "valbenia-sc-" + Guid.NewGuid().ToString("N")));
        var savedConfig = File.Exists(ConfigFile) ? File.ReadAllText(ConfigFile) : null;
        using var portal = new PortalFixture(5185);
        var manager = new ConfigurationManager();
        var config = manager.Load();
        config.IsRegistered = false;
        config.Cloud.HeartbeatIntervalSeconds = 10;
        config.Snmp.TrapListenerPort = 16296;
        manager.SetCredentials(PortalFixture.ApiKey, $"http://127.0.0.1:{portal.Port}");

        using var form = new MainForm();
        var status = (Label)typeof(MainForm).GetField("lblServiceStatusValue", BindingFlags.NonPublic | BindingFlags.Instance)!.GetValue(form)!;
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
            for (var i = 0; i < 300 && portal.Server.HeartbeatCount == 0; i++)
                Thread.Sleep(100);
            Assert.True(portal.Server.HeartbeatCount > 0, "the headless agent sent no heartbeat");

            Assert.Equal("Stopped", Click("BtnStopService_Click"));
            var heartbeats = portal.Server.HeartbeatCount;
            Thread.Sleep(11000);
            Assert.Equal(heartbeats, portal.Server.HeartbeatCount);
            Assert.Equal("Not installed", Click("BtnUninstallService_Click"));
        }
        finally
        {
            Click("BtnUninstallService_Click");
            if (savedConfig != null)
                File.WriteAllText(ConfigFile, savedConfig);
        }
    }
}
