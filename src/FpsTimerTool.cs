using System;
using System.Diagnostics;
using Microsoft.WindowsMobile.DirectX.Direct3D;

namespace Diamond_Hologram_MD3DM
{
    /// <summary>
    /// Average frames per second since this was made. A frame counts from its StartFrame, so frames
    /// that return before StopFrame are counted too, and timed up to the next StopFrame.
    /// </summary>
    class FpsTimerTool
    {
        private Stopwatch clock = Stopwatch.StartNew();
        private int frames;
        private double seconds;

        public FpsTimerTool(Device device)
        {
        }

        public void StartFrame()
        {
            frames++;
        }

        public void StopFrame()
        {
            seconds = clock.Elapsed.TotalSeconds;
        }

        public double AverageFps
        {
            get { return seconds > 0 ? frames / seconds : 0; }
        }
    }
}
