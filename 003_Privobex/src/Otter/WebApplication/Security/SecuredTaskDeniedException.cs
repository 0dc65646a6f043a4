/*
 * Reports that a user was refused a secured task, optionally naming the privilege that denied it.
 * The task, user name and privilege id are set by the constructors, and the message is built from
 * the task and user name. GetObjectData and the private serialization constructor store and read
 * the same three keys, so the fields survive a serialization round trip.
 */
using System;
using System.Runtime.Serialization;

namespace Privobex.Otter.WebApplication.Security
{
    [Serializable]
    internal sealed class SecuredTaskDeniedException : Exception
    {
        private int deniedPrivilegeId;

        /// <summary>
        /// Uses 0 as the privilege id, which DeniedPrivilegeId reports as no privilege.
        /// </summary>
        public SecuredTaskDeniedException(SecuredTask task, string userName)
            : this(task, userName, 0)
        {
        }
        public SecuredTaskDeniedException(SecuredTask task, string userName, int privilegeId)
        {
            this.SecuredTask = task;
            this.UserName = userName;
            // The sign is dropped, so -7 is stored as 7. Math.Abs throws OverflowException for
            // int.MinValue.
            this.deniedPrivilegeId = Math.Abs(privilegeId);
        }
        /// <summary>
        /// Reads the keys written by GetObjectData, so a rename in one place must be matched in the
        /// other.
        /// </summary>
        private SecuredTaskDeniedException(SerializationInfo info, StreamingContext context)
            : base(info, context)
        {
            this.SecuredTask = (SecuredTask)info.GetInt32("SecuredTask");
            this.UserName = info.GetString("UserName");
            this.deniedPrivilegeId = info.GetInt32("deniedPrivilegeId");
        }

        public SecuredTask SecuredTask { get; private set; }
        public string UserName { get; private set; }
        public int? DeniedPrivilegeId => AH.NullIf(this.deniedPrivilegeId, 0);
        public override string Message
        {
            get
            {
                // The privilege id is not part of the message.
                return string.Format("{0} is not permitted to perform the {1} task for the current scope.", this.UserName, this.SecuredTask);
            }
        }

        public override void GetObjectData(SerializationInfo info, StreamingContext context)
        {
            base.GetObjectData(info, context);
            info.AddValue("SecuredTask", (int)this.SecuredTask);
            info.AddValue("UserName", this.UserName);
            info.AddValue("deniedPrivilegeId", this.deniedPrivilegeId);
        }
    }
}
