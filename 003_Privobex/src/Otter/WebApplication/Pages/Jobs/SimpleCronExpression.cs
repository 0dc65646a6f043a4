namespace Privobex.Otter.WebApplication.Pages.Jobs;

using System.Text.RegularExpressions;
using Privobex.Otter.Extensibility.Operations;
using QRTZ = Quartz;

/// <summary>
/// Builds and parses Chron expressions that are used by jobs to provide a much simpler way to editing them than
/// through a UI.
/// </summary>
internal struct SimpleCronExpression
{
    /// <summary>
    /// Keys are the first three letters upper-cased (SUN..SAT), matching the day codes BuildWeekly
    /// writes, so parsing maps a cron day token back to the full English name.
    /// </summary>
    private static readonly Dictionary<string, string> dayCodes = ((string[])[
        "Sunday",
        "Monday",
        "Tuesday",
        "Wednesday",
        "Thursday",
        "Friday",
        "Saturday",
    ]).ToDictionary(k => k[..3].ToUpper(), k => k);

    private readonly string cronExpressionValue;
    private readonly bool isValid;
    private readonly SimpleCronExpressionType? scheduleType;
    private readonly int? dayOfMonth;
    private readonly IEnumerable<string> weekdays;
    private readonly TimeSpan? timeFromMidnight;

    /// <summary>
    /// Gets the expression string value as a QRTZ-compliant Chron expression.
    /// </summary>
    public readonly string CronExpressionValue => this.cronExpressionValue;

    /// <summary>
    /// Gets whether the expression is valid.
    /// </summary>
    public readonly bool IsValid => this.isValid;

    /// <summary>
    /// Gets the specific type of scheduling pattern (eg: Daily).
    /// </summary>
    public readonly SimpleCronExpressionType? ScheduleType => this.scheduleType;

    /// <summary>
    /// Gets the day of the month to occur (eg: 1 for the 1st, 2 for the 2nd, etc) when the ScheduleType is Monthly.
    /// </summary>
    public readonly int? DayOfMonth => this.dayOfMonth;

    /// <summary>
    /// Gets an enumerable of the weekdays for which the ScheduleType is Weekly.
    /// </summary>
    public readonly IEnumerable<string> Weekdays => this.weekdays;

    /// <summary>
    /// Gets a TimeSpan representing the time of the day to run as the time elapsed since midnight.
    /// </summary>
    public readonly TimeSpan? TimeFromMidnight => this.timeFromMidnight;

    /// <summary>
    /// Quartz field order is seconds, minutes, hours; only the time-of-day components are used, so
    /// days in the TimeSpan are dropped. Example: 1.02:30:15 gives "15 30 2".
    /// </summary>
    private static string cronTime(TimeSpan t) => $"{t.Seconds} {t.Minutes} {t.Hours}";

    /// <summary>
    /// Builds a new Daily schedule and the time of day at which to run.
    /// </summary>
    public static SimpleCronExpression BuildDaily(TimeSpan timeFromMidnight)
    {
        // Day-of-month is "?" and day-of-week "*", the exact shape the constructor recognises as
        // Daily.
        return new SimpleCronExpression(cronTime(timeFromMidnight) + " ? * * *");
    }

    /// <summary>
    /// Builds a new Weekly schedule, days of the week, and the time of the day at which to run.
    /// </summary>
    public static SimpleCronExpression BuildWeekly(TimeSpan timeFromMidnight, IEnumerable<DayOfWeek> daysofWeek)
    {
        // Produces tokens such as "MON,WED"; each must be a key in dayCodes for the constructor to
        // read the result back as Weekly.
        var days = string.Join(",", daysofWeek.Select(d => d.ToString().Substring(0, 3).ToUpper()));
        // An empty day list becomes "*", which the constructor does not treat as Weekly but as
        // Daily, since that branch accepts a lone "*" day-of-week.
        days = AH.CoalesceString(days, "*");
        var time = cronTime(timeFromMidnight);
        return new SimpleCronExpression(time + " ? * " + days + " *");
    }

    /// <summary>
    /// Builds a new Montly schedule, day of the month, and the time of day at which to run.
    /// </summary>
    public static SimpleCronExpression BuildMonthly(TimeSpan timeFromMidnight, int dayOfMon)
    {
        // Quartz requires "?" in exactly one of day-of-month and day-of-week; here day-of-month is
        // set, so day-of-week gets "?". Example: 09:00 on day 15 gives "0 0 9 15 * ? *".
        return new SimpleCronExpression(cronTime(timeFromMidnight) + " " + dayOfMon + " * ? *");
    }

