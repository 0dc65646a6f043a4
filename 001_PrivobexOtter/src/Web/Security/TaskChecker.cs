using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using Privobex.Agents;
using Privobex.Diagnostics;
using Privobex.Extensibility.UserDirectories;
using Privobex.Licensing;
using Privobex.Otter.Data;
using static Privobex.Otter.Data.Tables;
using Privobex.Otter.Licensing;
using Privobex.Security;
using Privobex.Web;

namespace Privobex.Otter.Web.Security
{
    public sealed class TaskChecker : ITaskChecker
    {
        private readonly ConcurrentDictionary<IUserDirectoryUser, Privilege[]> userPrivileges;
        private readonly Privilege[] allPrivileges;
        private readonly SortedList<OtterSecuredTask, TaskScopeInfo> scopingRules;
        private readonly Func<IUserDirectoryUser, Privilege[]> getUserPrivileges;
        private readonly bool isExpressEdition;

        public TaskChecker()
        {
            this.userPrivileges = new ConcurrentDictionary<IUserDirectoryUser, Privilege[]>();
            // With no license or no key, the edition is treated as not express.
            this.isExpressEdition = LicensingInformation.Current?.LicenseKey?.LicenseType == OtterLicenseType.Express;

            var storedTasks = DB.Security_GetTasks();
            var roles = DB.Security_GetRoles();
            var roleTasks = DB.Security_GetRoleTasks();

            var allRoles = roles.GroupJoin(roleTasks, r => r.Role_Id, t => t.Role_Id, (r, tasks) => new Role(r, tasks)).ToDictionary(r => r.Id);
            // The indexer throws KeyNotFoundException if a privilege names a role that was not
            // loaded, so the whole checker fails to construct.
            this.allPrivileges = DB.Security_GetPrivileges().Select(p => new Privilege(p, allRoles[p.Role_Id])).ToArray();

            // ToDictionary throws if two stored tasks share a Task_Id. A task missing here falls
            // back to GetScopingRule's default.
            this.scopingRules = new SortedList<OtterSecuredTask, TaskScopeInfo>(
                storedTasks.ToDictionary(t => (OtterSecuredTask)t.Task_Id, t => new TaskScopeInfo(t.EnvironmentScopable_Indicator))
            );

            this.getUserPrivileges = this.BuildUserPrivileges;
        }

        /// <summary>
        /// Returns whether the specified user has permission to perform any task on the system.
        /// </summary>
        /// <param name="user">User to look up.</param>
        /// <returns>True if user has permission to perform any task on the system; otherwise false.</returns>
        public bool CanPerformAnyTask(IUserDirectoryUser user)
        {
            // The list is built once per user object and kept for the lifetime of this checker, so
            // later changes to grants or group membership are not picked up. Equal user keys share
            // one entry.
            var privileges = this.userPrivileges.GetOrAdd(user, getUserPrivileges);
            if (privileges.Length == 0)
                return false;

            // Any grant counts, whatever its task or environment.
            foreach (var priv in privileges)
            {
                if (!priv.IsDeny)
                    return true;
            }

            return false;
        }
        /// <summary>
        /// Returns a value indicating whether the specified user has privilege to perform the specified task.
        /// </summary>
        /// <param name="user">User to look up.</param>
        /// <param name="task">Task to look up.</param>
        /// <param name="environmentId">ID of environment to check.</param>
        /// <returns>True if user has privilege to perform task; otherwise false.</returns>
        public bool CanPerformTask(IUserDirectoryUser user, OtterSecuredTask task, int? environmentId = null)
        {
            // A deny returns a negative id and no match returns 0, so both read as false.
            return FindPrivilege(user, new ScopedTask(task, environmentId)) > 0;
        }
        /// <summary>
        /// Gets all of the tasks that the user has been granted but not denied.</summary>
        /// <param name="user">User to retrieve permissions for.</param>
        /// <param name="environmentId">Environment ID to check.</param>
        /// <returns>Privileges for the user.</returns>
        public IEnumerable<OtterSecuredTask> GetEffectivePrivileges(IUserDirectoryUser user, int? environmentId = null)
        {
            // A null environment becomes 0, which means global only. See FindPrivilegeInternal.
            return this.GetEffectivePrivilegesInternal(user, environmentId ?? 0);
        }

