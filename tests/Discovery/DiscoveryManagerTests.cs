using System.Diagnostics;
using ValbeNia.Core.Configuration;
using ValbeNia.Core.Models;
using ValbeNia.Discovery;

namespace ValbeNia.Tests;

/// <summary>
/// Discovery as the Discovery tab runs it, on loopback only. Needs the ping/arp stand-ins of
/// stubs/bin on PATH and snmpd on 127.0.0.1:161 (community "public").
/// </summary>
public class DiscoveryManagerTests
{
    private static DiscoveryManager NewManager(bool snmp = true) =>
        new(new DiscoverySettings { SnmpDiscoveryEnabled = snmp }, new SnmpSettings());

    [Fact]
    public async Task PingOnlyWhenSnmpDiscoveryIsOff()
    {
        var devices = await NewManager(snmp: false).DiscoverSubnetAsync("127.0.0.0/30");

        Assert.Equal(new[] { "127.0.0.1", "127.0.0.2" }, devices.Select(d => d.IpAddress));
        Assert.All(devices, d => Assert.False(d.RespondsToSnmp));
        Assert.All(devices, d => Assert.Equal(DiscoveryMethod.PingSweep, d.DiscoveryMethod));
    }

    [Fact]
    public async Task HostUnreachableReplyIsNoHost()
    {
        // iptables answers pings to 127.78.0.2 with ICMP host unreachable from this machine, which
        // Windows ping prints as "Reply from ...: Destination host unreachable.". Needs root.
        const string rule = "OUTPUT -d 127.78.0.2 -p icmp -j REJECT --reject-with icmp-host-unreachable";
        Iptables("-A " + rule);
        try
        {
            var devices = await NewManager(snmp: false).DiscoverSubnetAsync("127.78.0.0/30");

            Assert.Equal("127.78.0.1", Assert.Single(devices).IpAddress);
        }
        finally
        {
            Iptables("-D " + rule);
        }
    }

    [Fact]
    public async Task SnmpHostKeepsTheVendorSnmpFound()
    {
        var devices = await NewManager().DiscoverSubnetAsync("127.0.0.0/30");

        var host = devices.Single(d => d.IpAddress == "127.0.0.1");
        Assert.True(host.RespondsToSnmp);
        Assert.Equal("Linux", host.Vendor);
    }

    [Theory]
    [InlineData("not-a-subnet")]
    [InlineData("127.0.0.0/31")]
    public async Task InvalidSubnetGivesNothing(string subnet)
    {
        Assert.Empty(await NewManager().DiscoverSubnetAsync(subnet));
    }

    [Fact]
    public async Task CancelledRunThrows()
    {
        using var cts = new CancellationTokenSource();
        cts.Cancel();

        await Assert.ThrowsAnyAsync<OperationCanceledException>(
            () => NewManager().DiscoverSubnetAsync("127.0.0.0/29", null, cts.Token));
    }

    private static void Iptables(string arguments)
    {
        using var process = Process.Start(new ProcessStartInfo("iptables", arguments) { UseShellExecute = false })!;
        process.WaitForExit();
    }
}
