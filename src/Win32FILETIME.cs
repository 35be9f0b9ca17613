/*
 * Holds a Windows FILETIME as two 32-bit halves and joins them into a UTC DateTime.
 */
using System;

namespace Core
{
    public struct Win32FILETIME
    {
        public UInt32 DateTimeLow;
        public UInt32 DateTimeHigh;

        private DateTime ToDateTime()
        {
            return DateTime.FromFileTimeUtc((long)DateTimeHigh << 32 | DateTimeLow);
        }
    }
}
