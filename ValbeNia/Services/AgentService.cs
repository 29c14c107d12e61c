/*
 * Runs the agent without a window under the generic host. It loads and validates the config,
 * builds the monitoring and backup managers, and registers with the portal through AgentRunner. It
 * then starts monitoring, the trap listener when enabled, and the backup scheduler, and stops them
 * once the host's stop token fires. An invalid config or a failed registration logs an error and
 * returns before anything is started.
 */
using Microsoft.Extensions.Hosting;
using Serilog;
using ValbeNia.ConfigBackup;
using ValbeNia.Core.Configuration;
using ValbeNia.Monitors;

namespace ValbeNia.Services;

/// <summary>
/// The agent as the installed Windows service runs it, without a window: it starts what the
/// window's auto-start starts (portal link, monitoring with the trap listener, backup scheduler)
/// and stops it all when the host stops.
/// </summary>
public class AgentService : BackgroundService
{
    private readonly ILogger _logger = Log.ForContext<AgentService>();

    protected override async Task ExecuteAsync(CancellationToken stoppingToken)
    {
        var configManager = new ConfigurationManager(_logger);
        var config = configManager.Load();
        var (isValid, errors) = configManager.Validate();
        if (!isValid)
        {
            _logger.Error("Service cannot start: {Errors}", string.Join("; ", errors));
            return;
        }

        var monitoringManager = new MonitoringManager(_logger);
        // The passphrase is read from the current config on each call rather than once at startup.
        var configBackupManager = new ConfigBackupManager(_logger) { GetBackupPassphrase = () => configManager.CurrentConfig.BackupPassphrase };
        var runner = new AgentRunner(configManager, monitoringManager, _logger);
        var (started, message) = await runner.StartAsync(stoppingToken);
        if (!started)
        {
            _logger.Error("Service could not register with the portal: {Message}", message);
            return;
        }
        _logger.Information("Service agent started (site {SiteId})", configManager.CurrentConfig.SiteId);
        // The upload delegate is attached only after a successful start. If the runner has no
        // cloud client, an upload reports false.
        configBackupManager.UploadToPortalAsync = (encryptedData, metadata, ct) =>
            runner.CloudClient?.UploadConfigBackupAsync(encryptedData, metadata, ct) ?? Task.FromResult(false);

        monitoringManager.Start();
        if (config.Snmp.TrapListenerEnabled)
            monitoringManager.StartTrapListener(config.Snmp.TrapListenerPort);
        configBackupManager.Start();

        try
        {
            // Blocks until the host signals stop; the cancellation is swallowed so the shutdown
            // steps below still run.
            await Task.Delay(Timeout.Infinite, stoppingToken);
        }
        catch (OperationCanceledException) { }

        monitoringManager.StopTrapListener();
        monitoringManager.Stop();
        configBackupManager.Stop();
        _logger.Information("Service agent stopped");
    }
}
