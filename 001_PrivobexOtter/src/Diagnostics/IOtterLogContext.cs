using System;
using Privobex.Diagnostics;

namespace Privobex.Otter.Diagnostics
{
    /// <summary>
    /// Special marker interface for log context used by <see cref="DatabaseMessenger"/>.
    /// </summary>
    public interface IOtterLogContext
    {
        /// <summary>
        /// Targets of the log context; each is null when not applicable.
        /// </summary>
        Boolean ShowHeaderNotification { get; }

        Int32? ServerId { get; }
        Int32? ServerRoleId { get; }
        Int32? EnvironmentId { get; }
        Int32? JobId { get;  }
    }
}
