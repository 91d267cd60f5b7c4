using System;

namespace Microsoft.Dynamics.ProjectService.Common.Extensions
{
    /// <summary>
    /// Time zone arithmetic on UTC instants.
    /// </summary>
    public static class DateTimeExtensions
    {
        /// <summary>
        /// The end (23:59:59 local) of the day that the given UTC instant falls on in the given
        /// time zone, as UTC. For example 2017-03-01T06:00Z in UTC-8 is 28 February 22:00 local,
        /// so the result is 28 February 23:59:59 local, 2017-03-01T07:59:59Z.
        /// </summary>
        public static DateTime GetLocalEndOfDayInUTC(this DateTime dateTime, TimeZoneInfo timeZoneInfo)
        {
            var local = TimeZoneInfo.ConvertTimeFromUtc(dateTime, timeZoneInfo);
            var localEndOfDay = DateTime.SpecifyKind(local.Date.AddDays(1).AddSeconds(-1), DateTimeKind.Unspecified);
            return TimeZoneInfo.ConvertTimeToUtc(localEndOfDay, timeZoneInfo);
        }
    }
}
