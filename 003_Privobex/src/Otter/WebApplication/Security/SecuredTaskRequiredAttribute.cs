using System;

namespace Privobex.Otter.WebApplication.Security
{
    /// <summary>
    /// Allows a page or web method to declare that it requires a specific <see cref="SecuredTask"/>.
    /// </summary>
    [AttributeUsage(AttributeTargets.Class | AttributeTargets.Method, AllowMultiple = true, Inherited = false)]
    internal sealed class SecuredTaskRequiredAttribute : Attribute
    {
        /// <summary>
        /// AllowMultiple is true, so a page or method can list several required tasks by repeating
        /// the attribute.
        /// </summary>
        public SecuredTaskRequiredAttribute(SecuredTask task)
        {
            this.Task = task;
        }

        public SecuredTask Task { get; }
    }
}
