/*
 * Reads a job's persisted settings: which script and template to use, which servers, roles and
 * environments to target, run flags, a cron schedule, arguments and variables. CreateFromJob
 * deserializes the XML stored on a job row. During that step the explicit handler turns older
 * stored values into current ones: a legacy schedule object becomes a seven-field cron string, and
 * hex-encoded legacy variables are added to Variables. The nested Schedule type mirrors that older
 * schedule format. Using the ScheduleDay bit mask, it can list run times in UTC, decide whether a
 * run is due and describe itself.
 */
using System.Text;
using Privobex.Documentation;
using Privobex.Otter.Rafts;
using Privobex.Serialization;

namespace Privobex.Otter.Jobs
{
    /// <summary>
    /// Persisted job settings. The persistence layer passes the map of missing properties to the
    /// explicit handler below, which fills CronSchedule and Variables from legacy entries.
    /// </summary>
    public sealed class JobConfiguration : IMissingPersistentPropertyHandler
    {
        /// <summary>
        /// Both persistence and JSON go through RaftItemIdSerializer; TemplateId below is handled
        /// the same way.
        /// </summary>
        [Persistent(CustomSerializer = typeof(RaftItemIdSerializer))]
        [Newtonsoft.Json.JsonConverter(typeof(RaftItemIdSerializer))]
        public RaftItemId ScriptId { get; set; }
        [Persistent]
        public JobType JobType { get; set; }
        [Persistent]
        public JobServerTargeting ServerTargeting { get; set; }
        /// <summary>
        /// The target name lists start empty rather than null.
        /// </summary>
        [Persistent]
        public IList<string> ServerNames { get; set; } = new List<string>();
        [Persistent]
        public IList<string> ServerRoleNames { get; set; } = new List<string>();
        [Persistent]
        public IList<string> EnvironmentNames { get; set; } = new List<string>();
        [Persistent(CustomSerializer = typeof(RaftItemIdSerializer))]
        [Newtonsoft.Json.JsonConverter(typeof(RaftItemIdSerializer))]
        public RaftItemId TemplateId { get; set; }
        [Persistent]
        public bool Simulation { get; set; }
        [Persistent]
        public bool Async { get; set; }
        [Persistent]
        public string CronSchedule { get; set; }
        [Persistent]
        public string Arguments { get; set; }
        /// <summary>
        /// Starts empty because the legacy import below adds entries to it with Add.
        /// </summary>
        [Persistent(CustomSerializer = typeof(VariablesSerializer))]
        public Dictionary<string, string> Variables { get; set; } = new Dictionary<string, string>();

        /// <summary>
        /// Throws when the job row has no stored configuration; otherwise it deserializes the
        /// stored XML, which may run the legacy handler below.
        /// </summary>
        public static JobConfiguration CreateFromJob(Data.Tables.Jobs_Extended job)
        {
            if (job.Job_Configuration == null)
                throw new InvalidOperationException("Job configuration is missing; edit job and save it again.");

            return Persistence.DeserializeFromPersistedObjectXml<JobConfiguration>(job.Job_Configuration, true);
        }

        void IMissingPersistentPropertyHandler.OnDeserializedMissingProperties(IReadOnlyDictionary<string, string> missingProperties)
        {
            // A legacy schedule is an XML wrapper whose first child element is a persisted
            // Schedule; it is deserialized, cast and converted to a cron string.
            if (missingProperties.TryGetValue("LegacySchedule", out var legacySchedule))
            {
                var schedule = (Schedule)Persistence.DeserializeFromPersistedObjectXml(
                    System.Xml.Linq.XElement.Parse(legacySchedule).Elements().FirstOrDefault().ToString()
                );
                this.CronSchedule = schedule.ToCronExpression();
            }

            // Each child element supplies a Name attribute and a hex-encoded Value attribute.
            if (missingProperties.TryGetValue("LegacyVariables", out var legacyVariables))
            {
                foreach (var v in System.Xml.Linq.XElement.Parse(legacyVariables).Elements())
                {
                    var data = v.Attribute("Value")?.Value;
                    // Values that are missing or shorter than four characters are skipped, so at
                    // least one byte remains after the two-character prefix is dropped.
                    if (data == null || data.Length < 4)
                        continue;
                    // Drops the first two characters, then turns each pair of hex digits into one
                    // byte; for example, 6 characters leave 4 hex digits, giving 2 bytes that are
                    // decoded as UTF-8.
                    data = data[2..];
                    var decodedData = new byte[data.Length / 2];
                    for (int i = 0; i < data.Length; i += 2)
                        decodedData[i / 2] = Convert.ToByte(data.Substring(i, 2), 16);

                    // Dictionary.Add throws if a name appears twice or is already present.
                    this.Variables.Add(v.Attribute("Name").Value, PrivobexLib.UTF8Encoding.GetString(decodedData));
                }
            }
        }

