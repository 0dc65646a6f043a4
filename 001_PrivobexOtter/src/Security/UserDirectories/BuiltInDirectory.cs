/*
 * Exposes users and groups stored in the product's own tables as a user directory, and it hashes
 * and checks their passwords. Lookups read user rows and group-membership rows and wrap them in
 * BuiltInUser or BasicGroupInfo objects. The async overrides do their work synchronously and
 * return completed tasks or in-memory sequences converted to async ones. SetPassword and
 * CheckPassword must derive hashes with identical PBKDF2 settings, because checking recomputes the
 * hash from the stored salt and compares it with the stored hash.
 */
using System.ComponentModel;
using Privobex.Extensibility.UserDirectories;
using Privobex.Otter.Data;
using static Privobex.Otter.Data.Tables;

namespace Privobex.Otter.Security.UserDirectories;

[DisplayName("Built-In")]
[Description("This directory provides access to internally-stored users and groups, and is used by the default Admin account first installed.")]
public class BuiltInDirectory : UserDirectory
{
    /// <summary>
    /// Returns null for an unknown name and throws for a null or empty one; the group names come
    /// from a separate membership query for the same user.
    /// </summary>
    public static BuiltInUser GetUser(string userName)
    {
        if (string.IsNullOrEmpty(userName))
            throw new ArgumentNullException(nameof(userName));

        var user = DB.Users_GetUsers(userName).FirstOrDefault();
        if (user is null)
            return null;

        return new BuiltInUser(user, DB.Users_GetUserGroups(userName));
    }
    /// <summary>
    /// An unknown user and a wrong password both give null, so callers cannot tell them apart;
    /// unlike the one-argument overload, an empty name is not rejected up front.
    /// </summary>
    public static BuiltInUser GetUser(string userName, string password)
    {
        var user = DB.Users_GetUsers(userName).FirstOrDefault();
        if (user is null)
            return null;

        if (!CheckPassword(password, user.Password_Bytes, user.Salt_Bytes))
            return null;

        return new BuiltInUser(user, DB.Users_GetUserGroups(userName));
    }
    public static void SetPassword(string userName, string password, bool clearChangePasswordFlag = false, DB.Context dbContext = null)
    {
        ArgumentException.ThrowIfNullOrEmpty(userName, nameof(userName));

        // A fresh 10-byte random salt on each call means that setting the same password twice
        // stores different hashes; a null password is hashed as the empty string.
        var salt = System.Security.Cryptography.RandomNumberGenerator.GetBytes(10);
        var passwordHash = System.Security.Cryptography.Rfc2898DeriveBytes.Pbkdf2(
            password ?? string.Empty,
            salt,
            iterations: 10000,
            System.Security.Cryptography.HashAlgorithmName.SHA1,
            outputLength: 20);

        // When a context is given, the update goes through the caller's context instead of the
        // default one.
        if (dbContext is null)
            DB.Users_SetPassword(userName, passwordHash, salt);
        else
            dbContext.Users_SetPassword(userName, passwordHash, salt);
    }
    /// <summary>
    /// Recomputes PBKDF2 with the stored salt; the iteration count, SHA1 and 20-byte length must
    /// stay equal to SetPassword's, or no stored password will match.
    /// </summary>
    public static bool CheckPassword(string passwordText, byte[] passwordBytes, byte[] saltBytes)
    {
        var hash = System.Security.Cryptography.Rfc2898DeriveBytes.Pbkdf2(
            passwordText,
            saltBytes,
            iterations: 10000,
            System.Security.Cryptography.HashAlgorithmName.SHA1,
            outputLength: 20);
        return AH.Equals(hash, passwordBytes);
    }

