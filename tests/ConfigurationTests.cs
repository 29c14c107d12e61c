using ValbeNia.Core.Configuration;

namespace ValbeNia.Tests;

public class ConfigurationTests
{
    private static string NewDir() => Path.Combine(Path.GetTempPath(), "valbenia-cfg-" + Guid.NewGuid().ToString("N"));

    [Fact]
    public void FirstLoadCreatesAgentIdAndAsksForTheApiKey()
    {
        var dir = NewDir();
        var manager = new ConfigurationManager(dir);
        var config = manager.Load();

        Assert.StartsWith("MRA-", config.AgentId);
        Assert.True(File.Exists(Path.Combine(dir, "config.json")));
        var (valid, errors) = manager.Validate();
        Assert.False(valid);
        Assert.Contains("API Key is not configured", errors);
    }

    [Fact]
    public void ListsComeBackAsSaved_WithoutTheDefaultsAddedAgain()
    {
        var dir = NewDir();
        new ConfigurationManager(dir).Load();
        var manager = new ConfigurationManager(dir);
        manager.Load();
        manager.Save();

        var reloaded = new ConfigurationManager(dir).Load();

        Assert.Equal(new AgentConfig().Discovery.PortsToScan, reloaded.Discovery.PortsToScan);
        Assert.Equal("public", Assert.Single(reloaded.Discovery.SnmpCommunities));
    }
}
