using System.Runtime.Caching;
using System.Xml.Linq;
using Privobex.Diagnostics;
using Privobex.Extensibility.UserDirectories;
using Privobex.Licensing;
using static Privobex.Otter.Data.Tables;
using Privobex.Otter.Licensing;
using Privobex.Otter.Security;
using Privobex.Otter.Security.UserDirectories;
using Privobex.Security;
using Privobex.Web;

namespace Privobex.Otter.Web.Security;

/// <summary>
/// Provides information about and access to the user directory.
/// </summary>
public static class WebSecurity
{
    /// <summary>
    /// Loaded on first use and reused until ClearCache invalidates it. Holds only the directories
    /// the factory could create.
    /// </summary>
    public static readonly LazyCached<IReadOnlyList<(Data.Tables.UserDirectories DbValue, UserDirectory Instance)>> UserDirectories = new(GetUserDirectories);

    /// <summary>
    /// Gets a value indicating whether built-in directory is the only active user directory.
    /// </summary>
    /// <patterns>WebSecurity.UsingOnlyBuiltIn</patterns>
    public static bool UsingOnlyBuiltIn => !ActiveUserDirectories.Any(d => d is not BuiltInDirectory);

    /// <summary>
    /// Gets a value indicating whether users are logged on with built-in directory users.
    /// </summary>
    /// <patterns>WebSecurity.BuiltInActive</patterns>
    public static bool BuiltInActive => ActiveUserDirectories.Any(d => d is BuiltInDirectory);

    /// <summary>
    /// Gets the ID of the built-in directory.
    /// </summary>
    /// <patterns>WebSecurity.BuiltInDirectoryId</patterns>
    public static int BuiltInDirectoryId => UserDirectories.Value.Where(d => d.Instance is BuiltInDirectory).Select(d => d.DbValue.UserDirectory_Id).First();

    /// <summary>
    /// Gets a value indicating whether the user with default credentials can be authenticated.
    /// </summary>
    /// <patterns>WebSecurity.DefaultAdminCredentialsEnabled</patterns>
    public static bool DefaultAdminCredentialsEnabled
    {
        // False whenever the built-in directory is not active, even if an Admin/Admin user exists
        // in the database.
        get
        {
            // this concept does not apply to other directories
            if (!ActiveUserDirectories.OfType<BuiltInDirectory>().Any())
                return false;

            // Tries the literal default pair against the built-in directory only.
            return BuiltInDirectory.GetUser("Admin", "Admin") != null;
        }
    }

    public static IUserDirectoryUser UserInfo => UserContext.Current?.UserInfo;

    /// <summary>
    /// Gets active user directories.
    /// </summary>
    /// <patterns>WebSecurity.ActiveUserDirectories</patterns>
    public static IEnumerable<UserDirectory> ActiveUserDirectories => UserDirectories.Value.Where(d => (LicensingInformation.Current.LicenseKey is not { LicenseType: OtterLicenseType.Free } && d.DbValue.Enabled_Indicator) || (LicensingInformation.Current.LicenseKey is { LicenseType: OtterLicenseType.Free } && d.Instance is BuiltInDirectory)).Select(d => d.Instance);

