/*
 * Checks that ConfigLoader.LoadConfig fills the static Globals from the appsettings.json in the
 * output directory, that a Port environment variable wins over the file on a later load, and that
 * a file without Port makes loading throw. Both tests change process-wide state and restore it in
 * finally blocks.
 */
using Comm.Net;
using Comm.Net.Configuration;
using Xunit;

namespace CommNet.Tests.Startup;

/// <summary>
/// Program.Main's settings step: ConfigLoader.LoadConfig fills Globals from the appsettings.json
/// shipped beside the program, with environment variables over it.
/// </summary>
[Collection("Globals")]
public class StartupTests
{
    private static readonly string AppSettings = Path.Combine(AppContext.BaseDirectory, "appsettings.json");

    [Fact]
    public void LoadConfig_FillsGlobalsFromShippedAppSettings_AndEnvironmentOverrides()
    {
        ConfigLoader.LoadConfig("Production");
        Assert.Equal("http://127.0.0.1:5080", Globals.LORDEZO);
        Assert.Equal(5501, Globals.Port);

        // Set after the first load, so only the second load sees it; it is cleared afterwards so
        // other tests read the file's 5501 again.
        Environment.SetEnvironmentVariable("Port", "6123");
        try
        {
            ConfigLoader.LoadConfig("Production");
            Assert.Equal(6123, Globals.Port);
        }
        finally
        {
            Environment.SetEnvironmentVariable("Port", null);
        }
    }

    [Fact]
    public void LoadConfig_WithoutPort_Throws()
    {
        string shipped = File.ReadAllText(AppSettings);
        File.WriteAllText(AppSettings, "{ \"LORDEZO\": \"http://127.0.0.1:5080\" }");
        try
        {
            Assert.Throws<ArgumentNullException>(() => ConfigLoader.LoadConfig("Production"));
        }
        finally
        {
            File.WriteAllText(AppSettings, shipped);
        }
    }
}
