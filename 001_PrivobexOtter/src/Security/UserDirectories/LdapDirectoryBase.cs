using System;
using System.Collections.Generic;
using System.DirectoryServices;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using Privobex.Extensibility.UserDirectories;

namespace Privobex.Otter.Security.UserDirectories;

/// <summary>
/// Provides functionality common to LDAP- and Active Directory-based implementations of <see cref="UserDirectory"/>.
/// </summary>
public abstract class LdapDirectoryBase : UserDirectory
{
    /// <summary>
    /// When implemented in a derived class, gets the user with the specified user name.
    /// </summary>
    /// <param name="userName">Username from which to lookup user login information.</param>
    /// <returns>User object to return.</returns>
    public abstract IUserDirectoryUser TryGetUser(string userName);
    /// <summary>
    /// When implemented in a derived class, gets the group with the specified group name.
    /// </summary>
    /// <param name="groupName">Group name from which to lookup group infomration.</param>
    /// <returns>Group object to return.</returns>
    public abstract IUserDirectoryGroup TryGetGroup(string groupName);
    /// <summary>
    /// When implemented in a derived class, finds users matching the specified search criteria.
    /// </summary>
    /// <param name="searchTerm">Term used to search the user list.</param>
    /// <returns>Sequence of <see cref="IUserDirectoryUser" /> objects.</returns>
    public abstract IEnumerable<IUserDirectoryUser> FindUsers(string searchTerm);
    /// <summary>
    /// When implemented in a derived class, finds groups matching the specified search criteria.
    /// </summary>
    /// <param name="searchTerm">Term used to search the group list.</param>
    /// <returns>Sequence of <see cref="IUserDirectoryGroup" /> objects.</returns>
    public abstract IEnumerable<IUserDirectoryGroup> FindGroups(string searchTerm);
    /// <summary>
    /// When implemented in a derived class, gets the users in the group with the specified group name.
    /// </summary>
    /// <param name="groupName">Name of group from which to list all active members.</param>
    /// <returns>Sequence of <see cref="IUserDirectoryUser" /> objects.</returns>
    public abstract IEnumerable<IUserDirectoryUser> GetGroupMembers(string groupName);
    /// <summary>
    /// When implemented in a derived class, gets the user with the specified user name, and confirms that the password matches.
    /// </summary>
    /// <param name="userName">Username from which to lookup user login information.</param>
    /// <param name="password">Password used to validate username credentials.</param>
    /// <returns>User object to return.</returns>
    public abstract IUserDirectoryUser TryGetAndValidateUser(string userName, string password);
    /// <summary>
    /// When implemented in a derived class, returns the user that exactly matches the logon user provided.
    /// </summary>
    /// <param name="logonUser">Full logon user name to lookup.</param>
    /// <returns>User object to return.</returns>
    public abstract IUserDirectoryUser TryParseLogonUser(string logonUser);
    /// <summary>
    /// When implemented in a derived class, returns a sequence of principal objects matching the specified search criteria.
    /// </summary>
    /// <param name="searchTerm">Term used to search the directory.</param>
    /// <returns>Sequence of <see cref="IUserDirectoryPrincipal" /> objects.</returns>
    public virtual IEnumerable<IUserDirectoryPrincipal> FindPrincipals(string searchTerm)
    {
        // Users come before groups; both searches run in turn with the same term.
        return this.FindUsers(searchTerm).AsEnumerable<IUserDirectoryPrincipal>()
            .Concat(this.FindGroups(searchTerm));
    }

    /// <inheritdoc />
    public override Task<IUserDirectoryUser> TryGetUserAsync(string userName, CancellationToken cancellationToken = default)
    {
        // These async wrappers run the blocking directory call on the calling thread and ignore
        // the cancellation token.
        return Task.FromResult(this.TryGetUser(userName));
    }
    /// <inheritdoc />
    public override Task<IUserDirectoryGroup> TryGetGroupAsync(string groupName, CancellationToken cancellationToken = default)
    {
        return Task.FromResult(this.TryGetGroup(groupName));
    }
    /// <inheritdoc />
    public override IAsyncEnumerable<IUserDirectoryUser> FindUsersAsync(string searchTerm, CancellationToken cancellationToken = default)
    {
        return this.FindUsers(searchTerm).ToAsyncEnumerable();
    }
    /// <inheritdoc />
    public override IAsyncEnumerable<IUserDirectoryGroup> FindGroupsAsync(string searchTerm, CancellationToken cancellationToken = default)
    {
        return this.FindGroups(searchTerm).ToAsyncEnumerable();
    }
    /// <inheritdoc />
    public override IAsyncEnumerable<IUserDirectoryPrincipal> FindPrincipalsAsync(string searchTerm, CancellationToken cancellationToken = default)
    {
        return this.FindPrincipals(searchTerm).ToAsyncEnumerable();
    }
    /// <inheritdoc />
    public override IAsyncEnumerable<IUserDirectoryUser> GetGroupMembersAsync(string groupName, CancellationToken cancellationToken = default)
    {
        return this.GetGroupMembers(groupName).ToAsyncEnumerable();
    }
    /// <inheritdoc />
    public override Task<IUserDirectoryUser> TryGetAndValidateUserAsync(string userName, string password, CancellationToken cancellationToken = default)
    {
        return Task.FromResult(this.TryGetAndValidateUser(userName, password));
    }
    /// <inheritdoc />
    public override ValueTask<IUserDirectoryUser> TryParseLogonUserAsync(string logonUser, CancellationToken cancellationToken = default)
    {
        return ValueTask.FromResult(this.TryParseLogonUser(logonUser));
    }

