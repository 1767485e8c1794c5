/*
 * Wraps the libsoundio native API for macOS. Each public Soundio* method first makes sure the
 * dylib beside this assembly has been opened with dlopen, then forwards to the matching Cdecl
 * import. The static constructor fixes that path once. LoadLibraryDynamic opens the file on the
 * first call and records success in a static flag, so later calls skip the open. A missing file or
 * a failed dlopen is logged and then thrown as an Exception from whichever wrapper was called. The
 * structs, enums and delegates give managed shapes for native pointers, error codes and callbacks.
 */
using System;
using System.IO;
using System.Reflection;
using System.Runtime.InteropServices;
using Alpha.Logging;

namespace AudioDevice
{
    /// <summary>
    /// Provides native method declarations for interacting with the libsoundio library.
    /// </summary>
    public static class MacSoundIOManager
    {
        /// <summary>
        /// Full path of the dylib in this assembly's folder; set once by the static constructor and
        /// read by LoadLibraryDynamic.
        /// </summary>
        private static readonly string libPath;
        /// <summary>
        /// This file name builds libPath and is also the DllImport name of every soundio_* import
        /// below, so both must change together.
        /// </summary>
        private const string SoundIOLibrary = "libsoundio.2.0.0.dylib";
        /// <summary>
        /// Set only after dlopen returns a non-zero handle, so a failed open is tried again on the
        /// next wrapper call.
        /// </summary>
        private static bool isLibraryLoaded = false;
        /// <summary>
        /// dlopen mode that resolves all undefined symbols at open time, so a library with
        /// unresolved dependencies fails here instead of on a later native call.
        /// </summary>
        const int RTLD_NOW = 2;

        /// <summary>
        /// SetLastError lets Marshal.GetLastWin32Error report the error recorded for the dlopen
        /// call in LoadLibraryDynamic.
        /// </summary>
        [DllImport("libdl.dylib", CharSet = CharSet.Auto, SetLastError = true)]
        static extern IntPtr dlopen(string libname, int flags);

        [DllImport("libdl.dylib", SetLastError = true)]
        static extern int dlclose(IntPtr handle);

        /// <summary>
        /// Assembly.Location is the path of this assembly's file, so the dylib is expected in that
        /// same folder.
        /// </summary>
        static MacSoundIOManager()
        {
            string assemblyLocation = Assembly.GetExecutingAssembly().Location;
            string folderPath = Path.GetDirectoryName(assemblyLocation);
            libPath = Path.Combine(folderPath, SoundIOLibrary);
        }

        /// <summary>
        /// Runs before every native call. The existence check comes before the loaded flag, so it
        /// is repeated on each call, and a file removed after a successful open still makes later
        /// wrappers throw.
        /// </summary>
        private static void LoadLibraryDynamic()
        {
            if (!File.Exists(libPath))
            {
                Log.Information($"Library {libPath} does not exist","LoadLibraryDynamic");
                throw new Exception($"Library {libPath} does not exist");
            }

            if (!isLibraryLoaded)
            {
                // The returned handle is not stored; only the flag records that the open
                // succeeded.
                IntPtr libraryHandle = dlopen(libPath, RTLD_NOW);
				if (libraryHandle == IntPtr.Zero)
                {
                    Log.Information($"Failed to load library {libPath}, error code: {Marshal.GetLastWin32Error()}", "LoadLibraryDynamic");
                    throw new Exception($"Failed to load library {libPath}, error code: {Marshal.GetLastWin32Error()}");
                }
                isLibraryLoaded = true;
            }
        }

        /// <summary>
        /// Sequential layout keeps fields in declaration order, so this order must stay in step
        /// with the native struct it mirrors; every field is pointer-sized.
        /// </summary>
        [StructLayout(LayoutKind.Sequential)]
        public struct SoundIO
        {
            public IntPtr userdata;
            public IntPtr on_devices_change;
            public IntPtr on_backend_disconnect;
            public IntPtr on_events_signal;
            public IntPtr current_output_device;
            public IntPtr current_input_device;
            public IntPtr devices_info;
        }

