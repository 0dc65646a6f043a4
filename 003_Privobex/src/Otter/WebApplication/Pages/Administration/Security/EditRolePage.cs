/*
 * Builds a modal page that creates a security role, or edits one when a role id is in the query
 * string, with a name, a description and a set of checked tasks. On load, an existing role fills
 * the inputs and pre-checks its tasks, and a client-side init script receives the name input id,
 * two info-box ids and a JSON list of built-in names. The nested checkbox list reads every task
 * from the database, groups it under a heading taken from the text before the first underscore,
 * and turns the checked ones back into a comma-separated id string. That string is what the save
 * button writes.
 */
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;
using Privobex.Otter.Data;
using static Privobex.Otter.Data.Tables;
using Privobex.Otter.Web.Security;
using Privobex.Security;
using Privobex.Web.ClientResources;
using Privobex.Web.Controls;
using Privobex.Web.Controls.ButtonLinks;
using Privobex.Web.Controls.Layout;
using Privobex.Web.Controls.SimpleHtml;
using Privobex.Web.HttpArgs;
using Privobex.Web.PageFree;
using Tasks = Privobex.Otter.Data.Tables.Tasks;

namespace Privobex.Otter.WebApplication.Pages.Administration.Security
{
    [ModalPage(Height = 600, MinimumWidth = 800)]
    [PageTitle("Edit Task")]
    [CanonicalUrl("/administration/security/tasks/edit")]
    [SecuredTaskRequired(OtterSecuredTask.Admin_ConfigureOtter)]
    internal sealed class EditRolePage : OtterSimplePage
    {
        [QueryStringArgument(IsOptional = true)]
        public int? RoleId { get; set; }

        public static string BuildUrl(int? roleId = null)
        {
            return HttpArgumentProvider.BuildUrl<EditRolePage>(Arg("RoleId", roleId));
        }

        protected override void CreateChildControls()
        {
            var txtRoleName = new AhTextInput { Required = true, MaxLength = 50, IsIdRequired = true };
            var txtRoleDesc = new AhTextArea();
            var ctlTasks = new GroupedTaskCheckBoxList();


            // A null RoleId means create mode, so nothing is loaded and the form starts empty.
            if (this.RoleId != null)
            {
                // Single throws if the id matches no role or more than one.
                var task = DB.Security_GetRoles(this.RoleId).Single();
                txtRoleName.Value = task.Role_Name;
                txtRoleDesc.Value = task.Role_Description;
                ctlTasks.SelectTasks(from t in DB.Security_GetRoleTasks(this.RoleId) select t.Task_Id);
            }

            // This has to run after the load above, because it reads the name that was just put
            // into txtRoleName.
            this.Title = this.RoleId != null ? "Edit " + txtRoleName.Value + " Task" : "Create New Task";

            var builtIns = new[] { "Administer", "Orchestrate", "Configure Environment", "View Environment", "View servers & configuration", "Run jobs using templates", "Create and schedule jobs", "Remediate configuration drift", "Manage servers & configuration" };
            // IsIdRequired gives this box an ID, which the init script below needs.
            var ctlBuiltInInfobox = new InfoBox(InfoBoxType.Information, new object[] { new B(), " is a built-in task. You can modify it, but note that future updates may change your ", "description or add additional attributes as features are added; so, as always, make sure to read the ", "upgrade notes before upgrading." })
            {
                IsIdRequired = true
            };

            var ctlScopable = new InfoBox(InfoBoxType.Information, "FYI: this task cannot be applied to a specific environment because one of the checked attributes is only applicable at the system level.")
            {
                IsIdRequired = true
            };

            // Runs on document ready with the generated control IDs, so both boxes and the name
            // input must exist before this string is built.
            this.HeadContent.Add(new RenderJQueryDocReadyDelegator(w => w.Write($"{nameof(EditRolePage)}_Init('{txtRoleName.ID}', '{ctlBuiltInInfobox.ID}', {PrivobexLib.Util.JavaScript.ToJson(builtIns)}, '{ctlScopable.ID}')")));
            this.MainContent.Add(
                ctlBuiltInInfobox,
                new SlimFormField("Name:", txtRoleName),
                new SlimFormField("Description:", txtRoleDesc),
                ctlScopable,
                ctlTasks,
                new ActionButtonContainer(
                    new PostBackButtonLink(this.RoleId != null ? "Save Task" : "Create Task", () =>
                    {
                        // Stops here when a validator fails, for example when the required name is
                        // empty.
                        if (!this.IsValid)
                            return;

                        // A null RoleId makes this call a create. The task list goes in as ids,
                        // for example "3,7,12".
                        DB.Security_CreateOrUpdateRole(this.RoleId, txtRoleName.Value, txtRoleDesc.Value, ctlTasks.SelectedItemsCsv);
                        // Runs only after the write returns; if the database call throws, the
                        // cache and the modal are left as they were.
                        Privobex.Otter.Web.Security.WebUserContext.InvalidateCache();
                        this.CloseModalWindow(true);
                    }),
                    new CloseModalButtonLink()
                    )
            );
        }

