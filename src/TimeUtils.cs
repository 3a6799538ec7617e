using System;

/// <summary>
/// Unix time in whole seconds (UTC) and the day arithmetic built on it.
/// </summary>
public static class TimeUtils
{
    private static readonly DateTime Epoch = new DateTime(1970, 1, 1, 0, 0, 0, DateTimeKind.Utc);

    public static int UnixTimestamp()
    {
        return UnixTimestamp(DateTime.UtcNow);
    }

    public static int UnixTimestamp(DateTime dateTime)
    {
        return (int)(DateTime.SpecifyKind(dateTime, DateTimeKind.Utc) - Epoch).TotalSeconds;
    }

    public static DateTime UnixTimeStampToDateTime(int unixTimeStamp)
    {
        return Epoch.AddSeconds(unixTimeStamp);
    }

    public static int SecondsSinceDayStart(int unixTime)
    {
        return (int)(((long)unixTime % 86400 + 86400) % 86400);
    }

    public static int UnixTimestampOfDayStart(int unixTime)
    {
        return unixTime - SecondsSinceDayStart(unixTime);
    }

    /// <summary>
    /// Minutes since midnight of the given time, shifted by offset minutes and kept within the day.
    /// </summary>
    public static int MinutesOfDay(int unixTime, int offset)
    {
        return ((SecondsSinceDayStart(unixTime) / 60 + offset) % 1440 + 1440) % 1440;
    }

    /// <summary>
    /// Seconds to wait after failureCount failures: 0 without failure, then baseSeconds doubled
    /// per further failure, the exponent capped at maxExponent.
    /// </summary>
    public static int BackoffTime(int failureCount, int maxExponent, int baseSeconds)
    {
        if (failureCount <= 0)
        {
            return 0;
        }
        return baseSeconds << Math.Min(failureCount - 1, maxExponent);
    }
}
