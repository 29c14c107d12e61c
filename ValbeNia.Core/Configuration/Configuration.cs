namespace ValbeNia.Core.Configuration
{
    /// <summary>
    /// Agent configuration settings.
    /// </summary>
    public class AgentConfig
    {
        /// <summary>
        /// Site ID this agent is registered to.
        /// </summary>
        public int SiteId { get; set; }

        /// <summary>
        /// Client/tenant ID.
        /// </summary>
        public int ClientId { get; set; }

        /// <summary>
        /// Identifier of this agent.
        /// </summary>
        public string AgentId { get; set; } = string.Empty;

        /// <summary>
        /// URL of the central API/portal.
        /// </summary>
        public string PortalUrl { get; set; } = string.Empty;

        /// <summary>
        /// Registration key from the portal.
        /// </summary>
        public string ApiKey { get; set; } = string.Empty;

        /// <summary>
        /// Name identifying this agent instance.
        /// </summary>
        public string AgentName { get; set; } = "DalteLin Agent";

        /// <summary>
        /// Whether the agent has been successfully registered.
        /// </summary>
        public bool IsRegistered { get; set; }

        /// <summary>
        /// Current configuration version from the portal.
        /// </summary>
        public int ConfigVersion { get; set; }

        /// <summary>
        /// Cloud communication settings.
        /// </summary>
        public CloudSettings Cloud { get; set; } = new();

        /// <summary>
        /// Discovery settings.
        /// </summary>
        public DiscoverySettings Discovery { get; set; } = new();

        /// <summary>
        /// Monitoring settings.
        /// </summary>
        public MonitoringSettings Monitoring { get; set; } = new();

        /// <summary>
        /// SNMP settings.
        /// </summary>
        public SnmpSettings Snmp { get; set; } = new();

        /// <summary>
        /// Logging settings.
        /// </summary>
        public LoggingSettings Logging { get; set; } = new();

        /// <summary>
        /// Proxy settings for environments requiring outbound proxy for HTTPS.
        /// </summary>
        public ProxySettings? Proxy { get; set; }

        /// <summary>
        /// Backup passphrase.
        /// </summary>
        public string BackupPassphrase { get; set; } = string.Empty;
    }

    /// <summary>
    /// Cloud communication settings.
    /// </summary>
    public class CloudSettings
    {
        /// <summary>
        /// Interval between heartbeats in seconds.
        /// </summary>
        public int HeartbeatIntervalSeconds { get; set; } = 60;

        /// <summary>
        /// Interval between config polls in seconds.
        /// </summary>
        public int ConfigPollIntervalSeconds { get; set; } = 300;

        /// <summary>
        /// Interval between metrics uploads in seconds.
        /// </summary>
        public int MetricsUploadIntervalSeconds { get; set; } = 60;

        /// <summary>
        /// Maximum metrics to batch per upload.
        /// </summary>
        public int MaxMetricsBatchSize { get; set; } = 1000;

        /// <summary>
        /// HTTP request timeout in seconds.
        /// </summary>
        public int RequestTimeoutSeconds { get; set; } = 30;

        /// <summary>
        /// Maximum retry attempts for failed requests.
        /// </summary>
        public int MaxRetryAttempts { get; set; } = 3;

        /// <summary>
        /// How long to queue metrics when offline (hours).
        /// </summary>
        public int OfflineQueueHours { get; set; } = 24;
    }

    /// <summary>
    /// Discovery settings.
    /// </summary>
    public class DiscoverySettings
    {
        /// <summary>
        /// Whether discovery is enabled.
        /// </summary>
        public bool Enabled { get; set; } = true;

        /// <summary>
        /// Interval between full network scans in minutes.
        /// </summary>
        public int FullScanIntervalMinutes { get; set; } = 1440; // Daily

        /// <summary>
        /// Subnets to scan for devices.
        /// </summary>
        public List<string> Subnets { get; set; } = new();

        /// <summary>
        /// IP addresses to exclude from discovery.
        /// </summary>
        public List<string> ExcludedIps { get; set; } = new();

        /// <summary>
        /// Whether to perform SNMP discovery.
        /// </summary>
        public bool SnmpDiscoveryEnabled { get; set; } = true;

        /// <summary>
        /// SNMP communities to try during discovery.
        /// </summary>
        public List<string> SnmpCommunities { get; set; } = new() { "public" };

        /// <summary>
        /// Ports to scan for basic devices.
        /// </summary>
        public List<int> PortsToScan { get; set; } = new() { 22, 23, 80, 443, 3389, 5060, 5061 };

        /// <summary>
        /// Timeout for ping scans in milliseconds.
        /// </summary>
        public int PingTimeoutMs { get; set; } = 1000;

        /// <summary>
        /// Maximum concurrent discovery operations.
        /// </summary>
        public int MaxConcurrentScans { get; set; } = 50;
    }

    /// <summary>
    /// Monitoring settings.
    /// </summary>
    public class MonitoringSettings
    {
        /// <summary>
        /// Interval between ping checks in seconds.
        /// </summary>
        public int PingIntervalSeconds { get; set; } = 60;

        /// <summary>
        /// Interval between SNMP polls in seconds.
        /// </summary>
        public int SnmpPollIntervalSeconds { get; set; } = 300;

        /// <summary>
        /// Interval between WMI polls in seconds.
        /// </summary>
        public int WmiPollIntervalSeconds { get; set; } = 300;

        /// <summary>
        /// Interval between Windows Event Log checks in seconds.
        /// </summary>
        public int EventLogCheckIntervalSeconds { get; set; } = 60;

        /// <summary>
        /// Interval between Windows Service checks in seconds.
        /// </summary>
        public int ServicesCheckIntervalSeconds { get; set; } = 60;

        /// <summary>
        /// Whether to monitor local agent health (CPU, memory, disk).
        /// </summary>
        public bool ProbeHealthMonitoring { get; set; } = true;

        /// <summary>
        /// Interval between local health metric uploads in seconds.
        /// </summary>
        public int ProbeHealthIntervalSeconds { get; set; } = 30;
    }

    /// <summary>
    /// SNMP settings.
    /// </summary>
    public class SnmpSettings
    {
        /// <summary>
        /// Default SNMP version for new devices.
        /// </summary>
        public int DefaultVersion { get; set; } = 2;

        /// <summary>
        /// Default community string for SNMPv1/v2c.
        /// </summary>
        public string DefaultCommunity { get; set; } = "public";

        /// <summary>
        /// SNMPv3 credentials.
        /// </summary>
        public SnmpV3Credentials? V3Credentials { get; set; }

        /// <summary>
        /// SNMP timeout in milliseconds.
        /// </summary>
        public int TimeoutMs { get; set; } = 5000;

        /// <summary>
        /// Number of SNMP retries.
        /// </summary>
        public int Retries { get; set; } = 2;

        /// <summary>
        /// Whether to enable SNMP trap listener.
        /// </summary>
        public bool TrapListenerEnabled { get; set; } = true;

        /// <summary>
        /// SNMP trap listener port.
        /// </summary>
        public int TrapListenerPort { get; set; } = 162;
    }

    /// <summary>
    /// SNMPv3 credential structure.
    /// </summary>
    public class SnmpV3Credentials
    {
        /// <summary>
        /// Used for v3 polling only; AuthProtocol defaults to SHA and PrivProtocol to AES.
        /// </summary>
        public string Username { get; set; } = string.Empty;
        public string AuthProtocol { get; set; } = "SHA";
        public string AuthPassword { get; set; } = string.Empty;
        public string PrivProtocol { get; set; } = "AES";
        public string PrivPassword { get; set; } = string.Empty;
    }

    /// <summary>
    /// Logging settings.
    /// </summary>
    public class LoggingSettings
    {
        /// <summary>
        /// Whether to enable console logging.
        /// </summary>
        public bool EnableConsole { get; set; } = false;

        /// <summary>
        /// Minimum log level (Debug, Information, Warning, Error, Fatal).
        /// </summary>
        public string MinimumLevel { get; set; } = "Information";

        /// <summary>
        /// Log file path.
        /// </summary>
        public string LogFilePath { get; set; } = @"C:\ProgramData\ValbeNia\logs\agent-.log";

        /// <summary>
        /// Maximum log file size in MB.
        /// </summary>
        public int MaxFileSizeMb { get; set; } = 10;

        /// <summary>
        /// Number of log files to retain.
        /// </summary>
        public int RetainedFileCount { get; set; } = 7;
    }

    /// <summary>
    /// Proxy settings for environments requiring outbound proxy for HTTPS.
    /// </summary>
    public class ProxySettings
    {
        /// <summary>
        /// Whether proxy is enabled.
        /// </summary>
        public bool Enabled { get; set; } = false;

        /// <summary>
        /// Proxy server address.
        /// </summary>
        public string Address { get; set; } = string.Empty;

        /// <summary>
        /// Proxy server port.
        /// </summary>
        public int Port { get; set; } = 8080;

        /// <summary>
        /// Proxy username for authentication.
        /// </summary>
        public string Username { get; set; }

        /// <summary>
        /// Proxy password for authentication.
        /// </summary>
        public string Password { get; set; }

        /// <summary>
        /// List of addresses that bypass proxy.
        /// </summary>
        public List<string> BypassList { get; set; } = new();
    }
}