        protected override void AddSideBySideResources()
        {
            this.IncludeClientResource(this.GetSideBySideStyleSheetResource());
            this.IncludeClientResource(this.GetSideBySideJavascriptResource());
        }

        private sealed class GroupedTaskCheckBoxList : Div
        {
            /// <summary>
            /// Maps each checkbox to its task so that checked state can be turned back into task
            /// ids.
            /// </summary>
            private Dictionary<AhCheckboxInput, TaskInfo> taskCheckBoxes = new Dictionary<AhCheckboxInput, TaskInfo>();

            public GroupedTaskCheckBoxList()
            {
                this.Class = "role-task-container";

                string heading = null;
                Div groupList = null;
                // A new group opens whenever a task's heading differs from the one before it, so a
                // heading that shows up again after a different heading would start a second
                // group.
                foreach (var t in from t in DB.Security_GetTasks() orderby t.Task_Name select new TaskInfo(t))
                {
                    // On the first pass heading is still null, so a group is always created before
                    // groupList is used below.
                    if (heading != t.Heading)
                    {
                        groupList = new Div { Class = "task-list" };
                        groupList.Controls.Add(new H2(t.Heading));
                        this.Controls.Add(groupList);
                    }
                    heading = t.Heading;
                    var checkBox = new AhCheckboxInput { LabelText = t.Name };
                    if (t.EnvironmentScopable)
                    {
                        checkBox.Attributes.Add("data-environment-scopable", "true");
                        checkBox.LabelAttributes.Add("class", "environment-scopable");
                    }
                    this.taskCheckBoxes.Add(checkBox, t);
                    groupList.Controls.Add(new Span(checkBox));
                }
            }

            /// <summary>
            /// Returns an empty string when nothing is checked. Ids come out in the order the
            /// dictionary enumerates them.
            /// </summary>
            public string SelectedItemsCsv => string.Join(",", from p in this.taskCheckBoxes where p.Key.Checked select p.Value.Id.ToString());
            public void SelectTasks(IEnumerable<int> taskIds)
            {
                // The id sequence is enumerated once for every checkbox, and ids that match no
                // checkbox are ignored.
                foreach (var pair in this.taskCheckBoxes)
                    foreach (var id in taskIds)
                        if (pair.Value.Id == id)
                            pair.Key.Checked = true;
            }

            private struct TaskInfo
            {
                private Tasks task;

                public TaskInfo(Tasks task)
                {
                    this.task = task;

                    // Splits at the first underscore only; a task name with no underscore would
                    // make info[1] throw.
                    var info = task.Task_Name.Split(new[] { '_' }, 2);
                    this.Heading = FormatHeading(info[0]);
                    this.Name = FormatPascalCaseWithReplacements(info[1]);
                }

                public string Heading;
                public string Name;
                public int Id => this.task.Task_Id;
                public bool EnvironmentScopable => (bool)this.task.EnvironmentScopable_Indicator;

                /// <summary>
                /// For example, "Admin" becomes "Administration". The replace also hits "Admin"
                /// anywhere else in the prefix.
                /// </summary>
                private static string FormatHeading(string value) => FormatPascalCaseWithReplacements(value.Replace("Admin", "Administration"));
                /// <summary>
                /// The regex puts a space before each capital that is not at a word start, then the
                /// replacements fix known phrases: "ReDeployServer" becomes "Re-Deploy Server",
                /// "ProGetFeeds" becomes "ProGet Feeds" and "ViewOrEdit" becomes "View or Edit".
                /// </summary>
                private static string FormatPascalCaseWithReplacements(string value) => Regex.Replace(value, "(\\B[A-Z])", " $1").Replace("Re ", "Re-").Replace("Pro Get", "ProGet").Replace(" Or ", " or ");
            }
        }
    }
}
