using Newtonsoft.Json;
using Serilog;
using ValbeNia.Core.Models;

namespace ValbeNia.Core.Configuration;

/// <summary>
/// Manages agent configuration loading, saving, and cloud sync
/// </summary>
public class ConfigurationManager
{
    /// <summary>
    /// The directory holds config.json, its .tmp and .bad siblings and the data and queue folders;
    /// all paths derive from it.
    /// </summary>
    private readonly string _configDirectory;
    private readonly string _configFilePath;
    private readonly object _configLock = new();
    /// <summary>
    /// Replaced wholesale by Load and UpdateFromCloud, so a reference taken from CurrentConfig can
    /// go stale after either call.
    /// </summary>
    private AgentConfig _config;
    private readonly ILogger _logger;
    /// <summary>
    /// Set when Load could not read config.json, so the next Save keeps that file as config.json.bad.
    /// </summary>
    private bool _loadFailed;

    /// <summary>
    /// Read without taking _configLock, so a caller may see the object just before or after a swap.
    /// </summary>
    public AgentConfig CurrentConfig => _config;

    public event EventHandler<AgentConfig>? ConfigurationChanged;

    /// <summary>
    /// Uses the machine-wide application data folder, so every agent instance on the host shares
    /// one config file.
    /// </summary>
    public ConfigurationManager(ILogger? logger = null)
    {
        _logger = logger ?? Log.Logger;
        _configDirectory = Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData),
            "ValbeNia");
        _configFilePath = Path.Combine(_configDirectory, "config.json");
        _config = new AgentConfig();
    }

    /// <summary>
    /// Initialize with custom config directory (for testing)
    /// </summary>
    public ConfigurationManager(string configDirectory, ILogger? logger = null)
    {
        _logger = logger ?? Log.Logger;
        _configDirectory = configDirectory;
        _configFilePath = Path.Combine(_configDirectory, "config.json");
        _config = new AgentConfig();
    }

    /// <summary>
    /// Load configuration from disk
    /// </summary>
    public AgentConfig Load()
    {
        // Save takes the same lock again from inside this one; C# monitors are reentrant, so this
        // does not deadlock.
        lock (_configLock)
        {
            try
            {
                // Ensure directory exists
                if (!Directory.Exists(_configDirectory))
                {
                    Directory.CreateDirectory(_configDirectory);
                    _logger.Information("Created config directory: {Directory}", _configDirectory);
                }

                if (File.Exists(_configFilePath))
                {
                    var json = File.ReadAllText(_configFilePath);
                    // A file that parses to null (for example the literal "null") keeps the
                    // in-memory defaults without a new AgentId or a save.
                    var loaded = JsonConvert.DeserializeObject<AgentConfig>(json,
                        new JsonSerializerSettings { ObjectCreationHandling = ObjectCreationHandling.Replace });
                    
                    if (loaded != null)
                    {
                        _config = loaded;
                        _logger.Information("Configuration loaded from {Path}", _configFilePath);
                    }
                }
                else
                {
                    // First run - generate new AgentId
                    _config.AgentId = GenerateAgentId();
                    Save();
                    _logger.Information("Created new configuration with AgentId: {AgentId}", _config.AgentId);
                }
            }
            catch (Exception ex)
            {
                _logger.Error(ex, "Failed to load configuration, using defaults");
                // Parse or IO failures leave the file untouched and run on a fresh AgentId; the
                // next Save keeps the unread file as config.json.bad before writing its own.
                _config = new AgentConfig { AgentId = GenerateAgentId() };
                _loadFailed = true;
            }

            return _config;
        }
    }

    /// <summary>
    /// Save current configuration to disk
    /// </summary>
    public bool Save()
    {
        lock (_configLock)
        {
            try
            {
                if (!Directory.Exists(_configDirectory))
                {
                    Directory.CreateDirectory(_configDirectory);
                }

                // Guards against a loaded file that lacked an AgentId; the generated id is
                // persisted by this same save.
                _config.AgentId = _config.AgentId ?? GenerateAgentId();

                var json = JsonConvert.SerializeObject(_config, Formatting.Indented);
                var tempPath = _configFilePath + ".tmp";

                // Write to temp file first, then rename
                File.WriteAllText(tempPath, json);
                
                // File.Replace swaps the file in one step, so a reader never finds config.json
                // missing; a file that Load could not read is kept as config.json.bad.
                if (File.Exists(_configFilePath))
                {
                    File.Replace(tempPath, _configFilePath, _loadFailed ? _configFilePath + ".bad" : null);
                }
                else
                {
                    File.Move(tempPath, _configFilePath);
                }
                _loadFailed = false;

                _logger.Debug("Configuration saved to {Path}", _configFilePath);
                return true;
            }
            catch (Exception ex)
            {
                _logger.Error(ex, "Failed to save configuration");
                return false;
            }
        }
    }

    /// <summary>
    /// Update configuration from cloud response
    /// </summary>
    public void UpdateFromCloud(AgentConfig cloudConfig)
    {
        lock (_configLock)
        {
            // Preserve local-only settings
            cloudConfig.AgentId = _config.AgentId;
            cloudConfig.ApiKey = _config.ApiKey;
            cloudConfig.PortalUrl = _config.PortalUrl;
            cloudConfig.IsRegistered = _config.IsRegistered;
            cloudConfig.Logging = _config.Logging; // Allow local logging config
            cloudConfig.Proxy = _config.Proxy;     // Keep local proxy settings

            // The caller's object becomes the live config, so later changes the caller makes to it
            // change the agent's settings.
            _config = cloudConfig;
            // The save result is ignored; subscribers are notified even if the write failed.
            Save();

            // Handlers run while _configLock is held, so a handler that waits on another thread
            // calling into this class can deadlock.
            ConfigurationChanged?.Invoke(this, _config);
            _logger.Information("Configuration updated from cloud");
        }
    }

    /// <summary>
    /// Set API credentials
    /// </summary>
    public void SetCredentials(string apiKey, string portalUrl)
    {
        lock (_configLock)
        {
            _config.ApiKey = apiKey;
            // Trailing slashes are stripped so callers can append paths starting with '/' without
            // doubling it. A null portalUrl throws here before anything is saved, but ApiKey has
            // already been changed in memory.
            _config.PortalUrl = portalUrl.TrimEnd('/');
            Save();
            _logger.Information("Credentials updated");
        }
    }

    /// <summary>
    /// Mark agent as registered
    /// </summary>
    public void SetRegistered(int siteId, int clientId)
    {
        lock (_configLock)
        {
            _config.SiteId = siteId;
            _config.ClientId = clientId;
            _config.IsRegistered = true;
            Save();
            _logger.Information("Agent registered - SiteId: {SiteId}, ClientId: {ClientId}", siteId, clientId);
        }
    }

    /// <summary>
    /// Validate configuration
    /// </summary>
    public (bool IsValid, List<string> Errors) Validate()
    {
        // Runs without the lock and reports every problem found, not just the first.
        var errors = new List<string>();

        if (string.IsNullOrEmpty(_config.AgentId))
        {
            errors.Add("AgentId is not set");
        }

        if (string.IsNullOrEmpty(_config.ApiKey))
        {
            errors.Add("API Key is not configured");
        }

        if (string.IsNullOrEmpty(_config.PortalUrl))
        {
            errors.Add("Portal URL is not configured");
        }

        // 10 seconds is the lower bound for both cloud intervals; there is no upper bound.
        if (_config.Cloud.HeartbeatIntervalSeconds < 10)
        {
            errors.Add("Heartbeat interval must be at least 10 seconds");
        }

        if (_config.Cloud.MetricsUploadIntervalSeconds < 10)
        {
            errors.Add("Metrics upload interval must be at least 10 seconds");
        }

        return (errors.Count == 0, errors);
    }

    /// <summary>
    /// Get local data directory
    /// </summary>
    public string GetDataDirectory()
    {
        var path = Path.Combine(_configDirectory, "data");
        if (!Directory.Exists(path))
        {
            Directory.CreateDirectory(path);
        }
        return path;
    }

    /// <summary>
    /// Get queue directory for persistent queue
    /// </summary>
    public string GetQueueDirectory()
    {
        var path = Path.Combine(_configDirectory, "queue");
        if (!Directory.Exists(path))
        {
            Directory.CreateDirectory(path);
        }
        return path;
    }

    /// <summary>
    /// Example: "MRA-1A2B3C4D-0F00BA12". The second part is not stable across process restarts,
    /// because string.GetHashCode is randomized per process in .NET 8.
    /// </summary>
    private static string GenerateAgentId()
    {
        // Generate unique ID: MRA-{8 hex chars}-{8 hex chars from machine}
        var guid = Guid.NewGuid().ToString("N")[..8].ToUpper();
        // Math.Abs throws OverflowException when the hash is int.MinValue. "X8" pads to at least 8
        // hex digits.
        var machine = Math.Abs(Environment.MachineName.GetHashCode()).ToString("X8");
        return $"MRA-{guid}-{machine}";
    }
}