        private IEnumerable<OtterSecuredTask> GetEffectivePrivilegesInternal(IUserDirectoryUser user, int environmentId)
        {
            if (user == null)
                throw new ArgumentNullException(nameof(user));

            var privileges = userPrivileges.GetOrAdd(user, getUserPrivileges);
            // ToArray evaluates the query now, against the cached list, instead of deferring it.
            return
                (from t in Enum.GetValues(typeof(OtterSecuredTask)).Cast<OtterSecuredTask>()
                 where this.FindPrivilegeInternal(privileges, t, environmentId) > 0
                 select t).ToArray();
        }
        /// <summary>
        /// Finds the specified user privilege. Returns 0 if the specific privilege does not apply to this user.
        /// </summary>
        /// <param name="user">Principal to look up.</param>
        /// <param name="scopedTask">Task and optional environment to look up.</param>
        /// <returns>Positive number if the user has privilege; negative number if the privilege is explicitly denied; or 0 if the privilege is not found.</returns>
        public int FindPrivilege(IUserDirectoryUser user, in ScopedTask scopedTask)
        {
            var privileges = userPrivileges.GetOrAdd(user, getUserPrivileges);
            return scopedTask.EnvironmentId.HasValue
                ? this.FindEnvironmentTaskInternal(privileges, (OtterSecuredTask)scopedTask.Task, scopedTask.EnvironmentId.Value)
                : this.FindGlobalTaskInternal(privileges, (OtterSecuredTask)scopedTask.Task);
        }

        /// <summary>
        /// The first match wins and returns its signed id. With environment 0, every scoped
        /// privilege is skipped, so only global privileges count.
        /// </summary>
        private int FindPrivilegeInternal(Privilege[] privileges, OtterSecuredTask task, int environmentId)
        {
            foreach (var p in privileges)
            {
                // if this privilege is scoped to an environment, ignore it if it's scoped to a different one
                if (p.IsEnvironmentScoped && p.EnvironmentId != environmentId)
                    continue;

                // check if this priv is relevant
                if (p.Role.Tasks.Contains(task))
                {
                    // return negative ID if this privilege is denied
                    if (p.IsDeny)
                        return -p.Id;
                    else
                        return p.Id;
                }
            }

            return 0;
        }
        private int FindGlobalTaskInternal(Privilege[] privileges, OtterSecuredTask task)
        {
            var taskScopingRule = this.GetScopingRule(task);

            foreach (var p in privileges)
            {
                // ignore privs scoped to environments if the current task is environment scoped
                if (p.IsEnvironmentScoped && taskScopingRule.EnvironmentScopable)
                    continue;

                // check if this priv is relevant
                if (p.Role.Tasks.Contains(task))
                    return Negate(p.Id, !p.IsDeny);
            }

            return 0;
        }
        private int FindEnvironmentTaskInternal(Privilege[] privileges, OtterSecuredTask task, int environmentId)
        {
            var taskScopingRule = this.GetScopingRule(task);

            foreach (var p in privileges)
            {
                // ignore not this environment privs right off
                if (p.IsEnvironmentScoped && p.EnvironmentId != environmentId && taskScopingRule.EnvironmentScopable)
                    continue;

                // check if this priv is relevant
                if (p.Role.Tasks.Contains(task))
                    return Negate(p.Id, !p.IsDeny);
            }

            return 0;
        }
        private Privilege[] BuildUserPrivileges(IUserDirectoryUser user)
        {
            // privilege-wise this is equivalent to membership in the built-in "Administrators" group
            if(this.isExpressEdition)
            {
                // In the express edition the user only has to match at least one grant. Denies are
                // dropped before that test, so a user with only denies gets nothing.
                var privs = this.allPrivileges
                    .Where(p => ((!p.IsGroupPrincipal && string.Equals(p.PrincipalName, user.Name, StringComparison.OrdinalIgnoreCase) || (p.IsGroupPrincipal && IsMemberOfGroup(user, p.PrincipalName)))))
                    .Where(p => !p.IsDeny)
                    .OrderBy(p => p.IsGroupPrincipal)           // individual principals override group principals
                    .ThenBy(p => p.EnvironmentId == 0)       // global privs override any application environment specific privs
                    .ThenByDescending(p => p.IsDeny)       // deny privs override grant privs
                    .ToArray();

                // This empty array is cached like any other result, so CanPerformAnyTask returns
                // false for this user from then on.
                if (privs.Length == 0)
                    return new Privilege[0];

                // Once that test passes, the user receives every grant in the system, whatever
                // principal it was given to. No deny is ever applied in this branch.
                return this.allPrivileges
                    .Where(p => !p.IsDeny)
                    .OrderBy(p => p.IsGroupPrincipal)           // individual principals override group principals
                    .ThenBy(p => p.EnvironmentId == 0)       // global privs override any application environment specific privs
                    .ThenByDescending(p => p.IsDeny)       // deny privs override grant privs
                    .ToArray();
            }
            else
            {
            // The lookups return the first privilege whose role holds the task, so this sort order
            // alone decides precedence between conflicting entries.
            return this.allPrivileges
                .Where(p => ((!p.IsGroupPrincipal && string.Equals(p.PrincipalName, user.Name, StringComparison.OrdinalIgnoreCase) || (p.IsGroupPrincipal && IsMemberOfGroup(user, p.PrincipalName)))))
                .OrderBy(p => p.IsGroupPrincipal)           // individual principals override group principals
                .ThenBy(p => p.EnvironmentId == 0)       // global privs override any application environment specific privs
                .ThenByDescending(p => p.IsDeny)       // deny privs override grant privs
                .ToArray();
            }
        }
        private TaskScopeInfo GetScopingRule(OtterSecuredTask task)
        {
            if (!this.scopingRules.TryGetValue(task, out TaskScopeInfo rule))
            {
                Logger.Log(MessageLevel.Error, "Invalid task evaluation attempted: " + task);
                // The default has EnvironmentScopable false, so an unknown task is treated as one
                // that cannot be scoped rather than being rejected.
                return default;
            }

            return rule;
        }
        private static bool IsMemberOfGroup(IUserDirectoryUser user, string groupName)
        {
            // Everyone matches every user, including the anonymous one. Authenticated matches
            // every user except one named like AnonymousUser. Both comparisons ignore case.
            if (string.Equals(groupName, UserDirectory.EveryoneGroup.Name, StringComparison.OrdinalIgnoreCase))
                return true;
            if (string.Equals(groupName, UserDirectory.AuthenticatedGroup.Name, StringComparison.OrdinalIgnoreCase))
                return !string.Equals(user.Name, UserDirectory.AnonymousUser.Name, StringComparison.OrdinalIgnoreCase);

            return user.IsMemberOfGroup(groupName);
        }
        /// <summary>
        /// For example, privilege 7 becomes -7 when it is a deny and stays 7 when it is a grant.
        /// </summary>
        private static int Negate(int id, bool grant) => grant ? id : -id;