    public override Task<IUserDirectoryUser> TryGetUserAsync(string userName, CancellationToken cancellationToken)
    {
        return Task.FromResult<IUserDirectoryUser>(GetUser(userName));
    }
    public override Task<IUserDirectoryGroup> TryGetGroupAsync(string groupName, CancellationToken cancellationToken)
    {
        if(string.IsNullOrEmpty(groupName))
            throw new ArgumentNullException(nameof(groupName));

        // Group names match case-insensitively, so "admins" finds "Admins", and the returned
        // object carries the stored spelling.
        var group = DB.Context.Default.Users_GetGroups().FirstOrDefault(g => string.Equals(g.Group_Name, groupName, StringComparison.OrdinalIgnoreCase));
        if (group is null)
            return Task.FromResult<IUserDirectoryGroup>(null);

        return Task.FromResult<IUserDirectoryGroup>(new BasicGroupInfo(string.Intern(group.Group_Name)));
    }
    public override Task<IUserDirectoryUser> TryGetAndValidateUserAsync(string userName, string password, CancellationToken cancellationToken)
    {
        var user = GetUser(userName, password);
        return Task.FromResult<IUserDirectoryUser>(user);
    }
    /// <summary>
    /// A null or empty term matches every user; otherwise it matches as a case-insensitive
    /// substring of the user name or display name, so "adm" finds "Admin". GroupJoin attaches each
    /// user's membership rows by exact user name and gives an empty group list to users who have
    /// none.
    /// </summary>
    public override IAsyncEnumerable<IUserDirectoryUser> FindUsersAsync(string searchTerm, CancellationToken cancellationToken)
    {
        var users = DB.Users_GetUsers();
        var groups = DB.Users_GetUserGroups();
        return users
            .Where(u =>
                string.IsNullOrEmpty(searchTerm)
                || u.User_Name.IndexOf(searchTerm, StringComparison.OrdinalIgnoreCase) >= 0
                || u.Display_Name.IndexOf(searchTerm, StringComparison.OrdinalIgnoreCase) >= 0
            )
            .GroupJoin(
                  groups,
                  u => u.User_Name,
                  g => g.User_Name,
                  (u, groups) => new BasicUserInfo(
                      string.Intern(u.User_Name),
                      u.Display_Name,
                      u.Email_Address,
                      groups.Select(g => string.Intern(g.Group_Name))
                  )
              )
              .ToAsyncEnumerable();
    }
    public override IAsyncEnumerable<IUserDirectoryGroup> FindGroupsAsync(string searchTerm, CancellationToken cancellationToken)
    {
        return DB.Context.Default.Users_GetGroups()
            .Where(g => string.IsNullOrEmpty(searchTerm) || g.Group_Name.IndexOf(searchTerm, StringComparison.OrdinalIgnoreCase) >= 0)
            .Select(g => new BasicGroupInfo(string.Intern(g.Group_Name)))
            .ToAsyncEnumerable();
    }

    /// <summary>
    /// Users come before groups in the combined sequence.
    /// </summary>
    public override IAsyncEnumerable<IUserDirectoryPrincipal> FindPrincipalsAsync(string searchTerm, CancellationToken cancellationToken)
    {
        return FindUsersAsync(searchTerm, cancellationToken).Cast<IUserDirectoryPrincipal>()
            .Concat(FindGroupsAsync(searchTerm, cancellationToken));
    }

    /// <summary>
    /// Membership rows pair with a user by exact, case-sensitive user name, while the group name is
    /// compared case-insensitively; each member is built with its full group list, not only the
    /// matched group.
    /// </summary>
    public override IAsyncEnumerable<IUserDirectoryUser> GetGroupMembersAsync(string groupName, CancellationToken cancellationToken)
    {
        var users = DB.Users_GetUsers();
        var groups = DB.Users_GetUserGroups();

        return users
            .Select(user => new
            {
                user,
                groups = groups.Where(grup => user.User_Name == grup.User_Name)
            })
            .Where(a => a.groups.Any(g => string.Equals(g.Group_Name, groupName, StringComparison.OrdinalIgnoreCase)))
            .Select(a => new BuiltInUser(a.user, a.groups))
            .ToAsyncEnumerable();
    }

    /// <summary>
    /// Built either from table rows, with the groups known at once, or from bare names, with the
    /// groups loaded on the first membership check.
    /// </summary>
    public sealed class BuiltInUser : BasicUserInfo
    {
        /// <summary>
        /// Set only by the name-based constructor; null means the group list passed to the base
        /// class is the one used.
        /// </summary>
        private readonly Lazy<HashSet<string>> lazyGroups;

        public BuiltInUser(Tables.Users user, IEnumerable<UserGroups> groups)
            : base(
                  string.Intern(user.User_Name),
                  user.Display_Name,
                  user.Email_Address,
                  groups.Select(g => string.Intern(g.Group_Name))
              )
        {
            this.PasswordChangeUrl = SDK.BaseUrl + "/administration/security/built-in/change-password";
        }

        public BuiltInUser(string name, string displayName, string emailAddress)
            : base(name, displayName, emailAddress)
        {
            this.lazyGroups = new Lazy<HashSet<string>>(this.GetGroups);
            this.PasswordChangeUrl = SDK.BaseUrl + "/administration/security/built-in/change-password";
        }

        /// <summary>
        /// Example: a user built from names that is asked about "ADMINS" loads its groups once and
        /// matches "Admins" through the case-insensitive set.
        /// </summary>
        public override bool IsMemberOfGroup(string groupName)
        {
            if (this.lazyGroups is null)
                return base.IsMemberOfGroup(groupName);

            return this.lazyGroups.Value.Contains(groupName);
        }

        private HashSet<string> GetGroups()
        {
            return DB.Users_GetUserGroups(this.Name).Select(g => string.Intern(g.Group_Name)).ToHashSet(StringComparer.OrdinalIgnoreCase);
        }
    }
}
