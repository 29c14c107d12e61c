using System.Net;
using System.Net.Http;
using System.Text;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Serilog;
using ValbeNia.Core.Configuration;
using ValbeNia.Core.Interfaces;
using ValbeNia.Core.Models;
using ValbeNia.Monitors;

namespace ValbeNia.Comms;

/// <summary>
/// Talks to the portal over HTTP with JSON: every request goes to the configured PortalUrl with
/// the API key in the X-API-Key header and the agent id in X-Agent-Id. A refused key or an
/// unreachable portal gives a failed result and is logged; it does not throw.
/// </summary>
public class CloudClient : ICloudClient
{
    private readonly AgentConfig _config;
    private readonly ILogger _logger;
    private readonly HttpClient _http;

    /// <summary>
    /// Whether the last exchange with the portal succeeded.
    /// </summary>
    public bool IsConnected { get; private set; }

    /// <summary>
    /// Reads the portal URL, key and ids from the given configuration at each request; the
    /// request timeout and the proxy are taken once, here.
    /// </summary>
    public CloudClient(AgentConfig config, ILogger? logger = null)
    {
        _config = config;
        _logger = logger ?? Log.Logger;

        var handler = new HttpClientHandler();
        var proxy = config.Proxy;
        if (proxy?.Enabled == true && !string.IsNullOrEmpty(proxy.Address))
        {
            handler.UseProxy = true;
            handler.Proxy = new WebProxy(proxy.Address, proxy.Port)
            {
                BypassList = proxy.BypassList.ToArray(),
                Credentials = string.IsNullOrEmpty(proxy.Username) ? null : new NetworkCredential(proxy.Username, proxy.Password)
            };
        }
        _http = new HttpClient(handler) { Timeout = TimeSpan.FromSeconds(config.Cloud.RequestTimeoutSeconds) };
    }

    public async Task<RegistrationResult> RegisterAsync(CancellationToken cancellationToken = default)
    {
        var (ok, text) = await SendAsync(HttpMethod.Post, "/api/agent/register", new
        {
            agent_id = _config.AgentId,
            agent_name = _config.AgentName,
            hostname = Environment.MachineName,
            os_version = Environment.OSVersion.ToString(),
            agent_version = typeof(CloudClient).Assembly.GetName().Version?.ToString()
        }, cancellationToken);

        var result = ok ? Read<RegistrationResult>(text) : null;
        if (result == null)
            return new RegistrationResult { Message = ok ? "Unreadable reply from the portal" : text };
        if (!result.Success)
            _logger.Warning("Portal refused registration: {Message}", result.Message);
        return result;
    }

    public async Task<HeartbeatResult> SendHeartbeatAsync(CancellationToken cancellationToken = default)
    {
        var (ok, text) = await SendAsync(HttpMethod.Post, "/api/agent/heartbeat", new
        {
            agent_id = _config.AgentId,
            site_id = _config.SiteId,
            sent_at = DateTime.UtcNow
        }, cancellationToken);
        return (ok ? Read<HeartbeatResult>(text) : null) ?? new HeartbeatResult();
    }

    public async Task<ConfigUpdateResult> FetchConfigurationAsync(CancellationToken cancellationToken = default)
    {
        var (ok, text) = await SendAsync(HttpMethod.Get, "/api/agent/config", null, cancellationToken);
        return (ok ? Read<ConfigUpdateResult>(text) : null) ?? new ConfigUpdateResult();
    }

    public Task<bool> SendMetricsAsync(MetricsBatch batch, CancellationToken cancellationToken = default)
    {
        return PostAsync("/api/agent/metrics", batch, cancellationToken);
    }

    public Task<bool> SendAlertsAsync(AlertsBatch batch, CancellationToken cancellationToken = default)
    {
        return PostAsync("/api/agent/alerts", batch, cancellationToken);
    }

    public Task<bool> SendDiscoveryAsync(DiscoveryBatch batch, CancellationToken cancellationToken = default)
    {
        return PostAsync("/api/agent/discovery", batch, cancellationToken);
    }

    /// <summary>
    /// Sends MonitoringManager's ReportReady report as it is.
    /// </summary>
    public Task<bool> SendMonitoringReportAsync(MonitoringReport report, CancellationToken cancellationToken = default)
    {
        return PostAsync("/api/agent/monitoring", report, cancellationToken);
    }

    /// <summary>
    /// Sends MonitoringManager's SwitchPortDataReady batch.
    /// </summary>
    public Task<bool> SendSwitchPortDataAsync(SwitchPortBatch batch, CancellationToken cancellationToken = default)
    {
        return PostAsync("/api/agent/switch-ports", batch, cancellationToken);
    }

