/*
 * Writes a byte count in 1024-based units up to TB, and a duration as milliseconds, as seconds, or
 * as hours:minutes:seconds.
 */
using System;

namespace Otimiza
{
    /// <summary>
    /// Sizes and durations written for people to read.
    /// </summary>
    public static class UnitConverter
    {
        private static readonly string[] _byteUnits = { "B", "KB", "MB", "GB", "TB" };

        public static string FormatBytes(long bytes)
        {
            double value = bytes;
            int unit = 0;
            // The value is divided while its magnitude is at least 1024 and stops at TB, so 1536
            // gives "1.5 KB" and a negative count scales the same way.
            while (Math.Abs(value) >= 1024 && unit < _byteUnits.Length - 1)
            {
                value /= 1024;
                unit++;
            }
            // Below 1024 the original long is printed as it stands, as in "512 B".
            return unit == 0 ? string.Format("{0} {1}", bytes, _byteUnits[0]) : string.Format("{0:0.##} {1}", value, _byteUnits[unit]);
        }

        public static string FormatMilliseconds(double milliseconds)
        {
            if (milliseconds < 1000)
                return string.Format("{0:0.##} ms", milliseconds);
            if (milliseconds < 60000)
                return string.Format("{0:0.##} s", milliseconds / 1000);

            var time = TimeSpan.FromMilliseconds(milliseconds);
            // Hours are total hours and seconds keep their fraction, so 61500 ms gives "0:01:01.5"
            // and 90000000 ms gives "25:00:00".
            return string.Format("{0}:{1:00}:{2:00.###}", (int)time.TotalHours, time.Minutes, time.Seconds + time.Milliseconds / 1000.0);
        }
    }
}
