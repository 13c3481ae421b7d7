/*
 * Reports the host's monitors by their position in Windows Forms' Screen.AllScreens array.
 * PrimaryIndex returns the index of the screen flagged primary, or 0 if none is flagged. All
 * builds one MonitorInfo per screen, holding its device name, its bounds' width and height, and
 * its primary flag.
 */
using System.Collections.Generic;
using System.Windows.Forms;

namespace ALROLIA.Core
{
    /// <summary>The host's monitors, indexed as ScreenCapturer.SetMonitor takes them.</summary>
    public static class Monitors
    {
        public static int PrimaryIndex()
        {
            var screens = Screen.AllScreens;
            for (int i = 0; i < screens.Length; i++)
                if (screens[i].Primary) return i;
            return 0;
        }

        /// <summary>What MonitorList sends: one entry per screen.</summary>
        public static List<MonitorInfo> All()
        {
            var list = new List<MonitorInfo>();
            var screens = Screen.AllScreens;
            for (int i = 0; i < screens.Length; i++)
            {
                list.Add(new MonitorInfo
                {
                    Index = i,
                    Name = screens[i].DeviceName,
                    Width = screens[i].Bounds.Width,
                    Height = screens[i].Bounds.Height,
                    IsPrimary = screens[i].Primary
                });
            }
            return list;
        }
    }
}
