using ValbeNia.Core.Configuration;
using ValbeNia.Core.Interfaces;
using ValbeNia.Core.Models;
using Serilog;
using System.Collections.Concurrent;
using System.Diagnostics;
using System.Net;
using System.Net.NetworkInformation;
using ValbeNia.Monitors;

namespace ValbeNia.Discovery;

/// <summary>
/// Discovers devices on the network using ICMP ping sweep.
/// This is the primary discovery method for finding live hosts.
/// </summary>
public class PingDiscovery : INetworkDiscovery
{
    private readonly DiscoverySettings _settings;
    private readonly ILogger _logger;

    public string MethodName => "PingSweep";

    public event EventHandler<DiscoveredDevice>? DeviceFound;

    public PingDiscovery(DiscoverySettings settings, ILogger? logger = null)
    {
        _settings = settings;
        _logger = logger ?? Log.Logger;
    }

    /// <summary>
    /// Perform ping sweep across the specified subnet
    /// </summary>
    public async Task<IEnumerable<DiscoveredDevice>> DiscoverAsync(
        string subnet,
        CancellationToken cancellationToken = default)
    {
        var discovered = new ConcurrentBag<DiscoveredDevice>();
        var subnetInfo = ParseSubnet(subnet);

        if (subnetInfo == null)
        {
            _logger.Warning("Invalid subnet format: {Subnet}", subnet);
            return discovered;
        }

        _logger.Information("Starting ping sweep on {Subnet}", subnet);
        _logger.Information("IP Range: {Start} to {End} ({Count} hosts)",
            subnetInfo.StartIp, subnetInfo.EndIp, subnetInfo.TotalHosts);

        // Generate list of IPs to scan
        var ipRange = GenerateIpRange(subnetInfo).ToList();
        _logger.Information("Generated {Count} IP addresses to scan", ipRange.Count);

        // Filter out excluded IPs
        var excludedIps = new HashSet<string>(_settings.ExcludedIps);
        var ipsToScan = ipRange.Where(ip => !excludedIps.Contains(ip)).ToList();

        // Track scanning progress
        var responded = 0;
        var scanned = 0;

        // Use higher parallelism for faster scanning
        var parallelOptions = new ParallelOptions
        {
            MaxDegreeOfParallelism = 10,
            CancellationToken = cancellationToken
        };

        _logger.Information("Scanning {Count} IPs with {Threads} parallel threads...",
            ipsToScan.Count, parallelOptions.MaxDegreeOfParallelism);

        try
        {
            // Parallel.ForEach blocks its caller, so Task.Run keeps the awaiting thread free.
            // Cancellation surfaces as OperationCanceledException, and the devices found up to
            // that point are still returned.
            await Task.Run(() =>
            {
                Parallel.ForEach(ipsToScan, parallelOptions, ip =>
                {
                    // Both the read and the modulo below run without a lock, so progress lines can
                    // be skipped or repeated. They are only for logging.
                    Interlocked.Increment(ref scanned);

                    // Log progress every 50 IPs
                    if (scanned % 50 == 0)
                    {
                        _logger.Information("Progress: {Scanned}/{Total} scanned, {Found} found",
                            scanned, ipsToScan.Count, responded);
                    }

                    try
                    {
                        // Use external ping.exe since ICMP may be blocked in single-file mode
                        if (PingWithExe(ip))
                        {
                            var device = new DiscoveredDevice
                            {
                                IpAddress = ip,
                                RespondsToPing = true,
                                DiscoveryMethod = DiscoveryMethod.PingSweep,
                                DiscoveredAt = DateTime.UtcNow
                            };

                            // Try to get MAC address from ARP cache
                            try
                            {
                                device.MacAddress = GetMacFromArpCache(ip);
                                if (!string.IsNullOrEmpty(device.MacAddress))
                                {
                                    device.Vendor = MacOuiLookup.GetVendor(device.MacAddress);
                                }
                            }
                            catch { }

                            // ConcurrentBag is used because the ping callbacks add devices from
                            // several threads at once.
                            discovered.Add(device);
                            Interlocked.Increment(ref responded);

                            // Runs on a worker thread while the scan goes on, and may run at the
                            // same time for different addresses. Handlers have to be thread-safe.
                            DeviceFound?.Invoke(this, device);
                            _logger.Debug("Found: {IP}", ip);
                        }
                    }
                    catch (Exception ex)
                    {
                        _logger.Debug("Error pinging {IP}: {Error}", ip, ex.Message);
                    }
                });
            }, cancellationToken);
        }
        catch (OperationCanceledException)
        {
            _logger.Information("Ping sweep cancelled");
        }

        _logger.Information("Ping sweep complete. Found {Count} responsive hosts", responded);
        return discovered;
    }

    /// <summary>
    /// Use external ping.exe instead of System.Net.NetworkInformation.Ping
    /// since native ping may be blocked by firewall/endpoint protection in single-file mode
    /// </summary>
    private static bool PingWithExe(string ipAddress)
    {
        try
        {
            using var process = new Process();
            process.StartInfo.FileName = "ping";
            // The switches are Windows ping syntax: one echo request with a 1000 ms wait.
            process.StartInfo.Arguments = $"-n 1 -w 1000 {ipAddress}";
            process.StartInfo.UseShellExecute = false;
            process.StartInfo.RedirectStandardOutput = true;
            process.StartInfo.RedirectStandardError = true;
            process.StartInfo.CreateNoWindow = true;

            process.Start();
            // The output is read to the end before waiting, so a full pipe cannot stall the child
            // process.
            var output = process.StandardOutput.ReadToEnd();
            process.WaitForExit(3000);

            // This relies on English-language ping output. Only an echo reply carries "TTL=";
            // "Reply from ...: Destination host unreachable." does not. Any failure to run ping
            // counts as no reply.
            return (output.Contains("Reply from") || output.Contains("reply from")) && output.Contains("TTL=");
        }
        catch
        {
            return false;
        }
    }