        int ITaskChecker.FindPrivilege(IUserDirectoryUser user, in ScopedTask scopedTask) => this.FindPrivilege(user, scopedTask);

        private sealed class Role
        {
            public Role(Roles role, IEnumerable<RoleTasks_Extended> tasks)
            {
                this.Id = role.Role_Id;
                this.Name = role.Role_Name;
                // SortedSet drops duplicate task ids, and Contains lookups cost log n.
                this.Tasks = new SortedSet<OtterSecuredTask>(tasks.Select(t => (OtterSecuredTask)t.Task_Id).ToList());
            }
            public int Id { get; }
            public string Name { get; }
            public SortedSet<OtterSecuredTask> Tasks { get; }
        }

        private sealed class Privilege : IComparable<Privilege>
        {
            public Privilege(Privileges_Extended privilege, Role role)
            {
                this.Id = privilege.Privilege_Id;
                this.Role = role;
                this.PrincipalName = privilege.Principal_Name;
                // Any code other than "G" counts as an individual user, and any code other than
                // "D" counts as a grant.
                this.IsGroupPrincipal = privilege.PrincipalType_Code == "G";
                this.IsDeny = privilege.PrivilegeType_Code == "D";
                // A null Environment_Id maps to 0, which marks the privilege as global. A stored
                // environment id of 0 would also read as global.
                this.EnvironmentId = privilege.Environment_Id ?? 0;
            }
            public int Id { get; }
            public int EnvironmentId { get; }
            public Role Role { get; }
            public string PrincipalName { get; }
            public bool IsGroupPrincipal { get; }
            public bool IsDeny { get; }
            public bool IsEnvironmentScoped => this.EnvironmentId != 0;

            /// <summary>
            /// Individual principals sort before groups. Then environment-scoped entries sort
            /// before global ones, because the result is negated. Then denies sort before grants.
            /// </summary>
            public int CompareTo(Privilege other)
            {
                int result;

                result = this.IsGroupPrincipal.CompareTo(other.IsGroupPrincipal);
                if (result != 0)
                    return result;

                result = (this.EnvironmentId != 0).CompareTo(other.EnvironmentId != 0);
                if (result != 0)
                    return -result;

                return -this.IsDeny.CompareTo(other.IsDeny);
            }
        }

        private readonly struct TaskScopeInfo
        {
            private readonly bool environmentScopable;

            public TaskScopeInfo(bool environmentScopable) => this.environmentScopable = environmentScopable;
            public bool EnvironmentScopable => this.environmentScopable;
        }
    }
}
