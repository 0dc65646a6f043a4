/*
 * Edits all variables of one scope as a single JSON object keyed by variable name. The scope is a
 * server, server role or environment, or global when all three ids are null. JsonVariableEditor
 * loads the scope's rows and serializes them when it is built. On Save, GetVariableDifferences
 * reparses the text, checks every name and sorts entries into added, updated and deleted sets. The
 * Save handler then applies those sets in one database transaction. Any exception on the way is
 * shown in an error box that stays hidden until then, and the modal stays open.
 */
using System;
using ButtonLinks = Privobex.Web.Controls.ButtonLinks;
using SimpleHtml = Privobex.Web.Controls.SimpleHtml;
using System.Collections.Generic;
using System.Linq;
using Privobex.Data;
using Privobex.ExecutionEngine;
using Privobex.Otter.Data;
using static Privobex.Otter.Data.Tables;
using Privobex.Otter.Infrastructure;
using Privobex.Otter.Users;
using Privobex.Security;
using Privobex.Web;
using Privobex.Web.Controls;
using Privobex.Web.Controls.Layout;
using Privobex.Web.HttpArgs;
using Privobex.Web.PageFree;
using Newtonsoft.Json;

namespace Privobex.Otter.WebApplication.Pages.Variables
{
    [ModalPage(Width = 720, Height = 600)]
    [CanonicalUrl("/variables/edit-json")]
    [PageTitle("System Variables")]
    [SecuredTaskRequired(OtterSecuredTask.Variables_Manage)]
    internal sealed class EditJsonVariablesPage : OtterSimplePage
    {
        /// <summary>
        /// Copies the three scope ids from the context, so the editor opens on the scope currently
        /// being viewed.
        /// </summary>
        public static string BuildUrl(IOtterContext context) => BuildUrl(context.ServerId, context.ServerRoleId, context.EnvironmentId);
        public static string BuildUrl(int? serverId = null, int? serverRoleId = null, int? environmentId = null) => HttpArgumentProvider.BuildUrl<EditJsonVariablesPage>(Arg("ServerId", serverId), Arg("ServerRoleId", serverRoleId), Arg("EnvironmentId", environmentId));

        /// <summary>
        /// The same three ids pick the rows that are loaded and the scope given to new variables,
        /// so edits stay inside the scope the page was opened with.
        /// </summary>
        [QueryStringArgument(IsOptional = true)]
        public int? ServerId { get; set; }
        [QueryStringArgument(IsOptional = true)]
        public int? ServerRoleId { get; set; }
        [QueryStringArgument(IsOptional = true)]
        public int? EnvironmentId { get; set; }

