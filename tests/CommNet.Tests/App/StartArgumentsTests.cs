using Comm.Net;
using Comm.Net.Configuration;
using Comm.Net.Utility;
using Newtonsoft.Json;
using Xunit;

namespace CommNet.Tests.App;

/// <summary>
/// What the program reads when it starts: the call-argument file the web app writes (args[2]) and
/// appsettings.json beside the program.
/// </summary>
[Collection("Globals")]
public class StartArgumentsTests
{
    [Fact]
    public void ParseArguments_ReadsTheCallArgumentFileAndDeletesIt()
    {
        JsonConvert.DefaultSettings = null;   // as at start-up, before any Lordezo service sets snake_case
        string file = Path.GetTempFileName();
        File.WriteAllText(file, "{\"callType\":1,\"pwaName\":\"Ann\",\"roomId\":\"r1\",\"participantList\":[{}]}");

        var callArgument = ArgumentParser.ParseArguments(new[] { "_", "_", file });

        Assert.Equal(1, callArgument.callType);
        Assert.Equal("Ann", callArgument.pwaName);
        Assert.Equal("r1", callArgument.roomId);
        Assert.Single(callArgument.participantList);
        Assert.True(callArgument.enableCamera);
        Assert.False(File.Exists(file));
        // Read once: the same arguments cannot be parsed again.
        Assert.Throws<FileNotFoundException>(() => ArgumentParser.ParseArguments(new[] { "_", "_", file }));
    }

    [Fact]
    public void ParseArguments_ErrorPaths()
    {
        Assert.Throws<IndexOutOfRangeException>(() => ArgumentParser.ParseArguments(new[] { "_", "_" }));

        // A malformed file throws before the delete, so it stays.
        string file = Path.GetTempFileName();
        File.WriteAllText(file, "{\"callType\":");
        try
        {
            Assert.ThrowsAny<JsonException>(() => ArgumentParser.ParseArguments(new[] { "_", "_", file }));
            Assert.True(File.Exists(file));
        }
        finally
        {
            File.Delete(file);
        }
    }

    [Fact]
    public void LoadConfig_ErrorPaths()
    {
        string appSettings = Path.Combine(AppContext.BaseDirectory, "appsettings.json");
        string shipped = File.ReadAllText(appSettings);
        try
        {
            File.WriteAllText(appSettings, "{ \"LORDEZO\": \"http://127.0.0.1:5080\", \"Port\": \"port\" }");
            Assert.Throws<FormatException>(() => ConfigLoader.LoadConfig("Production"));

            // appsettings.json is required.
            File.Delete(appSettings);
            Assert.Throws<FileNotFoundException>(() => ConfigLoader.LoadConfig("Production"));
        }
        finally
        {
            File.WriteAllText(appSettings, shipped);
        }
    }
}
