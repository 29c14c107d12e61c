/*
 * Connects the agent to the portal and keeps it connected in the background. StartAsync registers
 * first when the stored configuration is not yet registered. It then publishes a CloudClient and
 * starts a heartbeat loop, plus a probe health loop if enabled, without awaiting either. The
 * heartbeat loop relays pending commands and pulls configuration on request or on a timer. When it
 * ends, it stops the relay and withdraws CloudClient. Monitoring events subscribed in the
 * constructor go out only while CloudClient is set, so events raised before start or after the
 * heartbeat loop ends are dropped, not queued.
 */
using Serilog;
using ValbeNia.Comms;
using ValbeNia.Core.Configuration;
using ValbeNia.Core.Models;
using ValbeNia.Monitors;

namespace ValbeNia.Services;

/// <summary>
/// The agent's link to the portal, shared by the window and the headless service: registers when
/// not yet registered, sends heartbeats, hands pending commands to the terminal relay, applies the
/// portal's configuration, sends probe health metrics and forwards monitoring reports and
/// switch-port data, until the token given to StartAsync is cancelled.
/// </summary>
public class AgentRunner
{
    private readonly ConfigurationManager _configManager;
    private readonly MonitoringManager _monitoringManager;
    private readonly ILogger _logger;

    public CloudClient? CloudClient { get; private set; }
    public TerminalManager? TerminalManager { get; private set; }
    public TerminalRelay? TerminalRelay { get; private set; }

    /// <summary>
    /// Raised after each heartbeat with whether the portal accepted it.
    /// </summary>
    public event EventHandler<bool>? HeartbeatCompleted;

    public AgentRunner(ConfigurationManager configManager, MonitoringManager monitoringManager, ILogger? logger = null)
    {
        _configManager = configManager;
        _monitoringManager = monitoringManager;
        _logger = logger ?? Log.Logger;

        // Reports and switch-port data reach the portal only while the agent runs.
        _monitoringManager.ReportReady += async (s, report) =>
        {
            if (CloudClient != null)
                await CloudClient.SendMonitoringReportAsync(report);
        };
        // The batch gets the current site and agent IDs just before sending, so IDs stored by
        // registration are the ones used.
        _monitoringManager.SwitchPortDataReady += async (s, batch) =>
        {
            if (CloudClient != null)
            {
                batch.SiteId = _configManager.CurrentConfig.SiteId;
                batch.AgentId = _configManager.CurrentConfig.AgentId;
                await CloudClient.SendSwitchPortDataAsync(batch);
            }
        };
    }

    /// <summary>
    /// Returns false with the portal's message when registration fails; otherwise the loops run
    /// until the token is cancelled.
    /// </summary>
    public async Task<(bool Started, string Message)> StartAsync(CancellationToken cancellationToken)
    {
        var config = _configManager.CurrentConfig;
        var cloudClient = new CloudClient(config, _logger);

        if (!config.IsRegistered)
        {
            var registration = await cloudClient.RegisterAsync(cancellationToken);
            if (!registration.Success)
                return (false, registration.Message);
            // Storing the IDs lets the next start skip registration; on failure nothing is stored
            // and no loop starts.
            _configManager.SetRegistered(registration.SiteId, registration.ClientId);
        }

        // CloudClient is set only after registration succeeds, which is what lets the monitoring
        // handlers start sending.
        CloudClient = cloudClient;
        TerminalManager = new TerminalManager(_logger);
        TerminalRelay = new TerminalRelay(cloudClient, TerminalManager, _logger);
        // The loops are not awaited: StartAsync returns at once, and the loops end through the
        // token.
        _ = HeartbeatLoopAsync(cloudClient, TerminalRelay, cancellationToken);
        if (config.Monitoring.ProbeHealthMonitoring)
            _ = ProbeHealthLoopAsync(cloudClient, cancellationToken);
        return (true, string.Empty);
    }