        protected override void CreateChildControls()
        {
            // The editor queries the database in its constructor, so the JSON reflects the rows as
            // they were when the page was built.
            var ctlEditor = new JsonVariableEditor(this.ServerId, this.ServerRoleId, this.EnvironmentId);
            var ctlError = new InfoBox
            {
                Visible = false,
                BoxType = InfoBoxType.Error
            };

            var cmdSave = new ButtonLinks.PostBackButtonLink("Save", () =>
            {
                try
                {
                    // This throws on malformed JSON or an invalid variable name, and it runs
                    // before the transaction opens, so such errors write nothing.
                    var differences = ctlEditor.GetVariableDifferences();

                    using (var context = new DB.Context())
                    {
                        // CommitTransaction is reached only if every create, update and delete
                        // call returns normally; an exception jumps to the catch block without
                        // committing.
                        context.BeginTransaction();

                        foreach (var add in differences.Added)
                        {
                            // New variables take their scope from the page and their type code
                            // from the JSON. Variable_Id is null so a row is created, and the
                            // value is stored as UTF-8 bytes of the JSON string.
                            context.Variables_CreateOrUpdateVariable(
                                Variable_Name: add.Key,
                                ValueType_Code: add.Value.TypeCode,
                                Variable_Value: PrivobexLib.UTF8Encoding.GetBytes(add.Value.Value),
                                Server_Id: this.ServerId,
                                Environment_Id: this.EnvironmentId,
                                ServerRole_Id: this.ServerRoleId,
                                Sensitive_Indicator: add.Value.Sensitive,
                                EvaluateVariables_Indicator: false,
                                Variable_Id: null
                            );
                        }

                        foreach (var modified in differences.Updated)
                        {
                            // Updated rows keep the name, type code, scope ids, evaluate flag and
                            // id of the existing row. Only the value and the sensitive flag come
                            // from the JSON, so a changed type code or a case-only rename of an
                            // existing variable is not saved.
                            context.Variables_CreateOrUpdateVariable(
                                Variable_Name: modified.Key.Variable_Name,
                                ValueType_Code: modified.Key.ValueType_Code,
                                Variable_Value: PrivobexLib.UTF8Encoding.GetBytes(modified.Value.Value),
                                Server_Id: modified.Key.Server_Id,
                                Environment_Id: modified.Key.Environment_Id,
                                ServerRole_Id: modified.Key.ServerRole_Id,
                                Sensitive_Indicator: modified.Value.Sensitive,
                                EvaluateVariables_Indicator: modified.Key.EvaluateVariables_Indicator,
                                Variable_Id: modified.Key.Variable_Id
                            );
                        }

                        foreach (var delete in differences.Deleted)
                        {
                            // Deletion uses only the row id; the name and scope are not needed.
                            context.Variables_DeleteVariable(delete.Variable_Id);
                        }
                        context.CommitTransaction();
                    }

                    this.CloseModalWindow(true);
                }
                catch (Exception ex)
                {
                    // The message of the caught exception is appended as a paragraph, and the
                    // modal is not closed, so the user can correct the JSON and save again.
                    ctlError.Visible = true;
                    ctlError.Controls.Add(new SimpleHtml.P("There was an error saving the variables JSON: " + ex.Message));
                }
            });

            AhControls.Add(
                this.MainContent,
                ctlError,
                new SlimFormField("Scope:", string.Join(", ", EnumerateScopeNames())),
                new SlimFormField("Variable JSON:", ctlEditor) { HelpText = JsonVariableEditor.HelpText },
                new ActionButtonContainer(
                    cmdSave,
                    new ButtonLinks.CloseModalButtonLink()
                )
            );
        }

        /// <summary>
        /// Yields one label per non-null scope id, in the order server, server role, environment.
        /// For example, ServerId 3 with the others null gives only "Server: " plus that server's
        /// name. Each label costs one database lookup.
        /// </summary>
        private IEnumerable<string> EnumerateScopeNames()
        {
            if (this.ServerId != null)
                yield return "Server: " + DB.Servers_GetServerSlim(this.ServerId).Server_Name;
            if (this.ServerRoleId != null)
                yield return "Server role: " + DB.ServerRoles_GetServerRole(this.ServerRoleId).ServerRole_Name;
            if (this.EnvironmentId != null)
                yield return "Environment: " + DB.Environments_GetEnvironment(this.EnvironmentId).Environment_Name;
            // "Global" appears only when all three ids are null, which matches how the scope is
            // passed to the variable queries.
            if (new[]{this.ServerId,this.ServerRoleId,this.EnvironmentId}.All(i=>i==null))
                yield return "Global";
        }

        /// <summary>
        /// Holds the JSON code editor and converts between the scope's database rows and the edited
        /// text.
        /// </summary>
        private sealed class JsonVariableEditor : SimpleHtml.Div
        {
            private const string DocLink = "<a target=\"_blank\" href=\"http://docs.example/reference/api/variables\">Variables Management API documentation</a>.";

            private readonly SimpleCodeEditor txtJson;

            public JsonVariableEditor(int? serverId, int? serverRoleId, int? environmentId)
            {
                this.ServerId = serverId;
                this.ServerRoleId = serverRoleId;
                this.EnvironmentId = environmentId;
                // The query takes server, environment, server role in that order, unlike the
                // constructor's parameters; GetVariableDifferences uses the same order.
                var variables = DB.Variables_GetVariablesForScope(this.ServerId, this.EnvironmentId, this.ServerRoleId);
                // Rows become a name-to-model dictionary before serializing. ToDictionary throws
                // if two rows in the scope share a name.
                this.txtJson = new SimpleCodeEditor
                {
                    Text = JsonConvert.SerializeObject(
                        variables.Select(v => new { Name = v.Variable_Name, Json = new VariableValueJsonModel(v) }).ToDictionary(v => v.Name, v => v.Json),
                        Formatting.Indented
                    ),
                    Mode = "json",
                    Height = 450,
                    Width = 400,
                    DarkMode = UserConfig.DarkMode
                };
                this.Controls.Add(new SimpleHtml.Div(this.txtJson));
            }

