/*
 * Extension helpers on DayOfWeek: IsSet checks that every bit of the given flags is present in the
 * value, and Index returns the position of a value among the enum's values.
 */
using System;

namespace CALBEREL.Atlas.CallCenter
{
    internal static class DayOfWeekExtensions
    {
        internal static bool IsSet(this DayOfWeek a_dayOfWeek, DayOfWeek a_flags)
        {
            return (a_dayOfWeek & a_flags) == a_flags;
        }

        internal static int Index(this DayOfWeek a_dayOfWeek, DayOfWeek a_flags)
        {
            return Array.IndexOf(Enum.GetValues(typeof(DayOfWeek)), a_flags);
        }
    }
}
