/*
 * Runs LogHandler.SetupLogging against a temporary folder, writes at three levels through Log, and
 * shuts down to flush. It then checks that a single daily file is left and that its lines carry
 * the expected tags.
 */
using Alpha.Logging;
using Xunit;

namespace CommNet.Tests.Libs;

// LogHandler sets Serilog's global logger: nothing may run beside this class.
[CollectionDefinition("Logging", DisableParallelization = true)]
public class LoggingCollection { }

[Collection("Logging")]
public class LoggingTests
{
    [Fact]
    public void SetupLogging_writes_tagged_lines_to_the_daily_file_and_Shutdown_flushes()
    {
        string root = Directory.CreateTempSubdirectory("commnet-log").FullName;
        // The name is trimmed to the folder "Comm Net"; files in it are named in lower case with
        // underscores, followed by the date.
        LogHandler.SetupLogging(" Comm Net ", root, LogLevel.Information);
        string folder = Path.Combine(root, "Comm Net");
        string weekOld = Path.Combine(folder, $"comm_net_{DateTime.Today.AddDays(-7):yyyyMMdd}.log");
        Directory.CreateDirectory(folder);
        // Written after setup; Assert.Single below then requires this week-old file to be gone
        // once Shutdown returns.
        File.WriteAllText(weekOld, "old");

        Log.Debug("below the minimum level");
        Log.Information("call started");
        Log.Error("call failed", new InvalidOperationException("no room"));
        LogHandler.Shutdown();

        string file = Assert.Single(Directory.GetFiles(folder, "comm_net_*.log"));
        Assert.Equal($"comm_net_{DateTime.Now:yyyyMMdd}.log", Path.GetFileName(file));
        string text = File.ReadAllText(file);
        // Each line is tagged with the test class's full name, the calling method in angle
        // brackets, and a bar.
        string tag = $"{typeof(LoggingTests).FullName}.<{nameof(SetupLogging_writes_tagged_lines_to_the_daily_file_and_Shutdown_flushes)}>|";
        Assert.Contains($"[INF] {tag} call started", text);
        Assert.Contains($"[ERR] {tag} call failed", text);
        Assert.Contains("System.InvalidOperationException: no room", text);
        // Debug is below the Information minimum, so it must not reach the file.
        Assert.DoesNotContain("below the minimum level", text);
        Directory.Delete(root, true);
    }
}
