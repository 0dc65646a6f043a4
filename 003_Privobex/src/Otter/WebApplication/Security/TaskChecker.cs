/*
 * Decides whether a directory user may perform a secured task, either globally or within one
 * environment, using role and privilege rows loaded from the database once per instance. The
 * constructor builds each role with its task set, loads every privilege row of one user directory,
 * and records for each task whether it can be scoped to an environment. Each check reads the
 * user's privileges from a concurrent cache. On first use the cache is filled by filtering all
 * privileges to those naming the user or one of the user's groups, then sorting them. The first
 * privilege in that order whose role includes the task decides the answer.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using System.Linq;
using Privobex.Diagnostics;
using Privobex.Otter.Data;
using Privobex.Otter.Data.Tables;
using Privobex.Otter.Extensibility.UserDirectories;

namespace Privobex.Otter.WebApplication.Security
{
    [SuppressMessage("Simplification", "RCS1118:Make class static.", Justification = "So the call to BuildUserPrivileges can be passed as a delegate.")]
    internal sealed class TaskChecker
    {
        /// <summary>
        /// Per-user cache of matched, ordered privileges, keyed by the user object as its own
        /// equality defines. Nothing here removes entries, so later database or group changes are
        /// not seen by this instance.
        /// </summary>
        private ConcurrentDictionary<IUserDirectoryUser, Privilege[]> userPrivileges = new ConcurrentDictionary<IUserDirectoryUser, Privilege[]>();

        /// <summary>
        /// Every privilege row of the directory given to the constructor, each resolved to its
        /// Role, later filtered per user by BuildUserPrivileges.
        /// </summary>
        private Privilege[] allPrivileges;

        /// <summary>
        /// Maps each known task id to whether it is environment-scopable. GetScopingRule treats a
        /// task missing from this list as not scopable.
        /// </summary>
        private System.Collections.Generic.SortedList<SecuredTask, TaskScopeInfo> scopingRules;

        /// <summary>
        /// Method group stored once, so GetOrAdd receives the same delegate on every check instead
        /// of a new conversion per call.
        /// </summary>
        private Func<IUserDirectoryUser, Privilege[]> getUserPrivileges;

        public TaskChecker() : this(OtterConfig.Web.UserDirectoryId)
        {
        }

        public TaskChecker(int directoryId)
        {
            {
                var roleInfo = DB.Security_GetRoles(true);
                var tasks = DB.Security_GetTasks();

                var roles = roleInfo.Roles.GroupJoin(roleInfo.RoleTasks_Extended, r => r.Role_Id, t => t.Role_Id, (r, t) => new Role(r, t)).ToDictionary(r => r.Id);

                // The roles indexer throws KeyNotFoundException if a privilege names a role that
                // the role query did not return.
                this.allPrivileges = DB.Security_GetPrivileges(directoryId, null).Select(p => new Privilege(p, roles[p.Role_Id])).ToArray();

                // Task ids are cast to SecuredTask. ToDictionary throws if the same Task_Id
                // appears twice.
                this.scopingRules = new SortedList<SecuredTask, TaskScopeInfo>(tasks.ToDictionary(t => (SecuredTask)t.Task_Id, t => new TaskScopeInfo(t.EnvironmentScopable_Indicator)));
            }
            this.getUserPrivileges = this.BuildUserPrivileges;
        }

        /// <summary>
        /// True when the user has at least one allow privilege, whatever its task or environment. A
        /// user with only deny privileges, or with none, gets false.
        /// </summary>
        public bool CanPerformAnyTask(IUserDirectoryUser user)
        {
            var privileges = userPrivileges.GetOrAdd(user, getUserPrivileges);

            if (privileges.Length == 0)
                return false;

            foreach (var p in privileges)
            {
                if (!p.IsDeny)
                    return true;
            }
            return false;
        }

        public bool CanPerformTask(IUserDirectoryUser user, SecuredTask task, int? environmentId = null)
        {
            var privileges = userPrivileges.GetOrAdd(user, getUserPrivileges);
            if (environmentId.HasValue)
                return this.CanPerformEnvironmentTaskInternal(privileges, task, environmentId.Value);
            else
                return this.CanPerformGlobalTaskInternal(privileges, task);
        }

        private bool CanPerformGlobalTaskInternal(Privilege[] privileges, SecuredTask task)
        {
            var ts = this.GetScopingRule(task);

            foreach (var p in privileges)
            {
                // An environment-scoped privilege counts here only when the task cannot be scoped,
                // so an environment-specific grant never answers a global question about a
                // scopable task.
                if (!p.IsEnvironmentScoped || !ts.EnvironmentScopable)
                {
                    // The first matching privilege wins. BuildUserPrivileges' ordering makes user
                    // entries beat group entries, scoped entries beat unscoped ones, and deny beat
                    // allow at equal rank.
                    if (p.Role.Tasks.Contains(task))
                        return !p.IsDeny;
                }
            }

            // No applicable privilege mentions the task, so the answer defaults to false.
            return false;
        }
        private bool CanPerformEnvironmentTaskInternal(Privilege[] privileges, SecuredTask task, int environmentId)
        {
            var ts = this.GetScopingRule(task);

            foreach (var p in privileges)
            {
                // For a scopable task, privileges scoped to any other environment are skipped.
                // Example: for scopable task T and environmentId 5, a user allow scoped to 5 sorts
                // ahead of an unscoped group deny, so the answer is true.
                if (!p.IsEnvironmentScoped || !ts.EnvironmentScopable || p.EnvironmentId == environmentId)
                {
                    if (p.Role.Tasks.Contains(task))
                        return !p.IsDeny;
                }
            }

            return false;
        }

        /// <summary>
        /// Matches user rows by case-insensitive name and group rows through user.IsMemberOfGroup.
        /// The result is then sorted: users before groups (false sorts first), scoped before
        /// unscoped, and deny before allow.
        /// </summary>
        private Privilege[] BuildUserPrivileges(IUserDirectoryUser user)
        {
            return
                this.allPrivileges
                    .Where(p =>
                        (!p.IsGroupPrincipal && string.Equals(p.PrincipalName, user.Name, StringComparison.OrdinalIgnoreCase))
                        || (p.IsGroupPrincipal && user.IsMemberOfGroup(p.PrincipalName))
                    )
                    .OrderBy(p => p.IsGroupPrincipal)
                    .ThenBy(p => p.EnvironmentId == 0)
                    .ThenByDescending(p => p.IsDeny)
                    .ToArray();
        }
        /// <summary>
        /// An unknown task is logged as an error and yields the default struct. Its
        /// EnvironmentScopable is false, so the task is then treated as unscoped.
        /// </summary>
        private TaskScopeInfo GetScopingRule(SecuredTask task)
        {
            TaskScopeInfo info;
            if (!this.scopingRules.TryGetValue(task, out info))
            {
                Logger.Log(MessageLevel.Error, "Invalid task evaluation attempted: " + task, null, null);
                return default(TaskScopeInfo);
            }

            return info;
        }
        private bool MatchesScopingRules(Privilege p, SecuredTask task)
        {
            var ts = this.GetScopingRule(task);
            return (p.IsEnvironmentScoped && ts.EnvironmentScopable) || !ts.EnvironmentScopable;
        }
        private struct TaskScopeInfo
        {
            private bool environmentScopable;
            public TaskScopeInfo(bool environmentScopable)
            {
                this.environmentScopable = environmentScopable;
            }
            public bool EnvironmentScopable => this.environmentScopable;
        }
        /// <summary>
        /// One privilege row resolved against its Role. An EnvironmentId of 0 stands for a row with
        /// no environment, and IsEnvironmentScoped relies on this.
        /// </summary>
        private sealed class Privilege : IComparable<Privilege>
        {
            public Privilege(Privileges_Extended privilege, Role role)
            {
                this.Id = privilege.Privilege_Id;
                this.Role = role;
                this.PrincipalName = privilege.Principal_Name;
                // Only principal type code "G" marks a group; any other code is matched against
                // the user's name.
                this.IsGroupPrincipal = privilege.PrincipalType_Code == "G";
                this.IsDeny = privilege.PrivilegeType_Code == "D";
                this.EnvironmentId = privilege.Environment_Id ?? 0;
            }

            public int Id { get; private set; }
            public int EnvironmentId { get; private set; }
            public Role Role { get; private set; }
            public string PrincipalName { get; private set; }
            public bool IsGroupPrincipal { get; private set; }
            public bool IsDeny { get; private set; }
            public bool IsEnvironmentScoped => this.EnvironmentId != 0;

            /// <summary>
            /// Orders users before groups, scoped before unscoped, and deny before allow, which is
            /// the same precedence as the sort in BuildUserPrivileges.
            /// </summary>
            public int CompareTo(Privilege other)
            {
                var r = this.IsGroupPrincipal.CompareTo(other.IsGroupPrincipal);
                if (r != 0)
                    return r;

                r = (this.EnvironmentId != 0).CompareTo(other.EnvironmentId != 0);
                if (r != 0)
                    return -r;

                return -this.IsDeny.CompareTo(other.IsDeny);
            }
        }
        /// <summary>
        /// A role with the set of task ids granted by its RoleTasks rows. Every check tests this
        /// set with Tasks.Contains.
        /// </summary>
        private sealed class Role
        {
            public Role(Roles role, IEnumerable<RoleTasks_Extended> tasks)
            {
                this.Id = role.Role_Id;
                this.Name = role.Role_Name;
                this.Tasks = new SortedSet<SecuredTask>(tasks.Select(t => (SecuredTask)t.Task_Id).ToList());
            }

            public int Id { get; private set; }
            public string Name { get; private set; }
            public SortedSet<SecuredTask> Tasks { get; private set; }
        }
    }
}
