using System.Runtime.Caching;
using Privobex.Extensibility.UserDirectories;
using static Privobex.Otter.Data.Tables;
using Privobex.Otter.Security;
using Privobex.Security;
using Privobex.Web;

namespace Privobex.Otter.Web.Security;

/// <summary>
/// Provides current logged-in user information.
/// </summary>
public static class WebUserContext
{
    /// <summary>
    /// Gets a value indicating whether the user context can be loaded in the current environment.
    /// </summary>
    public static bool IsAvailable => UserContext.Current?.IsAvailable ?? false;
    /// <summary>
    /// Gets a value indicating whether the user is anonymous (not logged in).
    /// </summary>
    public static bool IsAnonymous => Equals(UserContext.Current?.UserInfo, UserDirectory.AnonymousUser);
    /// <summary>
    /// Gets information about the current logged-in user.
    /// </summary>
    public static IUserDirectoryUser UserInfo => UserContext.Current?.UserInfo;


    /// <summary>
    /// Clears and reloads user context privileges.
    /// </summary>
    public static void InvalidateCache()
    {
        // Unlike WebSecurity.ClearCache, the directory list is kept. Only privileges and cached
        // users are cleared.
        UserContext.InvalidateCache();

        // Only a MemoryCache is scanned. Any other cache type keeps its entries.
        if (AhHttpContext.Current?.Cache is MemoryCache cache)
        {
            foreach (var item in cache)
            {
                // This prefix must match the key used by WebSecurity.LoadCachedUser.
                if (item.Key?.StartsWith("inedopg_userinfo:") == true)
                    AhHttpContext.Current?.Cache?.Remove(item.Key);
            }
        }
    }
    /// <summary>
    /// Gets a value indicating whether the user has any privileges to perform any operations at all; and therefore should be able to use the application and see the dashboard.
    /// </summary>
    /// <patterns>WebUserContext.HasPrivileges</patterns>
    public static bool HasPrivileges() => UserContext.Current?.CanPerformAnyTask() ?? false;
    /// <summary>
    /// Gets a value indicating whether the user has a specified privilege on the specified environment.
    /// </summary>
    /// <param name="task">Task to check.</param>
    /// <param name="environmentId">Use null for checking privileges that do not apply to a specific environment.</param>
    /// <returns>True if the user has the privilege for the specified environment; False otherwise.</returns>
    /// <patterns>WebUserContext.CanPerformTask</patterns>
    public static bool CanPerformTask(OtterSecuredTask task, int? environmentId = null)
    {
        // With no user context the answer is always false.
        var context = UserContext.Current;
        if (context == null)
            return false;

        var scopedTask = new ScopedTask(task, environmentId);
        return context.CanPerformTask(ref scopedTask);
    }
    /// <summary>
    /// Gets a value indicating whether the user has a specified privilege in any of the specified environments.
    /// </summary>
    /// <param name="task">Task to check.</param>
    /// <param name="environments">Enumerable of environment database values to check.</param>
    /// <returns>True if the user has the privilege for any of the specified environment; False otherwise.</returns>
    /// <patterns>WebUserContext.CanPerformTaskInAnyEnvironments</patterns>
    public static bool CanPerformTaskInAnyEnvironments(OtterSecuredTask task, IEnumerable<Environments_Extended> environments)
    {
        return CanPerformTaskInAnyEnvironments(task, environments.Select(e => e.Environment_Id));
    }
    /// <summary>
    /// Gets a value indicating whether the user has a specified privilege in any of the specified environments.
    /// </summary>
    /// <param name="task">Task to check.</param>
    /// <param name="environmentIds">Enumerable of environment IDs to check. Use an empty enumerable for checking privileges that do not apply to a specific environment.</param>
    /// <returns>True if the user has the privilege for any of the specified environment; False otherwise.</returns>
    /// <patterns>WebUserContext.CanPerformTaskInAnyEnvironments</patterns>
    public static bool CanPerformTaskInAnyEnvironments(OtterSecuredTask task, IEnumerable<int> environmentIds)
    {
        // An empty list checks the privilege with no environment scope instead of returning false.
        if (!environmentIds.Any())
        {
            var context = UserContext.Current;
            if (context == null)
                return false;

            var scopedTask = new ScopedTask(task, null);
            return context.CanPerformTask(ref scopedTask);
        }

        // One allowed environment is enough, and the check stops at the first one that passes.
        return environmentIds.Any(e =>
        {
            // The context is read again for each environment, and a missing context counts as not
            // allowed.
            var context = UserContext.Current;
            if (context == null)
                return false;

            var scopedTask = new ScopedTask(task, e);
            return context.CanPerformTask(ref scopedTask);
        });
    }
    /// <summary>
    /// Must be performed before the user context is loaded for subsequent requests to get new user information (i.e. in the login filter).
    /// </summary>
    public static void SetUser(IUserDirectoryUser user)
    {
        if (user == null)
            throw new ArgumentNullException(nameof(user));
        // The user is kept in the current context's Items, so there must be a context to hold it.
        if (AhHttpContext.Current == null)
            throw new InvalidOperationException("Setting the WebUserContext user requires an HttpContext.");

        AhHttpContext.Current.Items["OtterUserInfo"] = user ?? throw new ArgumentNullException(nameof(user));
    }

    /// <summary>
    /// Throws a NotAuthorizedException if the current user does not have the specified privilege on the specified environment.
    /// </summary>
    /// <param name="task">Task to check.</param>
    /// <param name="environmentId">Use null for checking privileges that do not apply to a specific environment.</param>
    /// <exception cref="Privobex.Security.NotAuthorizedException">User does not have the required privilege.</exception>
    /// <patterns>WebUserContext.ValidatePrivileges</patterns>
    public static void ValidatePrivileges(OtterSecuredTask task, int? environmentId = null)
    {
        // Without a user context this returns without throwing, while CanPerformTask returns false
        // in the same case.
        var context = UserContext.Current;
        if (context == null)
            return;

        var scopedTask = new ScopedTask(task, environmentId);
        context.ValidatePrivileges(ref scopedTask);
    }
    /// <summary>
    /// Throws a NotAuthorizedException if the current user does not have the specified privilege on all of the specified environments.
    /// </summary>
    /// <param name="task">Task to check.</param>
    /// <param name="environmentIds">Enumerable of environment IDs to check. Use an empty enumerable for checking privileges that do not apply to a specific environment.</param>
    /// <exception cref="Privobex.Security.NotAuthorizedException">User does not have the required privilege.</exception>
    /// <patterns>WebUserContext.ValidatePrivileges</patterns>
    public static void ValidatePrivileges(OtterSecuredTask task, IEnumerable<int> environmentIds)
    {
        // An empty list checks the unscoped privilege, and the loop below then does nothing.
        if (!environmentIds.Any())
            ValidatePrivileges(task);

        // Every environment must pass. The first failure throws and the remaining ones are not
        // checked.
        foreach (var e in environmentIds)
            ValidatePrivileges(task, e);
    }
    /// <summary>
    /// Throws a NotAuthorizedException if the current user does not have the specified privilege on all of the specified environments.
    /// </summary>
    /// <param name="task">Task to check.</param>
    /// <param name="environments">Enumerable of environment database values to check.</param>
    /// <exception cref="Privobex.Security.NotAuthorizedException">User does not have the required privilege.</exception>
    /// <patterns>WebUserContext.ValidatePrivileges</patterns>
    public static void ValidatePrivileges(OtterSecuredTask task, IEnumerable<Environments_Extended> environments)
    {
        ValidatePrivileges(task, environments.Select(e => e.Environment_Id));
    }
}
