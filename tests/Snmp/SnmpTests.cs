/*
 * Checks SNMP through the discovery, switch port collector and trap listener against a local snmpd
 * on loopback, using the community and v3 users from the test agent's configuration. The v3 theory
 * expects an empty result, not an exception, for a wrong auth key, a wrong priv key and a priv
 * protocol other than the one privuser answers with. The trap theory starts a listener on its own
 * UDP port per case, sends one trap with the snmptrap tool, and waits up to five seconds for the
 * listener's TrapReceived event.
 */
using System.Diagnostics;
using ValbeNia.Core.Configuration;
using ValbeNia.Core.Models;
using ValbeNia.Discovery;
using ValbeNia.Monitors;

namespace ValbeNia.Tests;

/// <summary>
/// SNMP through the project's own callers against the local snmpd that .ci/run starts from
/// tests/snmpd.conf (community "public", users authuser and privuser, sysName valbenia-test).
/// </summary>
public class SnmpTests
{
    /// <summary>
    /// Each call builds a new discovery with default discovery settings and a 1500 ms SNMP timeout,
    /// which bounds how long the failing v3 cases wait.
    /// </summary>
    private static SnmpDiscovery Discovery() =>
        new(new DiscoverySettings(), new SnmpSettings { TimeoutMs = 1500 });

    [Fact]
    public async Task SystemInfoV3AnswersForAnAuthNoPrivUser()
    {
        // authNoPriv takes no privacy protocol or key, so both are passed as empty strings.
        var info = await Discovery().GetSystemInfoV3Async("127.0.0.1", "authuser", "SHA", "authpass123", "", "", "authNoPriv");
        Assert.Equal("valbenia-test", info["sysName"]);
        Assert.Equal("loopback", info["sysLocation"]);
    }

    [Theory]
    [InlineData("authuser", "wrongpass123", "", "", "authNoPriv")]
    [InlineData("privuser", "authpass123", "AES", "wrongpriv123", "authPriv")]
    [InlineData("privuser", "authpass123", "DES", "privpass123", "authPriv")]
    public async Task SystemInfoV3GivesNothingForAWrongKeyOrProtocol(string user, string authKey, string privProtocol, string privKey, string level)
    {
        // A rejected request comes back as an empty dictionary, so Assert.Empty covers both the
        // wrong-key and wrong-protocol cases.
        Assert.Empty(await Discovery().GetSystemInfoV3Async("127.0.0.1", user, "SHA", authKey, privProtocol, privKey, level));
    }

    [Fact]
    public async Task SwitchPortCollectorWalksTheInterfacesOverV2cAndV3()
    {
        var collector = new SwitchPortCollector(new SnmpSettings { TimeoutMs = 2000 });
        var device = new MonitoredDevice { IpAddress = "127.0.0.1", DeviceType = DeviceType.Router };

        var v2 = await collector.CollectFromDeviceAsync(device);
        Assert.NotNull(v2);
        Assert.Equal("valbenia-test", v2!.SysName);
        Assert.Contains(v2.Ports, p => p.IfDescr == "lo" && p.OperStatus == PortOperStatus.Up);

        // The same device object is switched to v3 in place, so both collections use the same
        // address and device type.
        device.SnmpVersion = "v3";
        device.SnmpV3User = "privuser";
        device.SnmpV3AuthProtocol = "SHA";
        device.SnmpV3AuthKey = "authpass123";
        device.SnmpV3PrivProtocol = "AES";
        device.SnmpV3PrivKey = "privpass123";
        var v3 = await collector.CollectFromDeviceAsync(device);
        // The port descriptions are compared as ordered sequences, so the v3 walk must return the
        // same interfaces in the same order as v2c.
        Assert.Equal(v2.Ports.Select(p => p.IfDescr), v3!.Ports.Select(p => p.IfDescr));

        // No agent answers on 127.0.0.77: the interface walk times out, so there is no snapshot.
        Assert.Null(await new SwitchPortCollector(new SnmpSettings { TimeoutMs = 500 }).CollectAsync("127.0.0.77", "public"));
    }

    [Theory]
    [InlineData(16299, "-v 2c -c public 127.0.0.1:16299 '' 1.3.6.1.6.3.1.1.5.3 1.3.6.1.2.1.2.2.1.1.3 i 3 1.3.6.1.2.1.2.2.1.2.3 s port3",
        "Link DOWN — port3")]
    [InlineData(16298, "-v 1 -c public 127.0.0.1:16298 1.3.6.1.4.1.8072.3.2.10 127.0.0.1 2 0 '' 1.3.6.1.2.1.2.2.1.1.3 i 3",
        "Link DOWN — port ifIndex 3")]
    public async Task TrapListenerParsesLinkDownTraps(int port, string snmptrapArgs, string description)
    {
        // The listener is disposed at the end of each case, so the two theory ports are not left
        // bound.
        using var listener = new SnmpTrapListener(port);
        var received = new TaskCompletionSource<TrapReceivedEventArgs>();
        // TrySetResult keeps only the first trap; a second one would otherwise throw on an already
        // completed source.
        listener.TrapReceived += (_, trap) => received.TrySetResult(trap);
        listener.Start();

        using (var send = Process.Start(new ProcessStartInfo("snmptrap", snmptrapArgs) { UseShellExecute = false, RedirectStandardError = true }))
        {
            // Standard error is redirected and read to the end before waiting, so the tool cannot
            // block on a full pipe.
            send!.StandardError.ReadToEnd();
            send.WaitForExit();
        }

        // If the five-second delay wins, Assert.Same fails instead of the test hanging on the trap
        // task.
        Assert.Same(received.Task, await Task.WhenAny(received.Task, Task.Delay(5000)));
        var trap = await received.Task;
        Assert.Equal("LinkDown", trap.TrapType);
        // The v2c case sends a string varbind "port3" next to the index, so the description uses
        // that name; the v1 case sends only the index value 3 and gets the "port ifIndex 3" form.
        Assert.Equal(description, trap.Description);
        Assert.Equal("127.0.0.1", trap.SourceIp);
    }
}