        /// <summary>
        /// A time of day, an optional duration and repeat interval, and a ScheduleDay mask, from
        /// which it builds cron strings, enumerates UTC run times, decides whether a run is due and
        /// builds a readable description.
        /// </summary>
        [PersistFrom("Privobex.Otter.Schedules.Schedule,OtterCoreEx")]
        private sealed class Schedule : IMissingPersistentPropertyHandler
        {
            /// <summary>
            /// Day of month is always "?", and month and year are "*". The day-of-week field lists
            /// the set days from Sunday to Saturday unless the mask is empty or All. Example:
            /// 08:30:00 with a 15-minute interval on Monday and Friday gives "0/0 30/15 8/0 ? *
            /// MON,FRI *".
            /// </summary>
            public string ToCronExpression()
            {
                var dayOfMonth = "?";
                var month = "*";
                var days = "*";
                var year = "*";

                if (this.DaysOfWeek != ScheduleDay.All && this.DaysOfWeek != 0)
                {
                    var daysArray = new List<string>();
                    if (this.DaysOfWeek.HasFlag(ScheduleDay.Sunday)) daysArray.Add("SUN");
                    if (this.DaysOfWeek.HasFlag(ScheduleDay.Monday)) daysArray.Add("MON");
                    if (this.DaysOfWeek.HasFlag(ScheduleDay.Tuesday)) daysArray.Add("TUE");
                    if (this.DaysOfWeek.HasFlag(ScheduleDay.Wednesday)) daysArray.Add("WED");
                    if (this.DaysOfWeek.HasFlag(ScheduleDay.Thursday)) daysArray.Add("THU");
                    if (this.DaysOfWeek.HasFlag(ScheduleDay.Friday)) daysArray.Add("FRI");
                    if (this.DaysOfWeek.HasFlag(ScheduleDay.Saturday)) daysArray.Add("SAT");
                    days = string.Join(",", daysArray);
                }

                string hours, minutes, seconds;

                // Each field becomes start/step, using the interval's own component as the step; a
                // 90-minute interval gives an hours step of 1 and a minutes step of 30.
                if (this.HasInterval)
                {
                    hours = $"{this.TimeOfDay.Hours}/{this.Interval.Value.Hours}";
                    minutes = $"{this.TimeOfDay.Minutes}/{this.Interval.Value.Minutes}";
                    seconds = $"{this.TimeOfDay.Seconds}/{this.Interval.Value.Seconds}";
                }
                else
                {
                    hours = this.TimeOfDay.Hours.ToString();
                    minutes = this.TimeOfDay.Minutes.ToString();
                    seconds = this.TimeOfDay.Seconds.ToString();
                }

                // The output has seven fields: seconds, minutes, hours, day of month, month,
                // day of week and year.
                return $"{seconds} {minutes} {hours} {dayOfMonth} {month} {days} {year}";
            }

            /// <summary>
            /// Added to each local date in getOnceDailyTimes to give that day's first run.
            /// </summary>
            [Persistent]
            public TimeSpan TimeOfDay { get; set; }
            [Persistent]
            public TimeSpan? Duration { get; set; }
            [Persistent]
            public TimeSpan? Interval { get; set; }
            [Persistent]
            public ScheduleDay DaysOfWeek { get; set; }

            /// <summary>
            /// An empty mask counts as every day when times are enumerated.
            /// </summary>
            private ScheduleDay SafeDayOfWeekMask => this.DaysOfWeek == ScheduleDay.None ? ScheduleDay.All : this.DaysOfWeek;
            /// <summary>
            /// A null interval gives false, because the lifted comparison with null is false.
            /// </summary>
            private bool HasInterval => this.Interval >= new TimeSpan(hours: 0, minutes: 1, seconds: 0);

