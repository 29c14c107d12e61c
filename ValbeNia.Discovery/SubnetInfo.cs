namespace ValbeNia.Discovery;

/// <summary>
/// An IPv4 subnet as PingDiscovery.ParseSubnet reads it from CIDR notation, with its usable host
/// range (network and broadcast addresses left out).
/// </summary>
public class SubnetInfo
{
    /// <summary>The address part as written in the CIDR string</summary>
    public string NetworkAddress { get; set; } = string.Empty;

    /// <summary>Dotted subnet mask, e.g. 255.255.255.0</summary>
    public string SubnetMask { get; set; } = string.Empty;

    /// <summary>Prefix length</summary>
    public int Cidr { get; set; }

    /// <summary>Number of usable host addresses</summary>
    public int TotalHosts { get; set; }

    /// <summary>First usable host address</summary>
    public string StartIp { get; set; } = string.Empty;

    /// <summary>Last usable host address</summary>
    public string EndIp { get; set; } = string.Empty;
}
