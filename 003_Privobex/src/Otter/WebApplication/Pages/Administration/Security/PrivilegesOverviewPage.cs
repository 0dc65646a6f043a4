/*
 * Builds an administration page that lists security privileges for one user directory, grouped by
 * principal and role, and lets single privileges be deleted. The first load uses the optional
 * query-string directory id, or the configured web directory when none is given. ProcessData
 * rebuilds the whole model from the database for the directory id sent back in the posted model.
 * GetData joins privileges with roles and role tasks, and DeletePrivilege removes one privilege,
 * then clears the cached web user context.
 */
using Privobex.Otter.Web.Security;
using System.Collections.Generic;
using System.Linq;
using static Privobex.PrivobexLib;
using Privobex.Otter.Data;
using static Privobex.Otter.Data.Tables;
using Privobex.Web;
using Privobex.Web.ClientResources;
using Privobex.Web.DP;
using Privobex.Web.Handlers;
using Privobex.Web.HttpArgs;
using Privobex.Web.PageFree;
using Privobex.Otter.WebApplication.Security;

namespace Privobex.Otter.WebApplication.Pages.Administration.Security
{
    [PageTitle("Manage Privileges")]
    [CanonicalUrl("/administration/security/privileges")]
    internal sealed class PrivilegesOverviewPage : OtterDpPageBase<PrivilegesOverviewPage.Model>
    {
        /// <summary>
        /// When this is absent, the page falls back to OtterConfig.Web.UserDirectoryId.
        /// </summary>
        [QueryStringArgument(IsOptional = true)]
        public int? UserDirectoryId { get; set; }

        /// <summary>
        /// Produces this page's URL with the given id as the UserDirectoryId query argument.
        /// </summary>
        public static string BuildUrl(int? userDirectoryId = null)
        {
            return HttpArgumentProvider.BuildUrl<PrivilegesOverviewPage>(
                Arg("UserDirectoryId", userDirectoryId)
            );
        }

        protected override void IncludePageClientResources()
        {
            base.IncludePageClientResources();
            this.IncludeClientResource(PrivobexLibCR.dp_filter);
        }

        public override Model CreateInitialData()
        {
            // The same fallback is applied to both data and directoryId, so the listed privileges
            // always match the selected directory.
            return new Model
            {
                data = GetData(UserDirectoryId ?? OtterConfig.Web.UserDirectoryId),
                directoryId = UserDirectoryId ?? OtterConfig.Web.UserDirectoryId,
                directories = from d in DB.UserDirectories_GetDirectories()
                              orderby d.UserDirectory_Name
                              select new DirectoryData
                              {
                                  id = d.UserDirectory_Id,
                                  name = d.UserDirectory_Name
                              }
            };
        }

        /// <summary>
        /// Only directoryId is read from the posted model; data and directories are queried again
        /// rather than taken from the client.
        /// </summary>
        public override Model ProcessData(Model data)
        {
            return new Model
            {
                data = GetData(data.directoryId),
                directoryId = data.directoryId,
                directories = from d in DB.UserDirectories_GetDirectories()
                              orderby d.UserDirectory_Name
                              select new DirectoryData
                              {
                                  id = d.UserDirectory_Id,
                                  name = d.UserDirectory_Name
                              }
            };
        }

        [AjaxMethod]
        private static IEnumerable<PrivilegeData> GetData(int directoryId)
        {
            // The inner join below keeps only privileges whose Role_Id appears in rolesData.Roles;
            // the group join attaches each role's tasks.
            IList<Privileges_Extended> pData = DB.Security_GetPrivileges(directoryId, null);
            var rolesData = DB.Security_GetRoles(true);

            // A role with no name is labelled by its task names, so tasks "Read" and "Write" give
            // "Read, Write". Rows are grouped on principal plus that label, so two roles with the
            // same label merge into one entry for a principal.
            return from p in pData
                   join r in rolesData.Roles on p.Role_Id equals r.Role_Id
                   join t in rolesData.RoleTasks_Extended on r.Role_Id equals t.Role_Id into roleTasks
                   let roleName = r.Role_Name ??
                     string.Join(", ", from t in roleTasks select t.Task_Name)
                   group p by new { p.Principal_Name, roleName } into g
                   orderby g.Key.Principal_Name, g.Key.roleName
                   select new PrivilegeData
                   {
                       // Scopes sort by privilege type code, then environment-bound rows before
                       // system-wide ones (descending puts true first), then by environment name.
                       principalName = g.Key.Principal_Name,
                       roleName = g.Key.roleName,
                       scopes = from s in g
                                orderby s.PrivilegeType_Code, s.Environment_Id.HasValue descending,
                                    s.Environment_Id.HasValue descending, s.Environment_Name
                                select new ScopeData
                                {
                                    // A null environment name is shown as "(System)", and the
                                    // flags mark code "D" as deny and a set Environment_Id as
                                    // environment-bound.
                                    privilegeId = s.Privilege_Id,
                                    environment = s.Environment_Name.CoalesceStr("(System)"),
                                    privilegeType = s.PrivilegeType_Code,
                                    scopeClass = new ScopeClassData
                                    {
                                        deny = (s.PrivilegeType_Code == "D"),
                                        environment = s.Environment_Id != null
                                    }
                                }
                   };
        }

        [AjaxMethod]
        private static void DeletePrivilege(int privilegeId, int directoryId)
        {
            // The web user context cache is cleared after the removal, once the privilege is gone.
            DB.Security_RemovePrivilege(privilegeId);
            WebUserContext.InvalidateCache();
        }

        /// <summary>
        /// Page state passed between CreateInitialData and ProcessData; directoryId picks the
        /// directory whose privileges data holds.
        /// </summary>
        public class Model
        {
            public IEnumerable<PrivilegeData> data { get; set; }
            public int directoryId { get; set; }
            public IEnumerable<DirectoryData> directories { get; set; }
        }
        /// <summary>
        /// One user directory, used to fill the list of directories sorted by name.
        /// </summary>
        public class DirectoryData
        {
            public int id { get; set; }
            public string name { get; set; }
        }
        /// <summary>
        /// One principal and role label with every scope granted under it.
        /// </summary>
        public class PrivilegeData
        {
            public string principalName { get; set; }
            public string roleName { get; set; }
            public IEnumerable<ScopeData> scopes { get; set; }
        }
        /// <summary>
        /// One privilege row; privilegeId is the value DeletePrivilege expects.
        /// </summary>
        public class ScopeData
        {
            public int privilegeId { get; set; }
            public string environment { get; set; }
            public string privilegeType { get; set; }
            public ScopeClassData scopeClass { get; set; }
        }
        public class ScopeClassData
        {
            /// <summary>
            /// True when the privilege has an Environment_Id; deny is true only for type code "D".
            /// </summary>
            public bool environment { get; set; }
            public bool deny { get; set; }
        }
    }
}
