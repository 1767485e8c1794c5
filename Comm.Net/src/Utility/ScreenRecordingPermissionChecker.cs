using System.Runtime.InteropServices;

namespace Comm.Net.Utility
{
    /// <summary>
    /// macOS only: whether this process may record the screen, by CoreGraphics' preflight check,
    /// which asks the user nothing.
    /// </summary>
    internal class ScreenRecordingPermissionChecker
    {
        [DllImport("/System/Library/Frameworks/CoreGraphics.framework/CoreGraphics")]
        [return: MarshalAs(UnmanagedType.U1)]
        private static extern bool CGPreflightScreenCaptureAccess();

        public bool HasScreenRecordingPermission() => CGPreflightScreenCaptureAccess();
    }
}
