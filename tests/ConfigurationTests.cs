using ValbeNia.Core.Configuration;

namespace ValbeNia.Tests;

public class ConfigurationTests
{
    [Fact]
    public void FirstLoadCreatesAgentIdAndCredentialsSurviveReload()
    {
        var dir = Path.Combine(Path.GetTempPath(), "valbenia-cfg-" + Guid.NewGuid().ToString("N"));
        var manager = new ConfigurationManager(dir);
        var config = manager.Load();

        Assert.StartsWith("MRA-", config.AgentId);
        Assert.True(File.Exists(Path.Combine(dir, "config.json")));
        var (valid, errors) = manager.Validate();
        Assert.False(valid);
        Assert.Contains("API Key is not configured", errors);

        manager.SetCredentials("key-123", "http://127.0.0.1:5080/");
        var reloaded = new ConfigurationManager(dir).Load();

        Assert.Equal(config.AgentId, reloaded.AgentId);
        Assert.Equal("key-123", reloaded.ApiKey);
        Assert.Equal("http://127.0.0.1:5080", reloaded.PortalUrl);
    }
}