            public int? ServerId { get; }
            public int? ServerRoleId { get; }
            public int? EnvironmentId { get; }

            public VariableDifferences GetVariableDifferences()
            {
                var differences = new VariableDifferences();

                // Rows are reloaded at save time rather than reused from the constructor, so the
                // diff is against the current database state.
                var existingVariables = DB.Context.Default.Variables_GetVariablesForScope(this.ServerId, this.EnvironmentId, this.ServerRoleId);
                // The result uses the case-insensitive VariableDictionary, so a JSON key "port"
                // matches an existing row named "Port".
                var newVariables = JsonConvert.DeserializeObject<VariableDictionary>(this.txtJson.Text);

                foreach (var nv in newVariables)
                {
                    // The type code picks the name prefix: "M" gives %, "V" gives @, and anything
                    // else gives $. For example, key Port with type "S" is parsed as "$Port".
                    // Parse rejecting a name aborts the save before any write.
                    var nvtype = nv.Value.TypeCode == "M" ? "%" : nv.Value.TypeCode == "V" ? "@" : "$";
                    RuntimeVariableName.Parse(nvtype + nv.Key);
                }

                foreach (var ev in existingVariables)
                {
                    var nv = newVariables.GetValueOrDefault(ev.Variable_Name);
                    // A missing name, or a JSON entry whose value is null, is treated as a
                    // deletion.
                    if (nv?.Value == null)
                    {
                        // exists but not specified
                        differences.Deleted.Add(ev);
                    }
                    else if (nv.Value != PrivobexLib.UTF8Encoding.GetString(ev.Variable_Value) || nv.Sensitive != ev.Sensitive_Indicator)
                    {
                        // exists and is different
                        differences.Updated[ev] = nv;
                    }

                    // Every existing name is removed, whether deleted, updated or unchanged, so
                    // only names with no existing row remain for the next loop. Changes are
                    // detected by comparing the string with the UTF-8 decoded stored bytes and the
                    // sensitive flag; a type code change alone is not detected.
                    newVariables.Remove(ev.Variable_Name);
                }

                // These names keep the spelling used in the JSON key.
                foreach (var nv in newVariables)
                {
                    // doesn't exist yet
                    differences.Added[nv.Key] = nv.Value;
                }

                return differences;
            }

            /// <summary>
            /// Static and shared by every page instance; the link text is inserted as HTML through
            /// LiteralHtml.
            /// </summary>
            public static LiteralHtml HelpText = new LiteralHtml("For information on the JSON format, visit the " + DocLink, false);
        }

        /// <summary>
        /// Keys compare with OrdinalIgnoreCase, which drives the case-insensitive matching against
        /// existing variable names.
        /// </summary>
        private sealed class VariableDictionary : Dictionary<string, VariableValueJsonModel>
        {
            public VariableDictionary()
                : base(StringComparer.OrdinalIgnoreCase)
            {
            }
        }

        /// <summary>
        /// Added is keyed by the new name. Updated pairs each existing row with its edited model.
        /// Deleted lists the rows to remove by id.
        /// </summary>
        private sealed class VariableDifferences
        {
            public VariableDifferences()
            {
                this.Added = new VariableDictionary();
                this.Updated = new Dictionary<Privobex.Otter.Data.Tables.Variables, VariableValueJsonModel>();
                this.Deleted = new List<Privobex.Otter.Data.Tables.Variables>();
            }

            public IDictionary<string, VariableValueJsonModel> Added { get; }
            public IDictionary<Privobex.Otter.Data.Tables.Variables, VariableValueJsonModel> Updated { get; }
            public IList<Privobex.Otter.Data.Tables.Variables> Deleted { get; }
        }
    }
}
