/*
 * Static shortcuts on DB that forward each user, group and user-directory call to the same-named
 * method on Context.Default, passing every argument by name. Void and async calls return the
 * Context result as it is. The sync list reads wrap the Context's IEnumerable in ToList, so they
 * expose IList just like their async counterparts.
 */
using System.Collections.Generic;
using System.Threading.Tasks;
using static Privobex.Otter.Data.Tables;
using System.Linq;
using Privobex.Data;

namespace Privobex.Otter.Data
{
    public static partial class DB
    {
        #region UserDirectories
        public static Task UserDirectories_SetEnabledAsync(int? UserDirectory_Id, YNIndicator? Enabled_Indicator) => Context.Default.UserDirectories_SetEnabledAsync(UserDirectory_Id: UserDirectory_Id, Enabled_Indicator: Enabled_Indicator);
        #endregion

        #region Users
        public static  void Users_CreateGroup(string Group_Name) => Context.Default.Users_CreateGroup(Group_Name: Group_Name);

        public static Task Users_CreateGroupAsync(string Group_Name) => Context.Default.Users_CreateGroupAsync(Group_Name: Group_Name);

        /// <summary>
        /// Groups_Xml is an ordinary string passed through without being parsed here.
        /// </summary>
        public static  void Users_CreateOrUpdateUser(string User_Name, string Display_Name, string Email_Address, string Groups_Xml) => Context.Default.Users_CreateOrUpdateUser(User_Name: User_Name, Display_Name: Display_Name, Email_Address: Email_Address, Groups_Xml: Groups_Xml);

        public static Task Users_CreateOrUpdateUserAsync(string User_Name, string Display_Name, string Email_Address, string Groups_Xml) => Context.Default.Users_CreateOrUpdateUserAsync(User_Name: User_Name, Display_Name: Display_Name, Email_Address: Email_Address, Groups_Xml: Groups_Xml);

        public static  void Users_DeleteGroup(string Group_Name) => Context.Default.Users_DeleteGroup(Group_Name: Group_Name);

        public static Task Users_DeleteGroupAsync(string Group_Name) => Context.Default.Users_DeleteGroupAsync(Group_Name: Group_Name);

        public static  void Users_DeleteUser(string User_Name) => Context.Default.Users_DeleteUser(User_Name: User_Name);

        public static Task Users_DeleteUserAsync(string User_Name) => Context.Default.Users_DeleteUserAsync(User_Name: User_Name);

        /// <summary>
        /// ToList reads the whole sequence before returning, so every row is pulled inside this
        /// call and any error raised while reading surfaces here rather than later in the caller.
        /// </summary>
        public static  IList<Groups> Users_GetGroups() => Context.Default.Users_GetGroups().ToList();

        public static  Task<IList<Groups>> Users_GetGroupsAsync() => Context.Default.Users_GetGroupsAsync();

        /// <summary>
        /// User_Name defaults to null and that null is what gets forwarded when it is omitted.
        /// </summary>
        public static  IList<UserGroups> Users_GetUserGroups(string User_Name = null) => Context.Default.Users_GetUserGroups(User_Name: User_Name).ToList();

        public static  Task<IList<UserGroups>> Users_GetUserGroupsAsync(string User_Name = null) => Context.Default.Users_GetUserGroupsAsync(User_Name: User_Name);

        public static  IList<Tables.Users> Users_GetUsers(string User_Name = null) => Context.Default.Users_GetUsers(User_Name: User_Name).ToList();

        public static  Task<IList<Tables.Users>> Users_GetUsersAsync(string User_Name = null) => Context.Default.Users_GetUsersAsync(User_Name: User_Name);

        public static  IList<Tables.Users> Users_GetUsersInGroup(string Group_Name) => Context.Default.Users_GetUsersInGroup(Group_Name: Group_Name).ToList();

        public static  Task<IList<Tables.Users>> Users_GetUsersInGroupAsync(string Group_Name) => Context.Default.Users_GetUsersInGroupAsync(Group_Name: Group_Name);

        /// <summary>
        /// The two byte arrays are forwarded as the same array references; this wrapper neither
        /// copies nor checks them.
        /// </summary>
        public static  void Users_SetPassword(string User_Name, byte[] Password_Bytes, byte[] Salt_Bytes) => Context.Default.Users_SetPassword(User_Name: User_Name, Password_Bytes: Password_Bytes, Salt_Bytes: Salt_Bytes);

        public static Task Users_SetPasswordAsync(string User_Name, byte[] Password_Bytes, byte[] Salt_Bytes) => Context.Default.Users_SetPasswordAsync(User_Name: User_Name, Password_Bytes: Password_Bytes, Salt_Bytes: Salt_Bytes);
        #endregion
    }
}
