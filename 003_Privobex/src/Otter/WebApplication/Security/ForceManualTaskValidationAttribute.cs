using System;

namespace Privobex.Security
{
    /// <summary>
    /// Indicates the method should always have manual validation for a task request.
    /// </summary>
    [AttributeUsage(AttributeTargets.Method, AllowMultiple = false, Inherited = false)]
    public sealed class ForceManualTaskValidationAttribute : Attribute
    {
        /// <summary>
        /// Constructs a new <see cref="ForceManualTaskValidationAttribute"/>.
        /// </summary>
        public ForceManualTaskValidationAttribute() { }
    }
}