        /// <summary>
        /// Values of the int returned by SoundioConnect; 0 means success, and any code can be
        /// passed to SoundioStrerror to get a message pointer.
        /// </summary>
        public enum SoundIOError
        {
            SoundIoErrorNone = 0,
            SoundIoErrorNoMem = 1,
            SoundIoErrorInitAudioBackend = 2,
            SoundIoErrorSystemResources = 3,
            SoundIoErrorOpeningDevice = 4,
            SoundIoErrorNoSuchDevice = 5,
            SoundIoErrorInvalid = 6,
            SoundIoErrorBackendUnavailable = 7,
            SoundIoErrorStreaming = 8,
            SoundIoErrorIncompatibleDevice = 9,
            SoundIoErrorNoSuchClient = 10,
            SoundIoErrorIncompatibleBackend = 11,
            SoundIoErrorBackendDisconnected = 12,
            SoundIoErrorInterrupted = 13,
            SoundIoErrorUnderflow = 14,
            SoundIoErrorEncodingString = 15
        }

        /// <summary>
        /// Values match the native enum, which starts at 0 with input.
        /// </summary>
        public enum SoundIODeviceAim
        {
            SoundIoDeviceAimInput = 0,
            SoundIoDeviceAimOutput = 1
        }

        [StructLayout(LayoutKind.Sequential)]
        public struct SoundIODevice
        {
            public IntPtr soundio;
            public IntPtr id;
            public IntPtr name;
            /// <summary>
            /// An enum field marshals as its 4-byte int value, which is why the aim numbers must
            /// match the native ones.
            /// </summary>
            public SoundIODeviceAim aim;
            public IntPtr layouts;
            public int layout_count;
            public IntPtr current_layout;
            public IntPtr formats;
            public int format_count;
            public IntPtr current_format;
            public IntPtr sample_rates;
            public int sample_rate_count;
            public int sample_rate_current;
            public double software_latency_min;
            public double software_latency_max;
            public double software_latency_current;
            /// <summary>
            /// A bool field marshals as a 4-byte value by default, which fixes the offsets of
            /// ref_count and probe_error that follow it.
            /// </summary>
            public bool is_raw;
            public int ref_count;
            public int probe_error;
        }