    /// <summary>
    /// Uploads an encrypted configuration backup (base64 in "data") with its metadata; true when
    /// the portal stored it.
    /// </summary>
    public Task<bool> UploadConfigBackupAsync(byte[] encryptedData, Dictionary<string, string> metadata, CancellationToken cancellationToken = default)
    {
        return PostAsync("/api/agent/config-backup", new
        {
            agent_id = _config.AgentId,
            site_id = _config.SiteId,
            metadata,
            data = Convert.ToBase64String(encryptedData)
        }, cancellationToken);
    }

    /// <summary>
    /// One polling step of a relayed terminal: sends the device's output (and whether the device
    /// side ended) and gets back what the portal user typed and whether the portal closed the
    /// session. Ok is false when the exchange failed.
    /// </summary>
    public async Task<(bool Ok, string Input, bool Closed)> ExchangeTerminalAsync(string sessionId, string output, bool closed, CancellationToken cancellationToken = default)
    {
        var (ok, text) = await SendAsync(HttpMethod.Post, $"/api/agent/terminal/{Uri.EscapeDataString(sessionId)}",
            new { output, closed }, cancellationToken);
        var reply = ok ? Read<JObject>(text) : null;
        if (reply == null)
            return (false, string.Empty, true);
        return (true, (string?)reply["input"] ?? string.Empty, (bool?)reply["closed"] ?? false);
    }

    /// <summary>
    /// Posts the body; true when the portal accepted it.
    /// </summary>
    private async Task<bool> PostAsync(string path, object body, CancellationToken cancellationToken)
    {
        var (ok, _) = await SendAsync(HttpMethod.Post, path, body, cancellationToken);
        return ok;
    }

    /// <summary>
    /// Sends one request, tried up to Cloud.MaxRetryAttempts times with a one-second pause while
    /// the portal is unreachable or answers with a server error; a refusal (4xx) is not retried.
    /// Returns the reply body, or the portal's message (or the error) when it failed.
    /// </summary>
    private async Task<(bool Ok, string Text)> SendAsync(HttpMethod method, string path, object? body, CancellationToken cancellationToken)
    {
        var attempts = Math.Max(1, _config.Cloud.MaxRetryAttempts);
        for (var attempt = 1; ; attempt++)
        {
            string message;
            try
            {
                using var request = new HttpRequestMessage(method, _config.PortalUrl.TrimEnd('/') + path);
                request.Headers.Add("X-API-Key", _config.ApiKey);
                request.Headers.Add("X-Agent-Id", _config.AgentId);
                if (body != null)
                    request.Content = new StringContent(JsonConvert.SerializeObject(body), Encoding.UTF8, "application/json");

                using var response = await _http.SendAsync(request, cancellationToken);
                var text = await response.Content.ReadAsStringAsync();
                IsConnected = response.IsSuccessStatusCode;
                if (response.IsSuccessStatusCode)
                    return (true, text);

                message = PortalMessage(text) ?? $"{(int)response.StatusCode} {response.ReasonPhrase}";
                _logger.Warning("Portal refused {Path}: {Message}", path, message);
                if ((int)response.StatusCode < 500)
                    return (false, message);
            }
            catch (Exception ex) when (!cancellationToken.IsCancellationRequested)
            {
                // A timeout shows up as TaskCanceledException without the caller's token cancelled.
                IsConnected = false;
                message = ex is TaskCanceledException ? "The portal did not answer in time" : ex.GetBaseException().Message;
                _logger.Warning("Portal request {Path} failed (attempt {Attempt}/{Attempts}): {Message}", path, attempt, attempts, message);
            }

            if (attempt >= attempts)
                return (false, message);
            await Task.Delay(1000, cancellationToken);
        }
    }

    /// <summary>
    /// The "message" (or "error") of a JSON error reply, or null when the reply has none.
    /// </summary>
    private static string? PortalMessage(string text)
    {
        try
        {
            var reply = JObject.Parse(text);
            return (string?)reply["message"] ?? (string?)reply["error"];
        }
        catch (JsonException)
        {
            return null;
        }
    }

    private T? Read<T>(string text) where T : class
    {
        try
        {
            return JsonConvert.DeserializeObject<T>(text);
        }
        catch (JsonException ex)
        {
            IsConnected = false;
            _logger.Warning("Unreadable reply from the portal: {Error}", ex.Message);
            return null;
        }
    }
}
