using System;
using System.Linq;

namespace LEDController
{
    /// <summary>
    /// Frame timing rule: a timing byte t means a frame of (t + 1) x 10 ms.
    /// </summary>
    public static class Helper
    {
        /// <summary>
        /// Header text of a frame for each timing byte: its duration in seconds.
        /// </summary>
        public static readonly string[] FrameDurStr = Enumerable.Range(0, 256)
            .Select(t => string.Format("{0:0.00}", GetFrameDuration((byte)t).TotalSeconds)).ToArray();

        public static TimeSpan GetFrameDuration(byte timing)
        {
            return TimeSpan.FromMilliseconds((timing + 1) * 10);
        }

        public static double GetFPS(byte timing)
        {
            return 100d / (timing + 1);
        }

        /// <summary>
        /// Timing of a frame taken from a video at fps frames per second, kept in 0..255.
        /// </summary>
        public static byte TimingFromFPS(double fps)
        {
            return (byte)Math.Max(0, Math.Min(255, Math.Round(100d / fps) - 1));
        }
    }
}