            /// <summary>
            /// Caps the otherwise endless sequence at 1000 times.
            /// </summary>
            public IEnumerable<DateTime> GetNextTimes(DateTimeOffset startingFrom)
            {
                return this.GetNextTimes(startingFrom, 1000);
            }
            public IEnumerable<DateTime> GetNextTimes(DateTimeOffset startingFrom, int count)
            {
                if (count <= 0)
                    return Enumerable.Empty<DateTime>();

                // Starts one local day earlier so that a window which began the previous day and
                // runs past startingFrom still contributes its later times; the Where below drops
                // everything not after startingFrom.
                var startingLocalDate = startingFrom.LocalDateTime.AddDays(-1);

                var onceDailyTimes = getOnceDailyTimes(startingLocalDate);

                // Intervals under one minute become zero, which means one run per scheduled day.
                TimeSpan interval = this.Interval ?? TimeSpan.Zero;
                if (interval < new TimeSpan(hours: 0, minutes: 1, seconds: 0))
                    interval = TimeSpan.Zero;

                // No duration means a 24-hour window; one minute or less is raised to exactly one
                // minute, so each window yields at least its start time.
                TimeSpan duration = this.Duration ?? new TimeSpan(hours: 24, minutes: 0, seconds: 0);
                if (duration <= new TimeSpan(hours: 0, minutes: 1, seconds: 0))
                    duration = new TimeSpan(hours: 0, minutes: 1, seconds: 0);

                var enumeration = onceDailyTimes;

                // Each daily start expands into start, start plus interval, and so on while the
                // offset stays below duration; for example, 09:00 with 20 minutes over one hour
                // gives 09:00, 09:20 and 09:40.
                if (interval != TimeSpan.Zero)
                {
                    enumeration = onceDailyTimes.SelectMany(
                        d => this.GetDailyIntervals(d, interval, duration)
                        );
                }

                // The times are UTC and are compared with startingFrom in UTC; Take bounds the
                // endless sequence of days.
                return enumeration.Where(t => t > startingFrom.UtcDateTime).Take(count);
            }
            /// <summary>
            /// Returns the first scheduled time after the current moment.
            /// </summary>
            public DateTime GetNextRunTime()
            {
                return this.GetNextTimes(DateTimeOffset.UtcNow).First();
            }
            /// <summary>
            /// A missing last run is placed eight days before today's local midnight, so both
            /// elapsed-time checks below pass; enumeration starts from yesterday's local midnight,
            /// which GetNextTimes moves back one more day.
            /// </summary>
            public bool ShouldRun(DateTimeOffset? lastRun)
            {
                var nowUtc = DateTime.UtcNow;
                var yesterdayUtc = DateTime.UtcNow.ToLocalTime().Date.AddDays(-1).ToUniversalTime();
                var lastRun1 = lastRun ?? yesterdayUtc.AddDays(-7);

                // Without an interval, a run is due when a scheduled time fell within the last
                // hour and at least 24 hours have passed since the last run; the loop stops at the
                // first time later than now.
                if (!this.HasInterval)
                {
                    foreach (var time in this.GetNextTimes(new DateTimeOffset(yesterdayUtc, TimeSpan.Zero)))
                    {
                        if (time > nowUtc)
                            break;
                        if (nowUtc - time < new TimeSpan(1, 0, 0) && nowUtc - lastRun1 >= new TimeSpan(24, 0, 0))
                            return true;
                    }
                }
                else
                {
                    // With an interval, any scheduled time at or before now is enough, provided a
                    // full interval has passed since the last run.
                    foreach (var time in this.GetNextTimes(new DateTimeOffset(yesterdayUtc, TimeSpan.Zero)))
                    {
                        if (time > nowUtc)
                            break;
                        if (nowUtc - lastRun1 >= this.Interval.Value)
                            return true;
                    }
                }
                return false;
            }
            /// <summary>
            /// Builds the start time, then the day list or "every day", then an optional end time
            /// and interval.
            /// </summary>
            public RichDescription GetDescription()
            {
                var desc = new RichDescription();

                var startTime = DateTime.Today + this.TimeOfDay;

                desc.AppendContent(new Hilite(startTime.ToShortTimeString()));

                var days = EnumerateScheduleDays(this.DaysOfWeek).ToList();
                // Only an empty mask gives "every day"; All lists all seven day names.
                if (days.Count == 0)
                    desc.AppendContent(" every day ");
                else
                    desc.AppendContent(" on ", new ListHilite(days), " ");

                if (this.Duration != null)
                {
                    var endTime = startTime + this.Duration.Value;
                    desc.AppendContent("until ");
                    desc.AppendContent(new Hilite(endTime.ToShortTimeString()));
                    // An end earlier in the day than the start means the window crosses midnight;
                    // for example, 22:00 plus 4 hours ends at 02:00.
                    if (endTime.TimeOfDay < startTime.TimeOfDay)
                        desc.AppendContent(" the following day ");
                }

                if (this.Interval != null)
                    desc.AppendContent(" every ", new Hilite(FormatInterval(this.Interval.Value)));

                return desc;
            }

