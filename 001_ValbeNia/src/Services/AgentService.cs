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
    protected override async Task ExecuteAsync(CancellationToken stoppingToken)
    {
        var configManager = new ConfigurationManager(Log.Logger);
        var config = configManager.Load();
        var (isValid, errors) = configManager.Validate();
        if (!isValid)
        {
            Log.Error("Service cannot start: {Errors}", string.Join("; ", errors));
            return;
        }

        var monitoringManager = new MonitoringManager(Log.Logger);
        var configBackupManager = new ConfigBackupManager(Log.Logger) { GetBackupPassphrase = () => configManager.CurrentConfig.BackupPassphrase };
        var runner = new AgentRunner(configManager, monitoringManager, Log.Logger);
        var (started, message) = await runner.StartAsync(stoppingToken);
        if (!started)
        {
            Log.Error("Service could not register with the portal: {Message}", message);
            return;
        }
        Log.Information("Service agent started (site {SiteId})", configManager.CurrentConfig.SiteId);

        monitoringManager.Start();
        if (config.Snmp.TrapListenerEnabled)
            monitoringManager.StartTrapListener(config.Snmp.TrapListenerPort);
        configBackupManager.Start();

        try
        {
            await Task.Delay(Timeout.Infinite, stoppingToken);
        }
        catch (OperationCanceledException) { }

        monitoringManager.StopTrapListener();
        monitoringManager.Stop();
        configBackupManager.Stop();
        Log.Information("Service agent stopped");
    }
}
