/*
 * Static helpers for clock readings and time values. They give the current time as DateTime ticks,
 * Unix milliseconds or Unix seconds, and differences between such readings. They also clamp and
 * compare Time values and turn elapsed spans into short English phrases such as "3 days ago". Unix
 * readings come from DateTime.UtcNow.Ticks, divided down to the unit, minus a fixed offset to the
 * Unix epoch. GetTimeAgo passes the millisecond reading to the millisecond phrase builder.
 * Conversions between Unix numbers and DateTime instead work from a UTC DateTime at the epoch.
 */
using System;
using EntityMathematics;
using EntityTypes;

namespace Entities.Helper
{
    public static class TimeHelper
    {
        /// <summary>
        /// Tolerance in seconds for AreEqual and NotEqual: Time values whose seconds differ by at
        /// most this count as equal.
        /// </summary>
        private const float EPS = 1e-6f;
        /// <summary>
        /// Subtracted from whole seconds since DateTime's tick zero (Ticks / 10,000,000) to move
        /// the count onto the Unix epoch; the next constant is the same offset in milliseconds.
        /// </summary>
        private const long UNIX_EPOCH_IN_SECONDS = 62135596800L;
        private const long UNIX_EPOCH_IN_MILLISECONDS = 62135596800000L;

        /// <summary>
        /// Raw DateTime ticks (100 ns units) of the current UTC time; the tick-based difference
        /// helpers expect values of this kind.
        /// </summary>
        public static long Now()
            => DateTime.UtcNow.Ticks;

        /// <summary>
        /// Ticks / 10,000 gives whole milliseconds since DateTime's zero, and subtracting the
        /// millisecond offset turns that into Unix time.
        /// </summary>
        public static long NowInUnixMilliseconds()
            => DateTime.UtcNow.Ticks / 10000 - UNIX_EPOCH_IN_MILLISECONDS;

        public static long NowInUnixSeconds()
            => DateTime.UtcNow.Ticks / 10000000 - UNIX_EPOCH_IN_SECONDS;

        /// <summary>
        /// Accepts either a 10-digit seconds value or a 13-digit value already in milliseconds,
        /// told apart only by size: 1500000000 becomes 1500000000000, while 1500000000000 is
        /// returned as is. Both bounds are exclusive, so 1000000000 or 9999999999 itself, or a
        /// number of any other length, throws with the digit count in the message.
        /// </summary>
        public static long ConvertFromUnixSecondsToUnixMilliseconds(long timeInUnixSeconds)
        {
            if (timeInUnixSeconds > 1000000000L && timeInUnixSeconds < 9999999999L)
                return timeInUnixSeconds * 1000;

            if (timeInUnixSeconds > 1000000000000L && timeInUnixSeconds < 9999999999999L)
                return timeInUnixSeconds;

            throw new InvalidOperationException(
                    $"Failed to convert seconds to milliseconds, number of digits:{timeInUnixSeconds.ToString().Length}");
        }

        /// <summary>
        /// Same digit-count rules as the throwing version, but failure returns false and leaves the
        /// output at 0.
        /// </summary>
        public static bool TryConvertFromUnixSecondsToUnixMilliseconds(long timeInUnixSeconds,
                                                                       out long timeInUnixMilliseconds)
        {
            timeInUnixMilliseconds = 0;

            if (timeInUnixSeconds > 1000000000L && timeInUnixSeconds < 9999999999L)
            {
                timeInUnixMilliseconds = timeInUnixSeconds * 1000;
                return true;
            }

            if (timeInUnixSeconds > 1000000000000L && timeInUnixSeconds < 9999999999999L)
            {
                timeInUnixMilliseconds = timeInUnixSeconds;
                return true;
            }

            return false;
        }

        /// <summary>
        /// Positive when the second tick value is later; integer division by 10,000 truncates
        /// toward zero, so 25,000 ticks give 2 ms and -25,000 ticks give -2.
        /// </summary>
        public static int GetTimeDiffInMilliseconds(long timestampInTicks1, long timestampInTicks2)
            => (int) ((timestampInTicks2 - timestampInTicks1) / 10000);

        /// <summary>
        /// Milliseconds from the given tick value up to now, with Now() as the later reading.
        /// </summary>
        public static int GetTimeDiffInMilliseconds(long timestampInTicks)
            => GetTimeDiffInMilliseconds(timestampInTicks, Now());

        /// <summary>
        /// Plain subtraction with no unit conversion; the one-argument overload compares against
        /// NowInUnixSeconds, so its input must be Unix seconds.
        /// </summary>
        public static int GetTimeDiffSec(long timestamp1, long timestamp2)
            => (int) (timestamp2 - timestamp1);

        public static int GetTimeDiffSec(long timestamp) => GetTimeDiffSec(timestamp, NowInUnixSeconds());

        /// <summary>
        /// The lower bound is tested first, so if minTime exceeds maxTime, a value below minTime
        /// returns minTime and any other value above maxTime returns maxTime.
        /// </summary>
        public static Time Clamp(Time time, Time minTime, Time maxTime)
        {
            if (time < minTime)
            {
                return minTime;
            }
            if (time > maxTime)
            {
                return maxTime;
            }
            return time;
        }
        public static TimeLong Clamp(TimeLong time, TimeLong minTime, TimeLong maxTime)
        {
            if (time < minTime)
            {
                return minTime;
            }
            if (time > maxTime)
            {
                return maxTime;
            }
            return time;
        }

        /// <summary>
        /// Compares by seconds and builds a new Time from the winning seconds value rather than
        /// returning either argument.
        /// </summary>
        public static Time Min(Time time1, Time time2)
            => new Time(Mathf.Min(time1.GetSeconds(), time2.GetSeconds()));

