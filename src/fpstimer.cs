/*
 * Counts calls to Tick and, each time more than one second of the Windows high-resolution
 * performance counter has passed, reports that count through OnFrameEvent and starts a new window.
 */
using System.Runtime.InteropServices;

namespace Creative.MinecraftScan
{
    /// <summary>
    /// FPS Timer
    /// </summary>
    class FPSTimer
    {
        [DllImport("Kernel32.dll")]
        private static extern bool QueryPerformanceCounter(out long data);

        [DllImport("Kernel32.dll")]
        private static extern bool QueryPerformanceFrequency(out long data);

        public event OnFrame OnFrameEvent;

        private long freq;
        private long last;
        int fps;
        public FPSTimer()
        {
            QueryPerformanceFrequency(out freq);
            fps = 0;
            QueryPerformanceCounter(out last);
        }

        public void Tick()
        {
            long now;
            QueryPerformanceCounter(out now);
            fps++;
            // freq is counter ticks per second; for example, 30 calls with the 30th landing just
            // past one second fire the event with 30, and the window restarts at that call.
            if (now - last > freq)
            {
                last = now;
                OnFrameEvent?.Invoke(fps);
                fps = 0;
            }
        }
    }
}
