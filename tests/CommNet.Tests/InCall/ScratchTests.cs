using Avalonia.Headless.XUnit;
using Comm.Net.ViewModels;
using Xunit;
namespace CommNet.Tests.InCall;
public class ScratchTests
{
    static void T(string s) => File.AppendAllText("/tmp/controls/trace.txt", DateTime.Now.ToString("HH:mm:ss.fff ") + s + "\n");
    [AvaloniaFact]
    public async Task Picker()
    {
        T("start " + Environment.GetEnvironmentVariable("DISPLAY"));
        var mons = SIPSorceryMedia.FFmpeg.FFmpegMonitorManager.GetMonitorDevices();
        T("monitors " + mons.Count);
        var vm = new SelectScreenWindowViewModel();
        T("vm " + vm.Screens.Count);
        vm.SetDefaultScreen();
        T("default set");
        await Task.Delay(2000);
        T("feed " + (vm.VideoFeed != null));
        await vm.CloseVideoSource();
        T("closed");
    }
}
