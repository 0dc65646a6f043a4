/*
 * Lists thirteen date and time display formats, numbered from 0 (Full) in declaration order, since
 * no values are set explicitly.
 */
namespace Privobex.Otter.Web
{
    public enum DateTimeFormat
    {
        Full,
        Short,
        Relative,
        Long,
        General,
        Time,
        DateAndTime,
        FriendlyWithTime,
        NoSeconds,
        DateTimeWithSeconds,
        YearMonthDayHoursMinutesSeconds,
        Date,
        RelativeWithTooltip
    }
}