    /// <summary>
    /// Parse subnet string (CIDR notation) into SubnetInfo
    /// </summary>
    public static SubnetInfo? ParseSubnet(string subnet)
    {
        try
        {
            var parts = subnet.Split('/');
            if (parts.Length != 2) return null;

            var networkAddress = parts[0];
            // The address part is not checked to be IPv4. An IPv6 address has 16 bytes, so the
            // four-byte mask loop reads the wrong bytes, and the catch then returns null.
            if (!IPAddress.TryParse(networkAddress, out var ip)) return null;

            if (!int.TryParse(parts[1], out var cidr) || cidr < 8 || cidr > 30)
                return null;

            var subnetMask = CreateSubnetMask(cidr);
            // Counts usable hosts, leaving out the network and broadcast addresses; cidr 24 gives
            // 2^8 - 2 = 254. The check that cidr is between 8 and 30 keeps this above zero and
            // within int range.
            var totalHosts = (int)Math.Pow(2, 32 - cidr) - 2;

            // Calculate network address and broadcast address
            var ipBytes = ip.GetAddressBytes();
            var maskBytes = subnetMask.GetAddressBytes();

            var networkBytes = new byte[4];
            var broadcastBytes = new byte[4];

            for (int i = 0; i < 4; i++)
            {
                networkBytes[i] = (byte)(ipBytes[i] & maskBytes[i]);
                broadcastBytes[i] = (byte)(ipBytes[i] | (byte)~maskBytes[i]);
            }

            // First usable IP is network + 1
            networkBytes[3]++;
            // Last usable IP is broadcast - 1
            broadcastBytes[3]--;

            return new SubnetInfo
            {
                NetworkAddress = networkAddress,
                SubnetMask = subnetMask.ToString(),
                Cidr = cidr,
                TotalHosts = totalHosts,
                StartIp = new IPAddress(networkBytes).ToString(),
                EndIp = new IPAddress(broadcastBytes).ToString()
            };
        }
        catch
        {
            return null;
        }
    }

    /// <summary>
    /// Create subnet mask from CIDR bits
    /// </summary>
    private static IPAddress CreateSubnetMask(int cidr)
    {
        // Builds the mask from the top bit down; for cidr 24 the shift is 8, giving 0xFFFFFF00,
        // which is 255.255.255.0. The zero branch avoids a shift by 32, which C# masks to a shift
        // by 0 and would yield all ones.
        uint mask = cidr == 0 ? 0 : 0xFFFFFFFF << (32 - cidr);
        return new IPAddress(new[]
        {
            (byte)((mask >> 24) & 0xFF),
            (byte)((mask >> 16) & 0xFF),
            (byte)((mask >> 8) & 0xFF),
            (byte)(mask & 0xFF)
        });
    }

    /// <summary>
    /// Generate all usable IPs in the subnet range
    /// </summary>
    public static IEnumerable<string> GenerateIpRange(SubnetInfo subnet)
    {
        var startParts = subnet.StartIp.Split('.').Select(int.Parse).ToArray();
        var endParts = subnet.EndIp.Split('.').Select(int.Parse).ToArray();

        uint start = (uint)((startParts[0] << 24) | (startParts[1] << 16) | (startParts[2] << 8) | startParts[3]);
        uint end = (uint)((endParts[0] << 24) | (endParts[1] << 16) | (endParts[2] << 8) | endParts[3]);

        // Start and end both come from ParseSubnet, so end is always at least start and the uint
        // counter stays below the broadcast address.
        for (uint current = start; current <= end; current++)
        {
            yield return $"{(current >> 24) & 0xFF}.{(current >> 16) & 0xFF}.{(current >> 8) & 0xFF}.{current & 0xFF}";
        }
    }

    /// <summary>
    /// Get MAC address from ARP cache for a given IP address
    /// </summary>
    private static string GetMacFromArpCache(string ipAddress)
    {
        try
        {
            using var process = new Process();
            process.StartInfo.FileName = "arp";
            process.StartInfo.Arguments = $"-a {ipAddress}";
            process.StartInfo.UseShellExecute = false;
            process.StartInfo.RedirectStandardOutput = true;
            process.StartInfo.CreateNoWindow = true;

            process.Start();
            var output = process.StandardOutput.ReadToEnd();
            process.WaitForExit(2000);

            // Parse ARP output - look for MAC address pattern
            // Format: "  192.168.1.1          00-11-22-33-44-55     dynamic"
            var lines = output.Split('\n');
            foreach (var line in lines)
            {
                if (line.Contains(ipAddress))
                {
                    var parts = line.Split(' ', StringSplitOptions.RemoveEmptyEntries);
                    foreach (var part in parts)
                    {
                        var trimmed = part.Trim();
                        // MAC address pattern: XX-XX-XX-XX-XX-XX or XX:XX:XX:XX:XX:XX
                        if ((trimmed.Contains('-') || trimmed.Contains(':')) &&
                            (trimmed.Length == 17 || trimmed.Length == 14))
                        {
                            // Normalises to upper-case colon form before the vendor lookup.
                            return trimmed.ToUpper().Replace("-", ":");
                        }
                    }
                }
            }
        }
        catch
        {
            // ARP lookup failed, return empty
        }

        return string.Empty;
    }
}