        public static Time Max(Time time1, Time time2)
            => new Time(Mathf.Max(time1.GetSeconds(), time2.GetSeconds()));

        public static Time Min(Time time1, float time2)
            => new Time(Mathf.Min(time1.GetSeconds(), time2));

        public static Time Max(Time time1, float time2)
            => new Time(Mathf.Max(time1.GetSeconds(), time2));

        /// <summary>
        /// Equality within EPS seconds; NotEqual is its exact complement.
        /// </summary>
        public static bool AreEqual(Time time1, Time time2)
            => Mathf.Abs(time1.GetSeconds() - time2.GetSeconds()) <= EPS;

        public static bool NotEqual(Time time1, Time time2)
            => Mathf.Abs(time1.GetSeconds() - time2.GetSeconds()) > EPS;

        /// <summary>
        /// Expects a Unix millisecond timestamp; a timestamp in the future gives a negative
        /// difference, which falls through to "just now".
        /// </summary>
        public static string GetTimeAgo(long time_value)
            => ConvertMillisecondsToTimePassed(NowInUnixMilliseconds() - time_value);

        /// <summary>
        /// Arms run from the largest unit down, and within each unit the band from one to just
        /// under two units gives the singular phrase before the plural arm divides. For example,
        /// 5000 s reaches the hour arms and gives "an hour ago", while 7200 s gives "2 hours ago".
        /// Here a year is 31556952 s and a month 2629746 s; anything under 60 s, negatives
        /// included, is "just now".
        /// </summary>
        public static string ConvertSecondsToTimePassed(int totalSeconds) =>
            totalSeconds switch
            {
                var ts when ts >= 31556952 && ts < 2 * 31556952 => "a year ago",
                var ts when ts >= 31556952 => $"{ts / 31556952} years ago",
                var ts when ts >= 2629746 && ts < 2 * 2629746 => "a month ago",
                var ts when ts >= 2629746 => $"{ts / 2629746} months ago",
                var ts when ts >= 86400 && ts < 2 * 86400 => "a day ago",
                var ts when ts >= 86400 => $"{ts / 86400} days ago",
                var ts when ts >= 3600 && ts < 2 * 3600 => "an hour ago",
                var ts when ts >= 3600 => $"{ts / 3600} hours ago",
                var ts when ts >= 60 && ts < 2 * 60 => "a minute ago",
                var ts when ts >= 60 => $"{ts / 60} minutes ago",

                _ => "just now"
            };

        /// <summary>
        /// Extension on long with the same buckets as the seconds version, scaled by 1000; the year
        /// and month constants exceed int range, so their arithmetic is done in long.
        /// </summary>
        public static string ConvertMillisecondsToTimePassed(this long totalMilliseconds) =>
            totalMilliseconds switch
            {
                var ts when ts >= 31556952000 && ts < 2 * 31556952000 => "a year ago",
                var ts when ts >= 31556952000 => $"{ts / 31556952000} years ago",
                var ts when ts >= 2629746000 && ts < 2 * 2629746000L => "a month ago",
                var ts when ts >= 2629746000 => $"{ts / 2629746000} months ago",
                var ts when ts >= 86400000 && ts < 2 * 86400000 => "a day ago",
                var ts when ts >= 86400000 => $"{ts / 86400000} days ago",
                var ts when ts >= 3600000 && ts < 2 * 3600000 => "an hour ago",
                var ts when ts >= 3600000 => $"{ts / 3600000} hours ago",
                var ts when ts >= 60000 && ts < 2 * 60000 => "a minute ago",
                var ts when ts >= 60000 => $"{ts / 60000} minutes ago",

                _ => "just now"
            };

        /// <summary>
        /// Shows only the largest unit whose total reaches 1, using that unit's component rather
        /// than the total, so 90 minutes gives "1 hour" and the half hour is dropped. Any negative
        /// span takes the seconds branch. The checks that follow only turn an exact "1
        /// &lt;unit&gt;s" into the singular.
        /// </summary>
        public static string ToReadableFormat(this TimeSpan span)
        {
            string formatted;

            if (span.TotalMinutes < 1)
                formatted = span.Seconds.ToString() + " seconds";
            else if (span.TotalHours < 1)
                formatted = span.Minutes.ToString() + " minutes";
            else if (span.TotalDays < 1)
                formatted = span.Hours.ToString() + " hours";
            else
                formatted = span.Days.ToString() + " days";

            if (formatted == "1 seconds")
                formatted = formatted.Replace("1 seconds", "1 second");

            if (formatted == "1 minutes")
                formatted = formatted.Replace("1 minutes", "1 minute");

            if (formatted == "1 hours")
                formatted = formatted.Replace("1 hours", "1 hour");

            if (formatted.StartsWith("1 days"))
                formatted = formatted.Replace("1 days", "1 day");

            return formatted;
        }

        /// <summary>
        /// DateTime subtraction works on ticks and ignores Kind, so the input is read as if it were
        /// UTC; the cast drops fractional seconds toward zero.
        /// </summary>
        public static long ToUnixTimeSeconds(this DateTime date)
       => (long)(date - new DateTime(1970, 1, 1, 0, 0, 0, DateTimeKind.Utc)).TotalSeconds;


        /// <summary>
        /// The result has Kind Utc; negative inputs give times before the epoch.
        /// </summary>
        public static DateTime UnixTimeInSecondsToDateTime(long secondsUnixTime)
       => new DateTime(1970, 1, 1, 0, 0, 0, DateTimeKind.Utc).AddSeconds(secondsUnixTime);

        public static DateTime UnixTimeInMillisecondsToDateTime(long millisecondsUnixTime)
        => new DateTime(1970, 1, 1, 0, 0, 0, DateTimeKind.Utc).AddMilliseconds(millisecondsUnixTime);
    }
}
