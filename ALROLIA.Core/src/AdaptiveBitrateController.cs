using System;

namespace ALROLIA.Core
{
    /// <summary>
    /// Steps quality and frame rate down quickly under load and back up slowly, at most one change
    /// per 1.5 s tick and one upgrade per 5 s.
    /// </summary>
    public class AdaptiveBitrateController
    {
        public int MinQuality { get; set; } = 30;
        public int MaxQuality { get; set; } = 85;
        public int MinFps { get; set; } = 5;
        public int MaxFps { get; set; } = 30;

        public int CurrentQuality { get; private set; } = 65;
        public int CurrentFps { get; private set; } = 15;

        private DateTime _lastAdjustment = DateTime.UtcNow;
        private DateTime _lastUpgrade = DateTime.UtcNow;
        private double _previousRtt = 0;

        private int _consecutiveGoodTicks = 0;
        private int _consecutiveBadTicks = 0;

        private const int ADJUST_INTERVAL_MS = 1500;
        private const int UPGRADE_INTERVAL_MS = 5000;
        private const double RTT_HIGH_MS = 250.0;
        private const double RTT_RISING_MS = 80.0;
        private const double BITRATE_CAP_KBPS = 8000.0;

        public bool ShouldAdjust()
        {
            return (DateTime.UtcNow - _lastAdjustment).TotalMilliseconds >= ADJUST_INTERVAL_MS;
        }

        public bool Adjust(FrameStats stats)
        {
            if (!ShouldAdjust()) return false;
            _lastAdjustment = DateTime.UtcNow;

            bool changed = false;

            // Any one signal counts as overload; a rise of more than 80 ms in RTT since the
            // previous tick triggers even while RTT is still under 250 ms, once a tick has had one.
            bool overloaded = stats.AverageRttMs > RTT_HIGH_MS
                || (_previousRtt > 0 && (stats.AverageRttMs - _previousRtt) > RTT_RISING_MS)
                || stats.CurrentBitrateKbps > BITRATE_CAP_KBPS
                || stats.RecentFramesDropped > 5;

            if (overloaded)
            {
                _consecutiveBadTicks++;
                _consecutiveGoodTicks = 0;

                // The second and later bad ticks in a row cut harder: 65/15 becomes 60/14, then
                // 50/11.
                int qualityDrop = _consecutiveBadTicks >= 2 ? 10 : 5;
                int fpsDrop = _consecutiveBadTicks >= 2 ? 3 : 1;

                int newQuality = Math.Max(MinQuality, CurrentQuality - qualityDrop);
                int newFps = Math.Max(MinFps, CurrentFps - fpsDrop);

                if (newQuality != CurrentQuality || newFps != CurrentFps)
                {
                    CurrentQuality = newQuality;
                    CurrentFps = newFps;
                    changed = true;
                }
            }
            else
            {
                _consecutiveGoodTicks++;
                _consecutiveBadTicks = 0;

                // Needs three good ticks in a row and 5 s since the last upgrade, so recovery is
                // +5 quality and +1 fps at most every 5 s.
                if (_consecutiveGoodTicks >= 3)
                {
                    if ((DateTime.UtcNow - _lastUpgrade).TotalMilliseconds >= UPGRADE_INTERVAL_MS)
                    {
                        _lastUpgrade = DateTime.UtcNow;
                        int newQuality = Math.Min(MaxQuality, CurrentQuality + 5);
                        int newFps = Math.Min(MaxFps, CurrentFps + 1);

                        if (newQuality != CurrentQuality || newFps != CurrentFps)
                        {
                            CurrentQuality = newQuality;
                            CurrentFps = newFps;
                            changed = true;
                        }
                    }
                }
            }

            // Stored on every evaluated tick, so the rise check compares against the previous
            // tick, not the last change.
            _previousRtt = stats.AverageRttMs;
            return changed;
        }

        public string DebugInfo() => $"Q={CurrentQuality} FPS={CurrentFps} good={_consecutiveGoodTicks} bad={_consecutiveBadTicks}";
    }

}
