using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;
using Serilog;
using Serilog.Core;
using Serilog.Events;
using ValbeNia.Core.Configuration;
using ValbeNia.Services;

namespace ValbeNia;

internal static class Program
{
    /// <summary>
    /// Started with --service (as the installed Windows service is), the agent runs without a
    /// window under the generic host; otherwise the window runs.
    /// </summary>
    [STAThread]
    private static void Main(string[] args)
    {
        var logging = new ConfigurationManager().Load().Logging;
        var windowSink = new WindowSink();
        var logConfig = new LoggerConfiguration()
            .MinimumLevel.Is(Enum.TryParse<LogEventLevel>(logging.MinimumLevel, true, out var level) ? level : LogEventLevel.Information)
            .WriteTo.File(logging.LogFilePath, rollingInterval: RollingInterval.Day,
                fileSizeLimitBytes: logging.MaxFileSizeMb * 1024L * 1024, rollOnFileSizeLimit: true,
                retainedFileCountLimit: logging.RetainedFileCount);
        if (logging.EnableConsole)
            logConfig.WriteTo.Console();

        if (args.Contains("--service"))
        {
            Log.Logger = logConfig.CreateLogger();
            Host.CreateDefaultBuilder(args)
                .UseWindowsService(options => options.ServiceName = "ValbeNia")
                .ConfigureServices(services => services.AddHostedService<AgentService>())
                .Build()
                .Run();
            Log.CloseAndFlush();
            return;
        }

        // Loggers handed out while the window is built already write to the Logs tab once it exists.
        Log.Logger = logConfig.WriteTo.Sink(windowSink).CreateLogger();
        Application.EnableVisualStyles();
        Application.SetCompatibleTextRenderingDefault(false);
        var form = new MainForm();
        windowSink.Target = new TextBoxSink(form);
        Application.Run(form);
        Log.CloseAndFlush();
    }

    /// <summary>
    /// Forwards to the window's TextBoxSink, which can only be made once the window exists.
    /// </summary>
    private sealed class WindowSink : ILogEventSink
    {
        public TextBoxSink? Target { get; set; }

        public void Emit(LogEvent logEvent) => Target?.Emit(logEvent);
    }
}
