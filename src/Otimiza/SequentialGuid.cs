using System;

namespace Otimiza
{
    /// <summary>
    /// Guids that grow with time in SQL Server's uniqueidentifier order (its last six bytes
    /// compare first), so new keys land at the end of an index.
    /// </summary>
    public static class SequentialGuid
    {
        private static readonly object _lock = new object();
        private static long _last;

        public static Guid NewGuid()
        {
            long ticks;
            lock (_lock)
            {
                ticks = Math.Max(DateTime.UtcNow.Ticks, _last + 1);
                _last = ticks;
            }

            byte[] bytes = Guid.NewGuid().ToByteArray();
            byte[] time = BitConverter.GetBytes(ticks);
            if (BitConverter.IsLittleEndian)
                Array.Reverse(time);

            // bytes 10..15 hold the six low-order time bytes, most significant first.
            Array.Copy(time, 2, bytes, 10, 6);
            return new Guid(bytes);
        }
    }
}
