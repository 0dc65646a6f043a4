/*
 * Reads a Docker container's persisted details and turns them into a coarse state plus display
 * text such as "up 5 hrs". Create deserializes a container row's stored configuration. FormatState
 * then picks a state from the Running, Paused, Restarting and Dead flags and the parsed start and
 * finish times, measuring ages against the caller's collection date. FormatTimeSpan rounds each
 * age to a single unit.
 */
using System;
using static Privobex.Otter.Data.Tables;
using Privobex.Serialization;

namespace Privobex.Otter.Extensibility.Configurations
{
    public sealed class DockerContainerConfiguration
    {
        public enum SimpleState
        {
            Running,
            Paused,
            Restarting,
            Dead,
            Created,
            Exited,
            /// <summary>
            /// The names the container list colours states by: a created container is starting, a
            /// paused one stopping, a dead one in error and an exited one stopped.
            /// </summary>
            Starting = Created,
            Stopping = Paused,
            Error = Dead,
            Stopped = Exited
        }

        [Persistent]
        public string CreatedDate { get; set; }
        [Persistent]
        public string Driver { get; set; }
        [Persistent]
        public string Platform { get; set; }
        [Persistent]
        public int RestartCount { get; set; }
        [Persistent]
        public string[] ExposedPorts { get; set; }
        [Persistent]
        public string[] Environment { get; set; }
        [Persistent]
        public bool Running { get; set; }
        [Persistent]
        public bool Paused { get; set; }
        [Persistent]
        public bool Restarting { get; set; }
        [Persistent]
        public bool Dead { get; set; }
        [Persistent]
        public int ExitCode { get; set; }
        [Persistent]
        public string Error { get; set; }
        [Persistent]
        public string StartedAt { get; set; }
        [Persistent]
        public string FinishedAt { get; set; }

        /// <summary>
        /// Any failure, including a null row or malformed XML, is swallowed and yields null, so
        /// callers must check the result before using it.
        /// </summary>
        public static DockerContainerConfiguration Create(ServerContainers_Extended c)
        {
            try
            {
                return Persistence.DeserializeFromPersistedObjectXml<DockerContainerConfiguration>(c.ContainerDetails_Configuration, false);
            }
            catch
            {
                return null;
            }
        }
        public (SimpleState state, string formattedState) FormatState(DateTime collectionDate)
        {
            // A missing or unparsable time leaves the default DateTime, which the Created branch
            // below relies on to recognise a container that was never started.
            DateTime.TryParse(this.StartedAt, out var startTime);
            DateTime.TryParse(this.FinishedAt, out var endTime);
            // Running is checked first, so a container flagged both running and paused reports
            // Paused. Restarting counts its age from the last finish time rather than the start
            // time.
            if (this.Running)
            {
                if (this.Paused)
                {
                    return (SimpleState.Paused, $"up {FormatTimeSpan(collectionDate.Subtract(startTime))} (paused)");
                }
                else if (this.Restarting)
                {
                    return (SimpleState.Restarting, $"restarting {FormatTimeSpan(collectionDate.Subtract(endTime))} ago");
                }
                else
                {
                    return (SimpleState.Running, $"up {FormatTimeSpan(collectionDate.Subtract(startTime))}");
                }
            }
            else if (this.Dead)
            {
                return (SimpleState.Dead, "dead");
            }
            else if (startTime == default)
            {
                return (SimpleState.Created, "created");
            }
            else
            {
                return (SimpleState.Exited, $"exited {FormatTimeSpan(collectionDate.Subtract(endTime))} ago");
            }
        }

        private static string FormatTimeSpan(TimeSpan time)
        {
            // Zero and negative spans, such as a start time later than the collection date, also
            // report "1 sec".
            if (time <= new TimeSpan(0, 0, 1))
                return "1 sec";

            if (time <= new TimeSpan(0, 1, 0))
                return $"{time.Seconds} sec";

            if (time <= new TimeSpan(1, 0, 0))
                return $"{time.Minutes} min";

            // Every span between one and two hours reads "1 hr"; for example, 90 minutes gives "1
            // hr", while 5 hours 30 minutes falls to the next bucket and gives "5 hrs".
            if (time <= new TimeSpan(2, 0, 0))
                return $"1 hr";

            if (time <= new TimeSpan(1, 0, 0, 0))
                return $"{time.Hours} hrs";

            if (time <= new TimeSpan(2, 0, 0, 0))
                return $"1 day";

            // Whole days are truncated, so 3 days 17 hours reports "3 days".
            return $"{(int)time.TotalDays} days";
        }
    }
}
