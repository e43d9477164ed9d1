using System;

namespace CALBEREL.Atlas.CallCenter
{
    /// <summary>
    /// Extension helpers for DateTime values.
    /// </summary>
    internal static class DateTimeExtensions
    {
        //*****************************************************************************
        /// <summary>
        /// Truncates the value of a <see cref="DateTime"/> up to a given resolution
        /// </summary>
        /// <param name="a_dateTime">The DateTime value</param>
        /// <param name="a_resolution">The resolution to truncate to</param>
        public static DateTime Truncate(this DateTime a_dateTime, Int64 a_resolution)
        {
            return new DateTime(a_dateTime.Ticks - (a_dateTime.Ticks % a_resolution), a_dateTime.Kind);
        }
    }
}
