/*
 * Keeps a single SDL2 initialization: InitSDL starts the audio and timer subsystems only while the
 * flag is clear, QuitSDL shuts SDL down only while it is set, and the lock makes each check and
 * flag update atomic. Calls are not counted, so one QuitSDL ends SDL for all earlier InitSDL
 * calls.
 */
using Alpha.Logging;
using SIPSorceryMedia.SDL2;

namespace AudioDevice
{
    public static class SDL2Manager
    {
        private const uint SDL_INIT_TIMER = 0x00000001;
        private const uint SDL_INIT_AUDIO = 0x00000010;

        private static bool isInitialized = false;
        private static readonly object lockObj = new object();

        public static void InitSDL()
        {
            lock (lockObj)
            {
                if (!isInitialized)
                {
                    // The combined mask is 0x10 | 0x01 = 0x11.
                    SDL2Helper.InitSDL(SDL_INIT_AUDIO | SDL_INIT_TIMER);
                    isInitialized = true;
                    Log.Information("SDL2 Initialized.", "InitSDL");
                }
                else
                {
                    Log.Information("SDL2 is already initialized.", "InitSDL");
                }
            }
        }

        public static void QuitSDL()
        {
            lock (lockObj)
            {
                if (isInitialized)
                {
                    SDL2Helper.QuitSDL();
                    isInitialized = false;
                    Log.Information("SDL2 Quit.", "QuitSDL");
                }
            }
        }
    }
}
