using Privobex.Extensibility;
using Privobex.Extensibility.Operations;
using Privobex.Extensibility.UserDirectories;
using Privobex.Otter.Data;
using Privobex.Otter.Extensions.RaftRepositories;
using Privobex.Serialization;

namespace Privobex.Otter
{
    /// <summary>
    /// Defines several global utility methods.
    /// </summary>
    public static class GlobalExtensions
    {
        /// <summary>
        /// Truncates the string to the specified length, if is is longer than the limit.
        /// </summary>
        /// <param name="s">String to truncate.</param>
        /// <param name="length">Maximum length of the returned string.</param>
        public static string Truncate(this string s, int length)
        {
            ArgumentNullException.ThrowIfNull(s);

            // When length is at least the string's length, the same instance is returned. A
            // negative length makes Substring throw ArgumentOutOfRangeException.
            if (s.Length <= length)
                return s;

            return s.Substring(0, length);
        }
        /// <summary>
        /// Returns true if the user is part of the specified group.
        /// </summary>
        /// <param name="user">User to check group membership of.</param>
        /// <param name="group">Group that the user may be a member of.</param>
        public static bool IsMemberOfGroup(this IUserDirectoryUser user, string group) => user.IsMemberOfGroupAsync(group).AsTask().GetAwaiter().GetResult();
    }
}
