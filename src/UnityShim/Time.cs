using System;

namespace UnityShim
{
    public static class Time
    {
        // This is needed because CellSysTime only gives cell clock since boot (unless you explicitly set it)
        private static DateTime m_bootTime;

        public static float time
        {
            // DateTime.Now follows the wall clock, so changing the clock or a daylight-saving
            // switch moves this value.
            get { return (float)(DateTime.Now - m_bootTime).TotalSeconds; }
        }

        static Time()
        {
            m_bootTime = DateTime.Now;
        }
    }
}