    /// <summary>
    /// Clears the user context cache as needed.
    /// </summary>
    /// <patterns>WebSecurity.ClearCache</patterns>
    public static void ClearCache()
    {
        // Drop the cached directory list first so the next lookup reloads directories from the
        // database.
        UserDirectories.Invalidate();
        UserContext.InvalidateCache();

        // Keys are only removed when the cache is a MemoryCache. Any other cache type keeps its
        // cached users.
        if (AhHttpContext.Current?.Cache is MemoryCache cache)
        {
            foreach (var item in cache)
            {
                // This prefix must match the key built in LoadCachedUser, or cached users would
                // survive a cache clear.
                if (item.Key?.StartsWith("inedopg_userinfo:") == true)
                    AhHttpContext.Current?.Cache?.Remove(item.Key);
            }
        }
    }
    /// <summary>
    /// Parses the NETBIOS name from a LogonUser-formatted username.
    /// </summary>
    /// <param name="logonUser">LogonUser name.</param>
    /// <returns>Parsed LogonUser name or null if not active.</returns>
    /// <patterns>WebSecurity.TryParseLogonUser</patterns>
    public static IUserDirectoryUser TryParseLogonUser(string logonUser)
    {
        // AsTask adapts the ValueTask so the shared helper can await it.
        return TryGetResult(d => d.TryParseLogonUserAsync(logonUser).AsTask());
    }
    /// <summary>
    /// Gets the user from an active directory; returns null if the user does not exist.
    /// </summary>
    /// <param name="userName">Username to retrieve.</param>
    /// <returns>User information.</returns>
    /// <patterns>WebSecurity.GetUser(userName)</patterns>
    public static IUserDirectoryUser GetUser(string userName)
    {
        return TryGetResult(d => d.TryGetUserAsync(userName));
    }
    /// <summary>
    /// Gets and returns the user, if the user exists and the password validates.
    /// </summary>
    /// <param name="userName">Username to validate.</param>
    /// <param name="password">Password to validate.</param>
    /// <returns></returns>
    /// <patterns>WebSecurity.GetUser(userName, password)</patterns>
    public static IUserDirectoryUser GetUser(string userName, string password)
    {
        return TryGetResult(d => d.TryGetAndValidateUserAsync(userName, password));
    }
    /// <summary>
    /// Gets and returns the user, if the user exists and the password validates.
    /// </summary>
    /// <param name="userName">Username to validate.</param>
    /// <param name="password">Password to validate.</param>
    /// <returns></returns>
    /// <patterns>WebSecurity.GetUser(userName, password)</patterns>
    public static IUserDirectoryUser GetUser(string userName, System.Security.SecureString password)
    {
        // The password is converted back to a plain string before the usual lookup.
        return GetUser(userName, AH.Unprotect(password));
    }
    /// <summary>
    /// Gets the specified user group; returns null if the group does not exist.
    /// </summary>
    /// <param name="groupName">Group name to retrieve.</param>
    /// <returns>Group information.</returns>
    /// <patterns>WebSecurity.GetGroup</patterns>
    public static IUserDirectoryGroup GetGroup(string groupName)
    {
        return TryGetResult(d => d.TryGetGroupAsync(groupName));
    }
    /// <summary>
    /// Finds users matching the specified term.
    /// </summary>
    /// <param name="searchTerm">Search term to match.</param>
    /// <returns>Enumerable of users.</returns>
    /// <patterns>WebSecurity.FindUsers</patterns>
    public static IEnumerable<IUserDirectoryUser> FindUsers(string searchTerm)
    {
        return TryGetList(d => d.FindUsersAsync(searchTerm));
    }
    /// <summary>
    /// Finds groups matching the specified term.
    /// </summary>
    /// <param name="searchTerm">Search term to match.</param>
    /// <returns>Enumerable of groups.</returns>
    /// <patterns>WebSecurity.FindGroups</patterns>
    public static IEnumerable<IUserDirectoryGroup> FindGroups(string searchTerm)
    {
        return TryGetList(d => d.FindGroupsAsync(searchTerm));
    }
    /// <summary>
    /// Gets the group members from being specified group.
    /// </summary>
    /// <param name="groupName">Name of the group.</param>
    /// <returns></returns>
    /// <patterns>WebSecurity.GetGroupMembers</patterns>
    public static IEnumerable<IUserDirectoryUser> GetGroupMembers(string groupName)
    {
        return TryGetList(d => d.GetGroupMembersAsync(groupName));
    }
    /// <summary>
    /// Ensures the auto-magic fields are set
    /// </summary>
    public static void EnsureUser(ExternalUserInfo user)
    {
        // A user already known to a non-built-in directory is left untouched. Only unknown or
        // built-in users are written.
        var userInfo = GetUser(user.Name);
        if (userInfo != null && userInfo is not BuiltInDirectory.BuiltInUser)
            return;

        // Read the current memberships first so the else branch can write them back unchanged.
        var memberOfGroups = Data.DB.Users_GetUserGroups(user.Name);

        // Supplied group names are kept only if a group with that name already exists, compared
        // case-insensitively, and the stored spelling is used. For example, ["admins","Foo"]
        // against existing "Admins" stores <groups><group>Admins</group></groups>.
        if (user.Groups != null && user.Groups.Count() > 0)
        {
            var applicableGroups = Data.DB.Users_GetGroups().Where(g => (user.Groups?.Any(ug => ug.Equals(g.Group_Name, StringComparison.OrdinalIgnoreCase))).GetValueOrDefault()).Select(g => g.Group_Name).ToList();

            string userXml = new XElement("groups", applicableGroups.Select(l => new XElement("group", l))).ToString(SaveOptions.DisableFormatting);
            Data.DB.Users_CreateOrUpdateUser(user.Name, user.DisplayName, user.EmailAddress, userXml);
        }
        else
        {
            // With no groups supplied, the existing memberships are rewritten so that name and
            // email can change without losing groups. A null membership list gives an empty
            // <groups />.
            string userXml = new XElement("groups", memberOfGroups?.Select(l => new XElement("group", l.Group_Name))).ToString(SaveOptions.DisableFormatting);
            Data.DB.Users_CreateOrUpdateUser(user.Name, user.DisplayName, user.EmailAddress, userXml);
        }
    }

