/*
 * Implements the built-in user directory on top of the application's own user, group and
 * membership tables. SetPassword stores a 20-byte PBKDF2 hash from Rfc2898DeriveBytes, using a
 * 10-byte random salt and 10,000 iterations. TryGetAndValidateUser recomputes that hash with the
 * stored salt and compares the bytes. Lookups and searches read users and groups through DB calls,
 * intern the names, and wrap them as BuiltInUser or BasicGroupInfo. User lookups that throw are
 * logged at debug level and reported as not found.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Security.Cryptography;
using Privobex.Data;
using Privobex.Diagnostics;
using Privobex.Otter.Data;
using Privobex.Otter.Data.Tables;
using Privobex.Otter.Extensibility.Configurations;
using Privobex.Otter.Extensibility.UserDirectories;
using Privobex.Web;

namespace Privobex.Otter.WebApplication.Security.UserDirectories
{
    internal sealed class BuiltInDirectory : UserDirectory
    {
        /// <summary>
        /// When no context is passed, a new DB.Context(false) is used. The iteration count and the
        /// 20-byte length must match TryGetAndValidateUser, or stored passwords stop validating.
        /// The generated salt is saved next to the hash so that validation can repeat the
        /// derivation.
        /// </summary>
        public static void SetPassword(string userName, string password, bool clearChangePasswordFlag = false, DB.Context db = null)
        {
            db = db ?? new DB.Context(false);

            using (var rng = new Rfc2898DeriveBytes(password, 10, 10000))
            {
                var bytes = rng.GetBytes(20);
                db.Users_SetPassword(userName, bytes, rng.Salt, clearChangePasswordFlag);
            }
        }
        public override string GetDescription() => "Built-In";
        public override IUserDirectoryUser TryGetUser(string userName)
        {
            // Both null and empty names throw ArgumentNullException.
            if (string.IsNullOrEmpty(userName))
                throw new ArgumentNullException(nameof(userName));

            try
            {
                var data = DB.Users_GetUser(userName);

                // Only the first returned row is used, and no row means no such user.
                var user = data.Users.FirstOrDefault();
                if (user == null)
                    return null;

                return new BuiltInUser(user, data.UserGroups);
            }
            catch (Exception ex)
            {
                // Any failure, including a database error, is logged and reported the same way as
                // a missing user.
                this.LogDebug("TryGetUser: " + ex);
                return null;
            }
        }
        public override IUserDirectoryGroup TryGetGroup(string groupName)
        {
            if (string.IsNullOrEmpty(groupName))
                throw new ArgumentNullException(nameof(groupName));

            // Reads all groups and picks the first whose name matches case-insensitively.
            var group = DB.Users_GetGroups().FirstOrDefault(g => string.Equals(g.Group_Name, groupName, StringComparison.OrdinalIgnoreCase));
            if (group == null)
                return null;

            return new BasicGroupInfo(string.Intern(group.Group_Name));
        }
        public override IUserDirectoryUser TryGetAndValidateUser(string userName, string password)
        {
            if (string.IsNullOrEmpty(userName))
                throw new ArgumentNullException(nameof(userName));

            try
            {
                var data = DB.Users_GetUser(userName);

                var user = data.Users.FirstOrDefault();
                if (user == null)
                    return null;

                // Uses the same salt, iteration count and 20-byte length as SetPassword, so the
                // correct password reproduces the stored bytes. A null password throws here and
                // ends in the catch below.
                using (var rng = new Rfc2898DeriveBytes(password, user.Salt_Bytes, 10000))
                {
                    var bytes = rng.GetBytes(20);
                    // The arrays are compared element by element. A null stored hash or a
                    // different length compares unequal, so no user is returned.
                    if (!StructuralComparisons.StructuralEqualityComparer.Equals(bytes, user.Password_Bytes))
                        return null;
                }

                return new BuiltInUser(user, data.UserGroups);
            }
            catch (Exception ex)
            {
                this.LogDebug("TryGetAndValidateUser: " + ex);
                return null;
            }
        }
        public override IUserDirectoryPrincipal TryGetPrincipal(string principalName)
        {
            if (string.IsNullOrEmpty(principalName))
                throw new ArgumentNullException(nameof(principalName));

            // Users take precedence: groups are searched only when no user has that name.
            var user = this.TryGetUser(principalName);
            if (user != null)
                return user;

            return this.TryGetGroup(principalName);
        }
        public override IEnumerable<IUserDirectoryUser> FindUsers(string searchTerm)
        {
            var data = DB.Users_GetUsers();

            // The search term matches the user name or the display name as a case-insensitive
            // substring, and an empty term returns every user. Each user gets its groups through a
            // group join on user name.
            return 
                from u in data.Users
                where string.IsNullOrEmpty(searchTerm) || u.User_Name.IndexOf(searchTerm, StringComparison.OrdinalIgnoreCase) >= 0 || u.Display_Name.IndexOf(searchTerm, StringComparison.OrdinalIgnoreCase) >= 0
                join g in data.UserGroups on u.User_Name equals g.User_Name into groups
                select new BasicUserInfo(string.Intern(u.User_Name), u.Display_Name, u.Email_Address, groups.Select(g => string.Intern(g.Group_Name)));
        }
        public override IEnumerable<IUserDirectoryGroup> FindGroups(string searchTerm) => 
            from g in DB.Users_GetGroups()
            where string.IsNullOrEmpty(searchTerm) || g.Group_Name.IndexOf(searchTerm, StringComparison.OrdinalIgnoreCase) >= 0
            select (IUserDirectoryGroup)new BasicGroupInfo(string.Intern(g.Group_Name));
        public override IEnumerable<IUserDirectoryPrincipal> FindPrincipals(string searchTerm) => 
        FindUsers(searchTerm).AsEnumerable<IUserDirectoryPrincipal>().Concat(FindGroups(searchTerm));
        /// <summary>
        /// Calls TryGetUser for every user, which runs one query per user, and then tests
        /// membership.
        /// </summary>
        public override IEnumerable<IUserDirectoryUser> GetGroupMembers(string groupName) => 
            from u in DB.Users_GetUsers().Users
            select TryGetUser(u.User_Name) into u
            where u != null && u.IsMemberOfGroup(groupName)
            select u;

        /// <summary>
        /// The constructor that takes table rows fixes the group list from those rows. The
        /// name-only constructor instead loads the groups from the database on the first membership
        /// check.
        /// </summary>
        private sealed class BuiltInUser : BasicUserInfo
        {
            private readonly Lazy<HashSet<string>> lazyGroups;

            public BuiltInUser(Users user, IEnumerable<UserGroups> groups)
                : base(string.Intern(user.User_Name), user.Display_Name, user.Email_Address, groups.Select(g => string.Intern(g.Group_Name)))
            {
            }
            public BuiltInUser(string name, string displayName, string emailAddress)
                : base(name, displayName, emailAddress)
            {
                this.lazyGroups = new Lazy<HashSet<string>>(this.GetGroups);
            }

            public override bool IsMemberOfGroup(string groupName)
            {
                // lazyGroups is set only by the name-only constructor. Otherwise membership is
                // checked by the base class against the groups passed in.
                if (this.lazyGroups == null)
                    return base.IsMemberOfGroup(groupName);

                return this.lazyGroups.Value.Contains(groupName);
            }

            private HashSet<string> GetGroups()
            {
                // The set compares case-insensitively, so the casing of a group name does not
                // affect membership.
                return
                    (from u in DB.Users_GetUser(this.Name).UserGroups
                     select string.Intern(u.Group_Name)).ToHashSet(StringComparer.OrdinalIgnoreCase);
            }
        }
    }
}
