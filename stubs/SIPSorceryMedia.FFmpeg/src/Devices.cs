// Stand-in for the SIPSorceryMedia.FFmpeg package (not served; the code calls a fork of it): no FFmpeg
// libraries are loaded. The devices are one stand-in camera and the X display (DISPLAY) as one monitor;
// their sources (VideoSources.cs) raise generated BGR24 frames. Only the members CommNet calls.
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using System.Runtime.InteropServices;
using Microsoft.Extensions.Logging;

namespace SIPSorceryMedia.FFmpeg
{
    public class Camera
    {
        public string Name { get; set; }
        public string Path { get; set; }
    }

    public class Monitor
    {
        public string Name { get; set; }
        public string Path { get; set; }
        public Rectangle Rect { get; set; }
    }

    public static class FFmpegCameraManager
    {
        /// <summary>The one stand-in camera of this machine.</summary>
        internal static readonly Camera StandInCamera = new Camera { Name = "Stand-in Camera", Path = "standin:camera0" };

        public static List<Camera> GetCameraDevices() => new List<Camera> { new Camera { Name = StandInCamera.Name, Path = StandInCamera.Path } };

        public static List<Camera> GetCameraDevicesForWatcher() => GetCameraDevices();
    }

    public static class FFmpegMonitorManager
    {
        /// <summary>The X display named by DISPLAY as one monitor of its default screen's size; empty when it cannot be opened.</summary>
        public static List<Monitor> GetMonitorDevices()
        {
            var monitors = new List<Monitor>();
            string display = Environment.GetEnvironmentVariable("DISPLAY");
            if (string.IsNullOrEmpty(display)) return monitors;
            try
            {
                // Xvfb at times drops a connection made right after another one closed, so a failed
                // open is tried again a few times.
                IntPtr dpy = X11.XOpenDisplay(display);
                for (int retry = 0; dpy == IntPtr.Zero && retry < 5; retry++)
                {
                    System.Threading.Thread.Sleep(20);
                    dpy = X11.XOpenDisplay(display);
                }
                if (dpy == IntPtr.Zero) return monitors;
                int screen = X11.XDefaultScreen(dpy);
                var rect = new Rectangle(0, 0, X11.XDisplayWidth(dpy, screen), X11.XDisplayHeight(dpy, screen));
                X11.XCloseDisplay(dpy);
                monitors.Add(new Monitor { Name = $"Display {display}", Path = display, Rect = rect });
            }
            catch (Exception ex) when (ex is DllNotFoundException || ex is EntryPointNotFoundException)
            {
            }
            return monitors;
        }
    }

    public static class Helper
    {
        private static readonly HashSet<string> _openCameras = new HashSet<string>();

        /// <summary>True while a started camera source of this process holds the camera at <paramref name="path"/>.</summary>
        public static bool IsCameraInUse(string path, Dictionary<string, string> options = null)
        {
            lock (_openCameras) return path != null && _openCameras.Contains(path);
        }

        /// <summary>True when the monitor's display can be opened for capture.</summary>
        public static bool CheckMonitorPermission(string path, Dictionary<string, string> options)
        {
            return FFmpegMonitorManager.GetMonitorDevices().Any(m => m.Path == path);
        }

        internal static void OpenCamera(string path)
        {
            if (FFmpegCameraManager.GetCameraDevices().All(c => c.Path != path))
                throw new ApplicationException($"Could not open camera device {path}: no such device.");
            lock (_openCameras)
            {
                if (!_openCameras.Add(path))
                    throw new ApplicationException($"Could not open camera device {path}: device or resource busy.");
            }
        }

        internal static void ReleaseCamera(string path)
        {
            lock (_openCameras) _openCameras.Remove(path);
        }
    }

    public enum FfmpegLogLevelEnum
    {
        TRACE = 56
    }

    public static class FFmpegInit
    {
        internal static ILogger Logger;

        /// <summary>Keeps the logger for the sources; no libraries are loaded from <paramref name="libPath"/>.</summary>
        public static void Initialise(FfmpegLogLevelEnum? logLevel, string libPath, ILogger logger)
        {
            Logger = logger;
            Logger?.LogInformation("FFmpeg stand-in initialised (log level {Level}); {Path} is not loaded, frames are generated.", logLevel, libPath);
        }
    }

    internal static class X11
    {
        private const string Lib = "libX11.so.6";
        [DllImport(Lib)] internal static extern IntPtr XOpenDisplay(string name);
        [DllImport(Lib)] internal static extern int XDefaultScreen(IntPtr display);
        [DllImport(Lib)] internal static extern int XDisplayWidth(IntPtr display, int screen);
        [DllImport(Lib)] internal static extern int XDisplayHeight(IntPtr display, int screen);
        [DllImport(Lib)] internal static extern int XCloseDisplay(IntPtr display);
    }
}