    /// <summary>
    /// Fetches the portal's configuration and applies device credentials, the scan interval and
    /// the backup passphrase.
    /// </summary>
    private async Task ApplyConfigurationAsync(CloudClient cloudClient, CancellationToken cancellationToken)
    {
        var result = await cloudClient.FetchConfigurationAsync(cancellationToken);
        if (!result.Success)
            return;

        if (result.Devices != null)
            _monitoringManager.UpdateDeviceCredentials(result.Devices);
        // A zero or negative interval leaves the current one in place.
        if (result.ScanInterval > 0)
            _monitoringManager.SwitchPortCollectionIntervalSeconds = result.ScanInterval;
        var config = _configManager.CurrentConfig;
        // Only a non-empty, changed passphrase is saved, so the configuration is not rewritten on
        // every poll.
        if (!string.IsNullOrEmpty(result.BackupPassphrase) && result.BackupPassphrase != config.BackupPassphrase)
        {
            config.BackupPassphrase = result.BackupPassphrase!;
            _configManager.Save();
        }
        _logger.Information("Configuration applied from portal ({Count} devices)", result.Devices?.Count ?? 0);
    }

    private async Task HeartbeatLoopAsync(CloudClient cloudClient, TerminalRelay terminalRelay, CancellationToken cancellationToken)
    {
        // The Cloud settings are read once here, so a replaced configuration object is not seen by
        // this loop.
        var cloud = _configManager.CurrentConfig.Cloud;
        // MinValue makes the first accepted heartbeat fetch configuration at once. For example,
        // with a 300 s poll interval and 30 s heartbeats, later fetches come about every tenth
        // heartbeat unless the portal flags an update.
        var lastConfigPoll = DateTime.MinValue;
        try
        {
            while (!cancellationToken.IsCancellationRequested)
            {
                var heartbeat = await cloudClient.SendHeartbeatAsync(cancellationToken);
                HeartbeatCompleted?.Invoke(this, heartbeat.Success);
                // Commands are relayed whenever present, even when the heartbeat was not accepted.
                if (heartbeat.PendingCommands != null)
                    terminalRelay.HandleCommands(heartbeat.PendingCommands);

                if (heartbeat.Success && (heartbeat.ConfigUpdateAvailable ||
                    (DateTime.UtcNow - lastConfigPoll).TotalSeconds >= cloud.ConfigPollIntervalSeconds))
                {
                    lastConfigPoll = DateTime.UtcNow;
                    await ApplyConfigurationAsync(cloudClient, cancellationToken);
                }

                // Cancellation during this wait throws OperationCanceledException, which ends the
                // loop quietly.
                await Task.Delay(TimeSpan.FromSeconds(cloud.HeartbeatIntervalSeconds), cancellationToken);
            }
        }
        catch (OperationCanceledException) { }
        catch (Exception ex)
        {
            _logger.Error(ex, "Heartbeat loop stopped");
        }
        finally
        {
            terminalRelay.Stop();
            // Clearing only its own client keeps an older loop that ends late from withdrawing the
            // client of a newer StartAsync.
            if (CloudClient == cloudClient)
                CloudClient = null;
        }
    }

    private async Task ProbeHealthLoopAsync(CloudClient cloudClient, CancellationToken cancellationToken)
    {
        var config = _configManager.CurrentConfig;
        var probeMonitor = new ProbeHealthMonitor(config.Monitoring, _logger);
        try
        {
            // Each cycle collects, sends, then waits ProbeHealthIntervalSeconds, so the period is
            // that wait plus the collection and send time.
            while (!cancellationToken.IsCancellationRequested)
            {
                var metrics = await probeMonitor.CollectProbeMetricsAsync(cancellationToken);
                await cloudClient.SendMetricsAsync(new MetricsBatch
                {
                    AgentId = config.AgentId,
                    SiteId = config.SiteId,
                    Metrics = metrics.ToList()
                }, cancellationToken);
                await Task.Delay(TimeSpan.FromSeconds(config.Monitoring.ProbeHealthIntervalSeconds), cancellationToken);
            }
        }
        catch (OperationCanceledException) { }
    }
}
