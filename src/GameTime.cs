using System;

namespace TheDeadRemain
{
    // Every life-stage decision in the mod reads the same two facts: what day
    // it is now, and how long a day lasts in this world. A day is
    // EnvMan.m_dayLengthSec seconds of ZNet.GetTimeSeconds.
    internal static class GameTime
    {
        private const double FallbackDayLength = 1800d; // used when EnvMan is not available

        internal static double NowSeconds
        {
            get { return ZNet.instance != null ? ZNet.instance.GetTimeSeconds() : 0d; }
        }

        internal static double DayLength
        {
            get
            {
                // A missing EnvMan or a non-positive day length falls back to 1800 seconds. That
                // keeps every division by DayLength finite.
                return EnvMan.instance != null && EnvMan.instance.m_dayLengthSec > 0L
                    ? EnvMan.instance.m_dayLengthSec
                    : FallbackDayLength;
            }
        }

        internal static double NowDay
        {
            // For example, 5400 seconds at an 1800-second day is day 3.0.
            get { return NowSeconds / DayLength; }
        }

        internal static double RealSecondsToDays(double seconds)
        {
            return seconds / DayLength;
        }

        internal static double DaysToRealSeconds(double days)
        {
            return days * DayLength;
        }

        // Progress points per day: three points spread over the configured
        // lifespan in days.
        internal static float BaseRatePerDay
        {
            get
            {
                float lifespanDays = TdrConfig.LifespanDays != null ? TdrConfig.LifespanDays.Value : 3f;
                // The lifespan is floored at 0.05 days, so the rate is at most 60 points per day.
                // A 3-day lifespan gives 1 point per day.
                return 3f / System.Math.Max(0.05f, lifespanDays);
            }
        }
    }
}
