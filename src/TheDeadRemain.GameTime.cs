/*
 * Converts between network time in seconds and in-game days. It uses the environment's day length,
 * or 1800 seconds when no positive value is available. It also derives the per-day decay rate from
 * the configured lifespan.
 */
using System;

namespace TheDeadRemain;

internal static class GameTime
{
    private const double FallbackDayLength = 1800.0;

    internal static double NowSeconds
    {
        get
        {
            // Before the network object exists, time reads as 0, so NowDay is 0 too.
            if (ZNet.instance == null)
            {
                return 0d;
            }

            return ZNet.instance.GetTimeSeconds();
        }
    }

    internal static double DayLength
    {
        get
        {
            if (EnvMan.instance != null && EnvMan.instance.m_dayLengthSec > 0)
            {
                return EnvMan.instance.m_dayLengthSec;
            }

            return FallbackDayLength;
        }
    }

    internal static double NowDay => NowSeconds / DayLength;

    internal static double RealSecondsToDays(double seconds) => seconds / DayLength;

    internal static double DaysToRealSeconds(double days) => days * DayLength;

    /// <summary>
    /// Gone divided by the lifespan in days, with a floor of 0.05 days. A 3-day lifespan gives
    /// Gone/3 per day, so the Gone stage is reached after 3 days.
    /// </summary>
    internal static float BaseRatePerDay
    {
        get
        {
            var lifespanDays = TdrConfig.LifespanDays != null ? TdrConfig.LifespanDays.Value : 3f;
            return Stages.Gone / Math.Max(0.05f, lifespanDays);
        }
    }
}