        /// <summary>
        /// A delegate instance handed to native code must stay referenced on the managed side for
        /// as long as native code may call it, or the garbage collector can collect it.
        /// </summary>
        [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
        public delegate void SoundIODeviceChangeCallback(IntPtr soundio);

        /// <summary>
        /// err is a plain int that can be cast to SoundIOError for comparison.
        /// </summary>
        [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
        public delegate void SoundIOBackendDisconnectCallback(IntPtr soundio, int err);

        [DllImport(SoundIOLibrary, CallingConvention = CallingConvention.Cdecl)]
        private static extern IntPtr soundio_create();

        [DllImport(SoundIOLibrary, CallingConvention = CallingConvention.Cdecl)]
        private static extern void soundio_destroy(IntPtr soundio);

        [DllImport(SoundIOLibrary, CallingConvention = CallingConvention.Cdecl)]
        private static extern int soundio_connect(IntPtr soundio);

        [DllImport(SoundIOLibrary, CallingConvention = CallingConvention.Cdecl)]
        private static extern void soundio_disconnect(IntPtr soundio);

        [DllImport(SoundIOLibrary, CallingConvention = CallingConvention.Cdecl)]
        private static extern void soundio_flush_events(IntPtr soundio);

        [DllImport(SoundIOLibrary, CallingConvention = CallingConvention.Cdecl)]
        private static extern int soundio_input_device_count(IntPtr soundio);

        [DllImport(SoundIOLibrary, CallingConvention = CallingConvention.Cdecl)]
        private static extern int soundio_output_device_count(IntPtr soundio);

        [DllImport(SoundIOLibrary, CallingConvention = CallingConvention.Cdecl)]
        private static extern IntPtr soundio_get_input_device(IntPtr soundio, int index);

        [DllImport(SoundIOLibrary, CallingConvention = CallingConvention.Cdecl)]
        private static extern IntPtr soundio_get_output_device(IntPtr soundio, int index);

        [DllImport(SoundIOLibrary, CallingConvention = CallingConvention.Cdecl)]
        private static extern int soundio_default_input_device_index(IntPtr soundio);

        [DllImport(SoundIOLibrary, CallingConvention = CallingConvention.Cdecl)]
        private static extern int soundio_default_output_device_index(IntPtr soundio);

        [DllImport(SoundIOLibrary, CallingConvention = CallingConvention.Cdecl)]
        private static extern IntPtr soundio_strerror(int error);

        [DllImport(SoundIOLibrary, CallingConvention = CallingConvention.Cdecl)]
        private static extern void soundio_wait_events(IntPtr soundio);

        [DllImport(SoundIOLibrary, CallingConvention = CallingConvention.Cdecl)]
        private static extern void soundio_wakeup(IntPtr soundio);

        [DllImport(SoundIOLibrary, CallingConvention = CallingConvention.Cdecl)]
        private static extern void soundio_device_unref(IntPtr device);

        /// <summary>
        /// Returns the native context pointer that every other wrapper here takes as its first
        /// argument, except SoundioStrerror and SoundioDeviceUnref; SoundioDestroy releases it.
        /// </summary>
        public static IntPtr SoundioCreate()
        {
            LoadLibraryDynamic();
            return soundio_create();
        }

        public static void SoundioDestroy(IntPtr soundio)
        {
            LoadLibraryDynamic();
            soundio_destroy(soundio);
        }

        /// <summary>
        /// A result of 0 (SoundIoErrorNone) indicates success; any other code can be turned into
        /// text through SoundioStrerror.
        /// </summary>
        public static int SoundioConnect(IntPtr soundio)
        {
            LoadLibraryDynamic();
            return soundio_connect(soundio);
        }

        public static void SoundioDisconnect(IntPtr soundio)
        {
            LoadLibraryDynamic();
            soundio_disconnect(soundio);
        }

        public static void SoundioFlushEvents(IntPtr soundio)
        {
            LoadLibraryDynamic();
            soundio_flush_events(soundio);
        }

        public static int SoundioInputDeviceCount(IntPtr soundio)
        {
            LoadLibraryDynamic();
            return soundio_input_device_count(soundio);
        }

        public static int SoundioOutputDeviceCount(IntPtr soundio)
        {
            LoadLibraryDynamic();
            return soundio_output_device_count(soundio);
        }

        /// <summary>
        /// The pointer can be read as SoundIODevice with Marshal.PtrToStructure; its id and name
        /// fields are themselves pointers to native strings.
        /// </summary>
        public static IntPtr SoundioGetInputDevice(IntPtr soundio, int index)
        {
            LoadLibraryDynamic();
            return soundio_get_input_device(soundio, index);
        }

        public static IntPtr SoundioGetOutputDevice(IntPtr soundio, int index)
        {
            LoadLibraryDynamic();
            return soundio_get_output_device(soundio, index);
        }

        /// <summary>
        /// The returned index is meant for SoundioGetInputDevice on the same context.
        /// </summary>
        public static int SoundioDefaultInputDeviceIndex(IntPtr soundio)
        {
            LoadLibraryDynamic();
            return soundio_default_input_device_index(soundio);
        }

        public static int SoundioDefaultOutputDeviceIndex(IntPtr soundio)
        {
            LoadLibraryDynamic();
            return soundio_default_output_device_index(soundio);
        }

        /// <summary>
        /// Takes an error code rather than a context and returns a pointer to a native string;
        /// Marshal.PtrToStringUTF8 can convert it.
        /// </summary>
        public static IntPtr SoundioStrerror(int error)
        {
            LoadLibraryDynamic();
            return soundio_strerror(error);
        }

        /// <summary>
        /// Blocks the calling thread inside native code, so run it on a thread that is allowed to
        /// wait.
        /// </summary>
        public static void SoundioWaitEvents(IntPtr soundio)
        {
            LoadLibraryDynamic();
            soundio_wait_events(soundio);
        }

        /// <summary>
        /// Makes a pending SoundioWaitEvents on another thread return.
        /// </summary>
        public static void SoundioWakeup(IntPtr soundio)
        {
            LoadLibraryDynamic();
            soundio_wakeup(soundio);
        }

        /// <summary>
        /// Releases the reference that SoundioGetInputDevice and SoundioGetOutputDevice take on a
        /// device; read the device before releasing it.
        /// </summary>
        public static void SoundioDeviceUnref(IntPtr device)
        {
            LoadLibraryDynamic();
            soundio_device_unref(device);
        }
    }
}
