/*
 * Shared base for LDAP directories: principal lookups combine the abstract user and group methods,
 * and static helpers escape text for search filters and turn memberof distinguished names into
 * group names. Derived classes supply the actual searches and use Escape, ExtractGroups and
 * GetSearchResultPropertyValue when building filters and reading results.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;
using System.DirectoryServices;
using Privobex.Otter.Extensibility.UserDirectories;

namespace Privobex.Otter.WebApplication.Security.UserDirectories
{
    internal abstract class LdapDirectoryBase : UserDirectory
    {
        /// <summary>
        /// Escape prefixes each of these characters with a backslash; Unescape removes that
        /// backslash again.
        /// </summary>
        private static readonly LazyRegex LdapEscapeRegex = new LazyRegex(@"[,\\#+<>;""=]", RegexOptions.Compiled);
        private static readonly LazyRegex LdapUnescapeRegex = new LazyRegex(@"\\([,\\#+<>;""=])", RegexOptions.Compiled);
        /// <summary>
        /// Splits on commas not preceded by a backslash, so an escaped comma stays inside its
        /// component.
        /// </summary>
        private static readonly LazyRegex LdapSplitRegex = new LazyRegex(@"(?<!\\),", RegexOptions.Compiled);

        protected LdapDirectoryBase()
        {
        }

        public abstract override IUserDirectoryUser TryGetUser(string userName);
        public abstract override IUserDirectoryGroup TryGetGroup(string groupName);
        public abstract override IEnumerable<IUserDirectoryUser> FindUsers(string searchTerm);
        public abstract override IEnumerable<IUserDirectoryGroup> FindGroups(string searchTerm);
        public override IUserDirectoryPrincipal TryGetPrincipal(string principalName)
        {
            if (string.IsNullOrEmpty(principalName))
                throw new ArgumentNullException("principalName");

            // A user wins over a group with the same name; the group lookup runs only when no user
            // matches.
            var user = TryGetUser(principalName);
            if (user != null)
                return user;

            return TryGetGroup(principalName);
        }

        public override IEnumerable<IUserDirectoryPrincipal> FindPrincipals(string searchTerm)
        {
            // Both searches run before Concat, and users come before groups in the result.
            return FindUsers(searchTerm).AsEnumerable<IUserDirectoryPrincipal>().Concat(FindGroups(searchTerm));
        }

        protected static string Escape(string s)
        {
            if (string.IsNullOrEmpty(s))
                return s;

            // The regex runs first so that the backslashes added by the hex replacements are not
            // escaped again. For example, "a,b*" becomes "a\,b\2a".
            return LdapEscapeRegex.Replace(s, @"\$0")
                .Replace("*", @"\2a")
                .Replace("(", @"\28")
                .Replace(")", @"\29")
                .Replace("\0", @"\00");
        }
        protected static string Unescape(string s)
        {
            if (string.IsNullOrEmpty(s))
                return s;

            // Only backslash-prefixed characters from the regex's set are restored; hex forms such
            // as "\2a" stay as they are.
            return LdapUnescapeRegex.Replace(s, "$1");
        }

        protected HashSet<string> ExtractGroups(SearchResult result)
        {
            if (result == null || !result.Properties.Contains("memberof"))
                return new HashSet<string>(new string[0], StringComparer.OrdinalIgnoreCase);

            var groups = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

            foreach (var i in result.Properties["memberof"])
            {
                var dn = i.ToString();

                // For "CN=Dev\, Ops,OU=Groups", the first component is "CN=Dev\, Ops", which
                // yields the group "Dev, Ops".
                foreach (var d in LdapSplitRegex.Split(dn))
                {
                    var i2 = d.Split('=');

                    // Only the first CN component is kept. The match is
                    // case-sensitive, so a component written as "cn=" is ignored. Text after a
                    // second '=' is dropped.
                    if (i2[0] == "CN")
                    {
                        var groupName = Unescape(i2[1]);

                        groups.Add(groupName);
                        break;
                    }
                }
            }

            return groups;
        }
        /// <summary>
        /// Returns the first value as a string, or an empty string when the attribute has no
        /// values.
        /// </summary>
        internal static string GetSearchResultPropertyValue(SearchResult sr, string propertyName)
        {
            var prop = sr.Properties[propertyName];
            if (prop.Count == 0)
                return string.Empty;

            return prop[0].ToString();
        }
    }
}