    /// <summary>
    /// Gets a value indicating whether the current HTTP context user is not logged on.
    /// </summary> 
    /// <patterns>WebSecurity.IsUserAnonymous</patterns>
    public static bool IsUserAnonymous => Equals(UserContext.Current?.UserInfo, UserDirectory.AnonymousUser);
    /// <summary>
    /// Loads the cached user for the specified HTTP context.
    /// </summary>
    /// <param name="context">Context to retrieve user for.</param>
    /// <returns>User information.</returns>
    public static IUserDirectoryUser LoadCachedUser(AhHttpContext context)
    {
        // The cache key comes from the request principal's identity name.
        return LoadCachedUser(context.Cache, context.User.Identity.Name);
    }
    /// <summary>
    /// Loads the cached user for the specified HTTP context.
    /// </summary>
    /// <param name="cache">Cache to retrieve users from.</param>
    /// <param name="userName">User to retrieve.</param>
    /// <returns>User information.</returns>
    public static IUserDirectoryUser LoadCachedUser(MemoryCache cache, string userName)
    {
        // This prefix must stay the same as the one ClearCache and InvalidateCache match on.
        var key = "inedopg_userinfo:" + userName;
        if (cache[key] is not IUserDirectoryUser userInfo)
        {
            userInfo = GetUser(userName);
            // Unknown users are not cached, so every request looks them up again.
            if (userInfo == null)
                return null;

            // Built-in users are never cached, so their changes apply at once. Others expire
            // PrivilegeCacheExpiration minutes after being added (for example, 10 keeps them 10
            // minutes), whatever their use.
            if (userInfo is not BuiltInDirectory.BuiltInUser)
                cache.Add(key, userInfo, DateTime.UtcNow + TimeSpan.FromMinutes(OtterConfig.Web.PrivilegeCacheExpiration));
        }
        return userInfo;

    }
    private static IReadOnlyList<(Data.Tables.UserDirectories DbValue, UserDirectory Instance)> GetUserDirectories()
    {
        // Rows the factory cannot turn into a directory are dropped, so they are never searched or
        // counted as active.
        return Data.DB.UserDirectories_GetDirectories().AsEnumerable().Select(d => (d, Factory.TryCreateUserDirectory(d))).Where(d => d.Item2 != null).ToList();
    }

    private static TResult TryGetResult<TResult>(Func<UserDirectory, Task<TResult>> method)
    {
        // Blocks the calling thread until every directory tried has answered.
        return tryGetResultAsync().GetAwaiter().GetResult();

        async Task<TResult> tryGetResultAsync()
        {
            foreach (UserDirectory directory in ActiveUserDirectories)
            {
                try
                {
                    TResult result = await method(directory);
                    // A null result means this directory does not know the name, so the next
                    // active directory is asked. The first non-null result wins.
                    if (result != null)
                    {
                        return result;
                    }
                }
                catch (Exception ex)
                {
                    // Exceptions are swallowed either way, so a failing directory is simply
                    // skipped. The setting only controls whether it is logged.
                    if (OtterConfig.Web.UserDirectoryDebugLoggingEnabled)
                    {
                        Logger.Log(MessageLevel.Debug, ex.Message + "\r\n" + ex.ToString(), "User Directory");
                    }
                }
            }

            // Null when no directory is active, none returns a result, or all of them throw.
            return default(TResult);
        }
    }
    private static List<TResult> TryGetList<TResult>(Func<UserDirectory, IAsyncEnumerable<TResult>> method)
    {
        return tryGetListAsync().GetAwaiter().GetResult();

        async Task<List<TResult>> tryGetListAsync()
        {
            foreach (UserDirectory directory in ActiveUserDirectories)
            {
                try
                {
                    // The first directory that completes without throwing wins, even with an empty
                    // list. Later directories are not asked.
                    return await method(directory).ToListAsync();
                }
                catch (Exception ex)
                {
                    if (OtterConfig.Web.UserDirectoryDebugLoggingEnabled)
                    {
                        Logger.Log(MessageLevel.Debug, ex.Message + "\r\n" + ex.ToString(), "User Directory");
                    }
                }
            }

            // Returns null, not an empty list, when no directory is active or every one throws.
            return null;
        }
    }
}
