using Newtonsoft.Json;
using ValbeNia.Core.Configuration;
using ValbeNia.Core.Interfaces;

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

        // A new agent id carries the "MRA-" prefix.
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
        // The first load writes the defaults; the second manager loads and saves them. A load that
        // added defaults to the saved lists would double them on the reload below.
        new ConfigurationManager(dir).Load();
        var manager = new ConfigurationManager(dir);
        manager.Load();
        manager.Save();

        var reloaded = new ConfigurationManager(dir).Load();

        Assert.Equal(new AgentConfig().Discovery.PortsToScan, reloaded.Discovery.PortsToScan);
        // The default community list is just "public"; a second copy would fail Single.
        Assert.Equal("public", Assert.Single(reloaded.Discovery.SnmpCommunities));
    }

    [Fact]
    public void AFileThatCannotBeRead_IsKeptAsBad_WhenTheSettingsAreSaved()
    {
        var dir = NewDir();
        Directory.CreateDirectory(dir);
        // Truncated JSON that cannot be parsed.
        File.WriteAllText(Path.Combine(dir, "config.json"), "{ \"ApiKey\": ");
        var manager = new ConfigurationManager(dir);
        manager.Load();

        manager.SetCredentials("new-key", "http://127.0.0.1:5080");

        // The unreadable file is kept byte for byte as config.json.bad, and config.json is
        // rewritten with the new key.
        Assert.Equal("{ \"ApiKey\": ", File.ReadAllText(Path.Combine(dir, "config.json.bad")));
        Assert.Equal("new-key", new ConfigurationManager(dir).Load().ApiKey);
    }

    [Fact]
    public void ALoadWhileAnotherInstanceSaves_FindsTheSavedAgent()
    {
        var dir = NewDir();
        var saver = new ConfigurationManager(dir);
        var agentId = saver.Load().AgentId;

        // 500 saves on another thread while this thread loads. Every load must find the same agent
        // id, never a missing or half-written file that would make a new one.
        var saving = Task.Run(() =>
        {
            for (var i = 0; i < 500; i++)
                saver.Save();
        });
        while (!saving.IsCompleted)
            Assert.Equal(agentId, new ConfigurationManager(dir).Load().AgentId);
    }

    [Fact]
    public void CredentialsConverter_ForTheType_WritesWhatItReads()
    {
        var settings = new JsonSerializerSettings { Converters = { new DeviceCredentialsConverter() } };
        var credentials = new DeviceCredentials { Snmp = new SnmpCredentials { Version = "v3", User = "privuser" } };

        var json = JsonConvert.SerializeObject(credentials, settings);

        Assert.Equal(JsonConvert.SerializeObject(credentials), json);
        // Reading back what was written proves the converter handles both directions.
        Assert.Equal("privuser", JsonConvert.DeserializeObject<DeviceCredentials>(json, settings)!.Snmp!.User);
    }
}