    /// <summary>
    /// Constructs a SimpleCronExpression from the specified Chron expression string.
    /// </summary>
    /// <param name="chronExpression">The Chron expression string to parse</param>
    public SimpleCronExpression(string chronExpression)
    {
        this.cronExpressionValue = chronExpression;
        this.scheduleType = null;
        this.dayOfMonth = null;
        this.weekdays = [];
        this.timeFromMidnight = null;

        // Quartz parsing is the sole validity test; everything after only classifies an expression
        // already known to parse.
        this.isValid = !string.IsNullOrEmpty(chronExpression) && QRTZ::CronExpression.IsValidExpression(chronExpression);
        if (!this.IsValid)
            return;

        // Quartz accepts an optional seventh year field, so both 6 and 7 tokens are allowed; any
        // other count leaves scheduleType null while IsValid stays true.
        var exp = Regex.Split(chronExpression, @"\s+");
        if (exp.Length != 6 && exp.Length != 7)
            return;

        var second = AH.ParseInt(exp[0]);
        var minute = AH.ParseInt(exp[1]);
        var hour = AH.ParseInt(exp[2]);
        var dayOfMonth = exp[3];
        var month = exp[4];
        var daysOfWeek = exp[5].Split(',');
        var year = exp.Length == 7 ? exp[6] : "*";
        // Ranges, steps or lists in the time fields, or any restriction on month or year, cannot
        // be shown as a simple schedule and fall back to Custom.
        if (!hour.HasValue || !minute.HasValue || !second.HasValue || year != "*" || month != "*")
        {
            this.scheduleType = SimpleCronExpressionType.Custom;
            return;
        }

        if (AH.ParseInt(dayOfMonth) != null && daysOfWeek.Length == 1 && daysOfWeek[0] == "?")
        {
            //monthly
            this.scheduleType = SimpleCronExpressionType.Monthly;
            this.dayOfMonth = AH.ParseInt(dayOfMonth);
        }
        else if (daysOfWeek.All(v => dayCodes.ContainsKey(v)) && dayOfMonth == "?")
        {
            this.scheduleType = SimpleCronExpressionType.Weekly;
            // Stored as a set, so a repeated day in the expression is listed once.
            this.weekdays = daysOfWeek.Select(c => dayCodes[c]).ToHashSet();
        }
        else if (dayOfMonth == "?" && daysOfWeek.Length == 1 && daysOfWeek[0] == "*")
        {
            this.scheduleType = SimpleCronExpressionType.Daily;
        }
        else
        {
            this.scheduleType = SimpleCronExpressionType.Custom;
            return;
        }
        // Reached only for Monthly, Weekly and Daily; Custom returns earlier and keeps
        // timeFromMidnight null.
        this.timeFromMidnight = new TimeSpan(hour.Value, minute.Value, second.Value);
    }

    /// <summary>
    /// Gets English text about runtimes of the job, or a notice if invalid.
    /// </summary>
    /// <returns>Human readable text that represents the execution of the job.</returns>
    public string GetDescription()
    {
        if (!this.isValid)
            return "(invalid: " + this.cronExpressionValue + ")";

        // Uses today's local date only to format the time of day; with a null TimeFromMidnight it
        // formats DateTime.MinValue.
        var time = (DateTime.Today + this.TimeFromMidnight).GetValueOrDefault().ToShortTimeString();
        var days = string.Join(", ", this.Weekdays);
        // The leading space on each phrase suggests the text is appended after other wording.
        return this.scheduleType switch
        {
            SimpleCronExpressionType.Daily => $" daily at {time}",
            SimpleCronExpressionType.Weekly => $" weekly ({days}) at {time}",
            SimpleCronExpressionType.Monthly => $" monthly (day {this.DayOfMonth}) at {time}",
            SimpleCronExpressionType.Custom => " on a recurring basis (" + this.CronExpressionValue + ")",
            _ => $"(unknown: {this.ScheduleType})",
        };
    }

    /// <summary>
    /// Gets the UTC time of the next valid execution for this Chron expression.
    /// </summary>
    /// <returns>UTC time of the next scheduled execution, or null if the Chron expression is invalid or has no further execution.</returns>
    public DateTime? GetNextRunTime()
    {
        if (!this.IsValid)
            return null;

        var schedule = new QRTZ::CronExpression(this.CronExpressionValue);
        // The schedule is evaluated from the current UTC instant; a null result means no later
        // firing exists.
        var nextTime = schedule.GetNextValidTimeAfter(DateTime.UtcNow);
        return nextTime?.UtcDateTime;
    }
}