            /// <summary>
            /// Whole hours come from TotalHours, so days roll into hours, and seconds are ignored.
            /// Examples: 90 minutes gives "1h 30m", 2 hours gives "2h", 45 minutes gives "45m", and
            /// 30 seconds gives "".
            /// </summary>
            public static string FormatInterval(TimeSpan t)
            {
                var hours = (int)t.TotalHours;
                var minutes = t.Minutes;
                if (hours <= 0 && minutes <= 0)
                    return string.Empty;

                var h = hours.ToString() + "h";
                var m = minutes.ToString() + "m";

                if (hours == 0)
                    return m;
                else if (minutes == 0)
                    return h;
                else
                    return h + " " + m;
            }
            /// <summary>
            /// Null or empty input returns null instead of deserializing.
            /// </summary>
            public static Schedule TryGetSchedule(string scheduleConfiguration)
            {
                if (string.IsNullOrEmpty(scheduleConfiguration))
                    return null;

                return Persistence.DeserializeFromPersistedObjectXml<Schedule>(scheduleConfiguration, true);
            }

            /// <summary>
            /// An endless sequence with one UTC time per matching local day, starting at the given
            /// date's midnight; callers must bound it.
            /// </summary>
            private IEnumerable<DateTime> getOnceDailyTimes(DateTime localStartingDate)
            {
                var current = localStartingDate.Date;

                while (true)
                {
                    // Bit n of the mask matches DayOfWeek value n, so Wednesday (3) tests 1 << 3,
                    // which is the Wednesday flag.
                    if (((this.SafeDayOfWeekMask) & (ScheduleDay)(1 << ((int)current.DayOfWeek))) != 0)
                    {
                        var nextTimelocal = current.Date + this.TimeOfDay;

                        // Local times that do not exist, such as those inside a daylight-saving
                        // gap, are skipped instead of converted.
                        if (!TimeZoneInfo.Local.IsInvalidTime(nextTimelocal))
                        {
                            var nextTime = nextTimelocal.ToUniversalTime();

                            yield return nextTime;
                        }
                    }

                    current = current.Date.AddDays(1);
                }
            }
            private IEnumerable<DateTime> GetDailyIntervals(DateTime startTime, TimeSpan interval, TimeSpan duration)
            {
                foreach (var offset in this.GetIntervals(interval, duration))
                {
                    var next = startTime + offset;

                    yield return next;
                }
            }
            /// <summary>
            /// Yields offsets 0, interval, twice the interval and so on, strictly below duration;
            /// intervals under one minute yield nothing.
            /// </summary>
            private IEnumerable<TimeSpan> GetIntervals(TimeSpan interval, TimeSpan duration)
            {
                if (interval < new TimeSpan(0, 1, 0))
                    yield break;

                TimeSpan current = TimeSpan.Zero;

                while (current < duration)
                {
                    yield return current;
                    current += interval;
                }
            }
            /// <summary>
            /// Checks bits 0 to 6 and yields each set flag's name, Sunday first; null yields
            /// nothing.
            /// </summary>
            private static IEnumerable<string> EnumerateScheduleDays(ScheduleDay? days)
            {
                if (days == null)
                    yield break;

                var mask = days.Value;
                for (int i = 0; i < 7; i++)
                {
                    var day = mask & (ScheduleDay)(1 << i);
                    if (day != 0)
                        yield return day.ToString();
                }
            }

            /// <summary>
            /// Copies an older StartTimeUtc value into TimeOfDay when it is present and parses; a
            /// missing key gives null, which TryParse rejects.
            /// </summary>
            void IMissingPersistentPropertyHandler.OnDeserializedMissingProperties(IReadOnlyDictionary<string, string> missingProperties)
            {
                if (TimeSpan.TryParse(missingProperties.GetValueOrDefault("StartTimeUtc"), out var timeOfDay))
                    this.TimeOfDay = timeOfDay;
            }
        }
        /// <summary>
        /// Flag bits follow DayOfWeek order with Sunday lowest, so a bit's index equals the
        /// DayOfWeek value; All sets all seven bits.
        /// </summary>
        [Flags]
        private enum ScheduleDay
        {
            None = 0,
            Sunday = 0b0000001,
            Monday = 0b0000010,
            Tuesday = 0b0000100,
            Wednesday = 0b0001000,
            Thursday = 0b0010000,
            Friday = 0b0100000,
            Saturday = 0b1000000,
            All = 0b1111111
        }
    }
}
