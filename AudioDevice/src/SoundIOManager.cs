/*
 * Wraps the libsoundio native API. Outside Linux, each public Soundio* method first loads
 * libsoundio.dll from this assembly's folder with LoadLibrary, then forwards to the Cdecl import
 * of the same name; a successful load is recorded so it happens only once. On Linux the static
 * constructor installs a DllImport resolver that binds the imports to the system library, and the
 * load step returns at once. The structs, enums and delegates describe native shapes.
 * PtrToStringUTF8 converts the native string pointers found in those structs or returned by
 * SoundioStrerror.
 */
using System;
using System.Runtime.InteropServices;
using System.Text;
using System.IO;
using System.Reflection;

namespace AudioDevice
{
    /// <summary>
    /// Provides native method declarations for interacting with the libsoundio library.
    /// </summary>
    public static class SoundIOManager
    {
        /// <summary>
        /// The DllImport resolver matches on this exact name, and every import below uses it.
        /// </summary>
        private const string SoundIOLibrary = "libsoundio.dll";
        private static readonly string libPath;
        /// <summary>
        /// Set only after LoadLibrary returns a handle, so a failed load is tried again on the next
        /// wrapper call; on Linux it is never set.
        /// </summary>
        private static bool isLibraryLoaded = false;
        const int RTLD_NOW = 2;

        /// <summary>
        /// SetLastError lets Marshal.GetLastWin32Error report the Windows error code of a failed
        /// LoadLibrary.
        /// </summary>
        [DllImport("kernel32.dll", CharSet = CharSet.Auto, SetLastError = true)]
        static extern IntPtr LoadLibrary(string lpFileName);

        [DllImport("kernel32.dll", SetLastError = true)]
        static extern bool FreeLibrary(IntPtr hModule);

        /// <summary>
        /// The library path is fixed once, from this assembly's folder; on Windows the DLL must be
        /// deployed beside it.
        /// </summary>
        static SoundIOManager()
        {
            // A DllImport resolver can be set only once per assembly, so any other
            // SetDllImportResolver call on this assembly would throw InvalidOperationException.
            string assemblyLocation = Assembly.GetExecutingAssembly().Location;
            string folderPath = Path.GetDirectoryName(assemblyLocation);
            libPath = Path.Combine(folderPath, SoundIOLibrary);
            // On Linux the DllImports bind to the system's libsoundio (Debian libsoundio2).
            if (RuntimeInformation.IsOSPlatform(OSPlatform.Linux))
                NativeLibrary.SetDllImportResolver(typeof(SoundIOManager).Assembly, (name, assembly, path) => name == SoundIOLibrary ? NativeLibrary.Load("libsoundio.so.2") : IntPtr.Zero);
        }

        private static void LoadLibraryDynamic()
        {
            // Linux skips the file check and LoadLibrary: the resolver loads libsoundio.so.2 when
            // the runtime first binds an import named libsoundio.dll, and returning IntPtr.Zero
            // for other names leaves them to default probing.
            if (RuntimeInformation.IsOSPlatform(OSPlatform.Linux))
                return;
            // The existence check comes before the loaded flag, so it runs on every call, and a
            // file removed after loading makes later wrappers throw.
            if (!File.Exists(libPath))
            {
                throw new Exception($"Library {libPath} does not exist");
            }

            if (!isLibraryLoaded)
            {
                // Loading by full path brings the module into the process before the first import
                // is bound; the handle itself is not kept.
                IntPtr libraryHandle = LoadLibrary(libPath);
                if (libraryHandle == IntPtr.Zero)
                {
                    throw new Exception($"Failed to load library {libPath}, error code: {Marshal.GetLastWin32Error()}");
                }
                isLibraryLoaded = true;
            }
        }

        /// <summary>
        /// Sequential layout keeps declaration order, which must stay in step with the native
        /// struct; all fields are pointer-sized.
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
        /// Values of the int returned by SoundioConnect; 0 is success.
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
            /// A bool field marshals as a 4-byte value by default, which sets the offsets of the
            /// two int fields after it.
            /// </summary>
            public bool is_raw;
            public int ref_count;
            public int probe_error;
        }

        /// <summary>
        /// A delegate passed to native code must stay referenced by managed code while native code
        /// can call it, or the garbage collector may collect it.
        /// </summary>
        [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
        public delegate void SoundIODeviceChangeCallback(IntPtr soundio);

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
        /// The returned context pointer is the first argument to every other Soundio* wrapper here
        /// except SoundioStrerror and SoundioDeviceUnref; SoundioDestroy releases it.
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
        /// Returns 0 (SoundIoErrorNone) on success; other codes can be described with
        /// SoundioStrerror and PtrToStringUTF8.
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
        /// Pairs with SoundioOutputDeviceCount for the index range; the result can be read as
        /// SoundIODevice with Marshal.PtrToStructure, and its id and name decoded with
        /// PtrToStringUTF8.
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
        /// Returns an index for SoundioGetInputDevice on the same context.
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
        /// Returns a pointer to a native message, not a managed string; pass it to PtrToStringUTF8.
        /// </summary>
        public static IntPtr SoundioStrerror(int error)
        {
            LoadLibraryDynamic();
            return soundio_strerror(error);
        }

        /// <summary>
        /// Blocks the calling thread in native code, so call it from a thread that is allowed to
        /// wait.
        /// </summary>
        public static void SoundioWaitEvents(IntPtr soundio)
        {
            LoadLibraryDynamic();
            soundio_wait_events(soundio);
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

        /// <summary>
        /// Decodes a NUL-terminated UTF-8 string such as SoundIODevice.id, SoundIODevice.name or a
        /// SoundioStrerror result. A zero pointer gives null, and a pointer to a lone terminator
        /// gives an empty string.
        /// </summary>
        public static string PtrToStringUTF8(IntPtr ptr)
        {
            if (ptr == IntPtr.Zero)
                return null;

            // Counts bytes up to the first zero byte with no upper limit, so the pointer must
            // reference a terminated string; for example, bytes 0x48 0x69 0x00 give a length of 2.
            int length = 0;
            while (Marshal.ReadByte(ptr, length) != 0)
            {
                length++;
            }

            byte[] buffer = new byte[length];
            Marshal.Copy(ptr, buffer, 0, length);
            // The whole buffer is decoded at once so that multi-byte characters stay intact; in
            // the example the two bytes decode to "Hi".
            return Encoding.UTF8.GetString(buffer);
        }
    }
}