    /// <summary>
    /// Undoes a backslash before any of , \ # + &lt; &gt; ; " = in a distinguished name, e.g.
    /// "Smith\, J" becomes "Smith, J".
    /// </summary>
    private static readonly LazyRegex LdapUnescapeRegex = new LazyRegex(@"\\([,\\#+<>;""=])", RegexOptions.Compiled);
    /// <summary>
    /// Splits a distinguished name on commas not preceded by a backslash, so escaped commas stay
    /// inside their part.
    /// </summary>
    private static readonly LazyRegex LdapSplitRegex = new LazyRegex(@"(?<!\\),", RegexOptions.Compiled);

    /// <summary>
    /// Returns an escaped string that conforms to LDAP search filter escaping rules
    /// </summary>
    /// <param name="s">string to escape</param>
    /// <returns>escaped string</returns>
    protected static string Escape(string s)
    {
        // Null and empty are passed through unchanged; callers that need a value check for it
        // before calling.
        if (string.IsNullOrEmpty(s))
            return s;

        // Only the five characters that are special in a search filter are replaced by their hex
        // escape; for "a*(b)" the result is "a\2a\28b\29".
        var sb = new StringBuilder(s.Length);
        foreach (var c in s)
        {
            switch (c)
            {
                case '\\':
                    sb.Append(@"\5c");
                    break;
                case '*':
                    sb.Append(@"\2a");
                    break;
                case '(':
                    sb.Append(@"\28");
                    break;
                case ')':
                    sb.Append(@"\29");
                    break;
                case '\0':
                    sb.Append(@"\00");
                    break;
                default:
                    sb.Append(c);
                    break;
            }
        }

        return sb.ToString();
    }
    /// <summary>
    /// Returns an unescaped string that conforms to LDAP escaping rules
    /// </summary>
    /// <param name="s">string to unescape</param>
    /// <returns>unescaped string</returns>
    protected static string Unescape(string s)
    {
        if (string.IsNullOrEmpty(s))
            return s;

        return LdapUnescapeRegex.Replace(s, @"$1");
    }

    /// <summary>
    /// Reads the memberof attribute values from the search result and converts to a string
    /// </summary>
    /// <param name="result">search result to extract from</param>
    /// <returns>set of groupIds found in the search result</returns>
    protected static HashSet<string> ExtractGroups(SearchResult result)
    {
        // A result without memberof yields an empty set that still compares without regard to
        // case, like the filled one.
        if (result == null || !result.Properties.Contains("memberof"))
            return new HashSet<string>(Array.Empty<string>(), StringComparer.OrdinalIgnoreCase);

        var l = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

        foreach (var id in result.Properties["memberof"])
        {
            var s = id.ToString();

            foreach (var sPart in LdapSplitRegex.Split(s))
            {
                // Splitting on '=' keeps only the text up to the next '=', so an escaped '='
                // inside a CN cuts the group name short.
                var sPartSplit = sPart.Split('=');

                // Only the first CN part of each memberof value is taken, and the match on "CN" is
                // case-sensitive, so lower-case "cn=" parts are ignored.
                if (sPartSplit[0] == "CN")
                {
                    // cut the "CN=" and escapes from the ourput: "CN=Foo,OU=..."
                    var group = Unescape(sPartSplit[1]);
                    l.Add(group);
                    break;
                }
            }
        }

        return l;
    }

    internal static string GetSearchResultPropertyValue(SearchResult sr, string propertyName)
    {
        var values = sr.Properties[propertyName];
        // A missing attribute reads as an empty string, never null, so the user objects always get
        // non-null strings.
        if (values.Count == 0)
            return string.Empty;
        else
            return values[0].ToString();
    }
}
