using System;
using System.Text;

namespace Privobex.Otter.WebApplication.Security
{
    /// <summary>
    /// Represents a task scoped to an application/environment.
    /// </summary>
    [Serializable]
    public sealed class ScopedTask : IEquatable<ScopedTask>
    {
        /// <summary>
        /// Absent scope parts are stored as 0, so 0 is never a valid id here: an explicit 0 and a
        /// null are indistinguishable.
        /// </summary>
        private SecuredTask securedTask;
        private int applicationGroupId;
        private int applicationId;
        private int environmentId;
        private int serverId;
        private int feedId;

        /// <summary>
        /// Initializes a new instance of the <see cref="ScopedTask"/> class.
        /// </summary>
        /// <param name="securedTask">Secured task.</param>
        /// <param name="applicationGroupId">Application group identifier.</param>
        /// <param name="applicationId">Application identifier.</param>
        /// <param name="environmentId">Environment identifier.</param>
        /// <param name="serverId">Server identifier.</param>
        public ScopedTask(SecuredTask securedTask, int? applicationGroupId = null, int? applicationId = null, int? environmentId = null, int? serverId = null, int? feedId = null)
        {
            this.securedTask = securedTask;
            // Null becomes 0; the matching properties turn 0 back into null.
            this.applicationGroupId = applicationGroupId ?? 0;
            this.applicationId = applicationId ?? 0;
            this.environmentId = environmentId ?? 0;
            this.serverId = serverId ?? 0;
            this.feedId = feedId ?? 0;
        }

        /// <summary>
        /// Gets the secured task.
        /// </summary>
        public SecuredTask Task => this.securedTask;
        /// <summary>
        /// Gets the application group identifier.
        /// </summary>
        public int? ApplicationGroupId => AH.NullIf(this.applicationGroupId, 0);
        /// <summary>
        /// Gets the application identifier.
        /// </summary>
        public int? ApplicationId => AH.NullIf(this.applicationId, 0);
        /// <summary>
        /// Gets the environment identifier.
        /// </summary>
        public int? EnvironmentId => AH.NullIf(this.environmentId, 0);
        /// <summary>
        /// Gets the server identifier.
        /// </summary>
        public int? ServerId => AH.NullIf(this.serverId, 0);

        public int? FeedId => AH.NullIf(this.feedId, 0);

        /// <summary>
        /// Serves as a hash function for a particular type. 
        /// </summary>
        /// <returns>A hash code for the current <see cref="T:System.Object"></see>.</returns>
        public override int GetHashCode()
        {
            // Hash packs the task and three ids into 8-bit lanes. Ids of 256 or more and a task
            // value of 128 or more overlap other lanes or the sign bit, and group and feed are
            // ignored, so collisions happen but stay consistent with Equals. For example, app 1
            // and env 0 hash the same as app 0 and env 256.
            return ((int)this.securedTask << 24) | (this.applicationId << 16) | (this.environmentId << 8) | this.serverId;
        }
        /// <summary>
        /// Indicates whether the current object is equal to another object of the same type.
        /// </summary>
        /// <returns>
        /// true if the current object is equal to the <paramref name="other"/> parameter; otherwise, false.
        /// </returns>
        /// <param name="other">An object to compare with this object.</param>
        public bool Equals(ScopedTask other)
        {
            // Equality compares every scope part, including group and feed, which the hash leaves
            // out.
            return !ReferenceEquals(other, null)
                && this.securedTask == other.securedTask
                && this.applicationId == other.applicationId
                && this.environmentId == other.environmentId
                && this.applicationGroupId == other.applicationGroupId
                && this.serverId == other.serverId
                && this.feedId == other.feedId;
        }
        /// <summary>
        /// Determines whether the specified <see cref="object"/> is equal to the current <see cref="object"/>.
        /// </summary>
        /// <returns>
        /// true if the specified object  is equal to the current object; otherwise, false.
        /// </returns>
        /// <param name="obj">The object to compare with the current object. </param>
        public override bool Equals(object obj)
        {
            // A non-ScopedTask or null becomes null here and compares unequal.
            return this.Equals(obj as ScopedTask);
        }
        /// <summary>
        /// Returns a <see cref="String"/> that represents the current <see cref="object"/>.
        /// </summary>
        /// <returns>A <see cref="String"/> that represents the current <see cref="object"/>.</returns>
        public override string ToString()
        {
            // Builds a format such as "TaskName G3 A5 E2", omitting unset parts in a fixed G, A,
            // E, S, F order. Negative ids are also omitted, because only values above 0 are
            // printed.
            var sb = new StringBuilder(this.securedTask.ToString(), 50);

            if (this.applicationGroupId > 0)
                sb.AppendFormat(" G{0}", this.applicationGroupId);

            if (this.applicationId > 0)
                sb.AppendFormat(" A{0}", this.applicationId);

            if (this.environmentId > 0)
                sb.AppendFormat(" E{0}", this.environmentId);

            if (this.serverId > 0)
                sb.AppendFormat(" S{0}", this.serverId);

            if (this.feedId > 0)
                sb.AppendFormat(" F{0}", this.feedId);

            return sb.ToString();
        }
    }
}
