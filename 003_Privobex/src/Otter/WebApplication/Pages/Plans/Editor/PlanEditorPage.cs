/*
 * Serves the editor for one plan stored as a raft item, located by optional raft id (default raft
 * when absent), plan type and plan name from the query string. CreateInitialData reads the stored
 * script and turns it into the client model through ModelBuilder. ProcessData takes the edited
 * model back, regenerates script text from statements when needed, tidies the leading header
 * lines, rebuilds the model and, when asked to save, hands it to SaveData. SaveData writes,
 * renames or deletes the raft item. The Ajax methods feed the client palette (fixed blocks,
 * operations, raft templates and scripts), server and role names, credential names, and a JSON
 * round-trip of a single statement; the required privilege depends on plan type.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using Privobex.Data;
using Privobex.Extensibility.RaftRepositories;
using Privobex.ExecutionEngine;
using Privobex.Otter.Data;
using Privobex.Otter.PlanEditor;
using Privobex.Otter.Rafts;
using Privobex.Otter.Users;
using Privobex.Otter.Web.Security;
using Privobex.Otter.WebApplication.Controls.DP;
using Privobex.Otter.WebApplication.Resources;
using Privobex.Otter.WebApplication.Security;
using Privobex.Security;
using Privobex.Web.Controls;
using Privobex.Web.Handlers;
using Privobex.Web.HttpArgs;
using Privobex.Web.PageFree;
using Newtonsoft.Json;

namespace Privobex.Otter.WebApplication.Pages.Plans.Editor
{
    [CanonicalUrl("/plans/edit")]
    internal sealed class PlanEditorPage : OtterDpPageBase<TsPlanEditor>, IPrivilegesValidator
    {
        /// <summary>
        /// When null, CreateInitialData and SaveData both fall back to RaftId.DefaultRaftId, so a
        /// missing raft id means the default raft.
        /// </summary>
        [QueryStringArgument(IsOptional = true)]
        public int? RaftId { get; set; }
        [QueryStringArgument]
        public RaftItemType PlanType { get; set; }
        [QueryStringArgument]
        public string PlanName { get; set; }
        /// <summary>
        /// Read only in SaveData: when set, a save also triggers the routine configuration runner
        /// for that server role.
        /// </summary>
        [QueryStringArgument(IsOptional = true)]
        public int? ServerRoleId { get; set; }
        [QueryStringArgument(IsOptional = true)]
        public int? ServerId { get; set; }
        [QueryStringArgument(IsOptional = true)]
        public string Version { get; set; }

        /// <summary>
        /// Returns the six fixed control-flow blocks; If/Else is seeded with one EqualityPredicate
        /// and Loop with a role iteration over $i, so a dropped block starts in a usable shape.
        /// </summary>
        [AjaxMethod]
        [ForceManualTaskValidation]
        private static IEnumerable<TsStatement> GetStatementBlocks()
        {
            return new[]
            {
                new TsStatement { StatementType = "WarnStatement", ShortDescription = "Change status" },
                new TsStatement { StatementType = "ThrowStatement", ShortDescription = "Raise error" },
                new TsStatement { StatementType = "PredicateStatement", ShortDescription = "If/Else", Predicates = new[] { new TsPredicate { PredicateType = "EqualityPredicate" } } },
                new TsStatement { StatementType = "TryStatement", ShortDescription = "Try/Catch" },
                new TsStatement { StatementType = "ConflatedIterationStatement", IterationType = "role", ShortDescription = "Loop", IterationVariableName = "$i" },
                new TsStatement { StatementType = "ConflatedBlockStatement", ShortDescription = "General" }
            };
        }
        /// <summary>
        /// Lazy iterator yielding Log and Set Variable first, then the operation components, then
        /// Await last. The operation sort key puts "1" for Windows, "2" for PrivobexCore, "9" for
        /// OtterCoreEx, and "5" plus the name for the rest, so an extension named Azure gets
        /// "5Azure" and lands after PrivobexCore and before OtterCoreEx.
        /// </summary>
        private static IEnumerable<TsLibraryStatement> GetAllStatementsExceptTemplatesAndScripts()
        {
            yield return new TsLibraryStatement
            {
                StatementType = "LogStatement",
                ShortDescription = "Log Text",
                LongDescription = "Writes text at Debug, Info, Warn, or Error to the execution log",
                Tags = new[] { "executions" }
            };

            yield return new TsLibraryStatement
            {
                StatementType = "AssignVariableStatement",
                ShortDescription = "Set Variable Value",
                VariableName = "$Variable",
                LongDescription = "Creates or assigns a value to a runtime variable",
                Tags = new[] { "executions", "variables" }
            };

            // Operations using the call-script editor are left out, since raft scripts are listed
            // by GetRaftStatements. Order is Windows first, then PrivobexCore, then other extensions
            // by name, then OtterCoreEx, each sorted by operation name.
            foreach (var t in TsLibraryStatement.FromOperationComponents(ExtensionsManager.GetComponentsByBaseClass<Privobex.Extensibility.Operations.Operation>().Where(operation => operation.ComponentType.GetCustomAttribute<Privobex.Web.Editors.Operations.UsesCallScriptEditorAttribute>() == null).OrderBy(s => s.ExtensionAssemblyName == "Windows" ? "1" : s.ExtensionAssemblyName == "PrivobexCore" ? "2" : s.ExtensionAssemblyName == "OtterCoreEx" ? "9" : "5" + s.ExtensionAssemblyName).ThenBy(operation => operation.Name)))
                yield return t;

            yield return new TsLibraryStatement
            {
                StatementType = "AwaitStatement",
                ShortDescription = "Await Asynchronous Operations",
                LongDescription = "Halts the execution of operations until other asynchronous operations have completed",
                Tags = new[] { "executions" }
            };
        }

        /// <summary>
        /// Opens the stored plan; TryBuild's return value is not used, so the model is returned
        /// whether or not parsing succeeded.
        /// </summary>
        public override TsPlanEditor CreateInitialData()
        {
            var itemId = new RaftItemId(this.RaftId.HasValue ? new RaftId(this.RaftId.Value) : Privobex.Otter.Rafts.RaftId.DefaultRaftId, this.PlanType, this.PlanName);

            var raftItem = RaftItems.GetItem(itemId);
            var readOnly = raftItem.IsReadOnly;
            // A raft item with no content yields an empty script, so a plan that does not exist
            // yet opens as a blank editor.
            var script = raftItem.Item?.ReadAllText() ?? string.Empty;

            // The read-only flag from the raft item travels into the model, and the URL lets the
            // client open the action statement editor for this same plan.
            var builder = new ModelBuilder(this.PlanName, script, false, readOnly, this.RaftId, this.PlanType, ActionStatementEditorHandler.BuildUrl(this.PlanType, this.RaftId, this.PlanName));
            builder.TryBuild(this.PlanType);

            return builder.Model;
        }
        /// <summary>
        /// Round-trip for an edit: the returned model is what the client shows next, and null is
        /// returned only after a successful save.
        /// </summary>
        public override TsPlanEditor ProcessData(TsPlanEditor data)
        {
            var statements = data.Statements ?? Enumerable.Empty<TsStatement>();
            var script = data.Script;

            // Script text is rebuilt from statements when the client sent any, or when there is no
            // script at all; otherwise the client's script text is kept. For example, a text-mode
            // client sending no statements and a non-empty script skips this whole block.
            if (statements.Any() || string.IsNullOrEmpty(script))
            {
                var block = TsStatement.ToStatementBlock(statements);

                Action<ScriptWriter> write;
                // Templates are wrapped in a NamedTemplate whose name falls back to PlanName;
                // input and output arguments are merged, and arguments with blank names are
                // dropped.
                if (this.PlanType == RaftItemType.Template)
                {
                    var template = new NamedTemplate(
                        data.TemplateName ?? this.PlanName,
                        data.TemplateArguments.Concat(data.TemplateOutputArguments).Where(a => !string.IsNullOrWhiteSpace(a.Name)).Select(a => a.ToTemplateArgumentInfo()),
                        block
                    );

                    write = template.Write;
                }
                else
                {
                    // Other plan types get one DeclareGlobalStatement per global declaration,
                    // placed ahead of the existing statements, while the block's templates are
                    // carried over unchanged.
                    var globalDeclarations = data.GlobalDeclarations.Select(d => new DeclareGlobalStatement(d.ToRuntimeVariableName(), d.Value));
                    block = 
                        new ScopedStatementBlock(
                            globalDeclarations.Concat(block.Statements), 
                            block.Templates.Values);
                    write = block.Write;
                }

                using (var script2 = new StringWriter())
                {
                    var writer = new ScriptWriter(script2);

                    // The text-mode marker is written only when there is a statement or template
                    // to follow it.
                    if (data.TextMode)
                    {
                        if (block.Statements.Count > 0 || block.Templates.Count > 0)
                            writer.Write("##AH:UseTextMode" + Environment.NewLine);
                    }

                    if (!string.IsNullOrWhiteSpace(data.PlanDescription))
                    {
                        // Each description line becomes its own header; Trim drops leading and
                        // trailing blank lines, and the pattern accepts both line endings, so
                        // "a\r\nb" becomes "##AH:Description a" and "##AH:Description b".
                        foreach (var line in Regex.Split(data.PlanDescription.Trim(), "\r?\n"))
                            writer.Write($"##AH:Description {line}" + Environment.NewLine);
                    }

                    foreach (var header in data.AdditionalHeaders)
                        writer.Write($"##AH:{header}" + Environment.NewLine);

                    // Headers are always written before the body, in the order text mode,
                    // description, additional headers.
                    write(writer);
                    script = script2.ToString();
                }
            }

            // Outside text mode, the leading header block is normalized: header lines and blank
            // lines are kept trimmed, and the first body line is trimmed with everything after it
            // copied verbatim. For example, "  ##AH:Description x", "", "  Log a;", "  Log b;"
            // becomes "##AH:Description x", "", "Log a;", "  Log b;".
            if (!data.TextMode)
            {
                var reader = new StringReader(script);
                var sb = new StringBuilder();
                string line;
                do
                {
                    // Trim turns whitespace-only lines into "", so they are kept as empty lines
                    // below.
                    line = reader.ReadLine()?.Trim();
                    if (line == null)
                        break;

                    // Here the marker line itself is not appended, so leaving text mode strips it
                    // while the rest of the script is copied untouched.
                    if (line.Equals("##AH:UseTextMode", StringComparison.OrdinalIgnoreCase))
                    {
                        sb.Append(reader.ReadToEnd());
                        break;
                    }
                    else if (line.StartsWith("##AH:", StringComparison.OrdinalIgnoreCase))
                    {
                        sb.AppendLine(line);
                    }
                    else if (line == "")
                    {
                        sb.AppendLine();
                    }
                    else
                    {
                        sb.AppendLine(line);
                        sb.Append(reader.ReadToEnd());
                        break;
                    }
                } while (reader.Peek() != -1);

                script = sb.ToString();
            }

            // The model is rebuilt from the final script together with the client's data, so the
            // client sees the result of the regenerated text.
            var builder = new ModelBuilder(this.PlanName, script, data);
            builder.TryBuild(this.PlanType);

            if (data.DoSave)
            {
                // Saving happens when the build produced a script, when the script is empty (which
                // SaveData treats as delete), or when the client reported validation errors;
                // otherwise the model is returned unsaved.
                if (builder.CompilerOutput?.Script != null || string.IsNullOrEmpty(script) || data.ValidationErrors.Any())
                {
                    this.SaveData(builder);
                    return null;
                }
            }

            return builder.Model;
        }

        protected override FauxMasterPage FauxMasterPage => FauxMasterPages.PopupWindowPage;

        protected override DpContextInvocation GetDpContextInvocation()
        {
            var invocation = base.GetDpContextInvocation();
            invocation.Validators = null;
            return invocation;
        }

        /// <summary>
        /// Deserializes one client statement, converts it to a runtime statement and back, so the
        /// client receives the statement in the form FromStatement produces.
        /// </summary>
        [AjaxMethod]
        [ForceManualTaskValidation]
        private static TsStatement RebuildStatement(string statementJson, string additionalContext)
        {
            var serializer = JsonSerializer.CreateDefault();
            var tsStatement = (TsStatement)serializer.Deserialize(new StringReader(statementJson), typeof(TsStatement));

            return TsStatement.FromStatement(tsStatement.ToStatement());
        }

        /// <summary>
        /// Builds the URL from a RaftItemId, so the raft id is always given; the overload below
        /// accepts a null raft id, which the page reads as the default raft.
        /// </summary>
        public static string BuildUrl(RaftItemId itemId, int? serverId = null, int? serverRoleId = null, string version = null) =>
            HttpArgumentProvider.BuildUrl<PlanEditorPage>(
                Arg("RaftId", itemId.RaftId.Id),
                Arg("PlanType", itemId.ItemType),
                Arg("PlanName", itemId.ItemName),
                Arg("ServerId", serverId),
                Arg("ServerRoleId", serverRoleId),
                Arg("Version", version)
            );
        public static string BuildUrl(int? raftId, RaftItemType planType, string name, int? serverId = null, int? serverRoleId = null, string version = null) =>
            HttpArgumentProvider.BuildUrl<PlanEditorPage>(
                Arg("RaftId", raftId),
                Arg("PlanType", planType),
                Arg("PlanName", name),
                Arg("ServerId", serverId),
                Arg("ServerRoleId", serverRoleId),
                Arg("Version", version)
            );

        void IPrivilegesValidator.ValidatePrivileges()
        {
            ValidatePlanPrivileges(this.PlanType);
        }
        /// <summary>
        /// Orchestration and template plans need OrchestrationPlans_Manage, role and server
        /// configuration plans need ConfigurationPlans_Manage, and any other item type throws, so
        /// the page cannot be opened for it.
        /// </summary>
        private static void ValidatePlanPrivileges(RaftItemType planType)
        {
            switch (planType)
            {
                case RaftItemType.Orchestration:
                case RaftItemType.Template:
                    WebUserContext.ValidatePrivileges(OtterSecuredTask.OrchestrationPlans_Manage);
                    break;
                case RaftItemType.RoleConfiguration:
                case RaftItemType.ServerConfiguration:
                    WebUserContext.ValidatePrivileges(OtterSecuredTask.ConfigurationPlans_Manage);
                    break;
                default:
                    throw new InvalidOperationException("Cannot validate privileges, invalid plan type: " + planType);
            }
        }

        /// <summary>
        /// Example: PlanName "web" with PlanType Template gives the title "Edit web Module Plan".
        /// </summary>
        protected override void Initialize()
        {
            this.Title = GetTitle(this.PlanName, this.PlanType);
            base.Initialize();
        }

        /// <summary>
        /// The raft query is started before the local list is built so both proceed together; raft
        /// templates and scripts come first in the result, followed by the statements from
        /// GetAllStatementsExceptTemplatesAndScripts.
        /// </summary>
        [AjaxMethod]
        [ForceManualTaskValidation]
        private static async Task<object> GetStatements(int? applicationId = null)
        {
            var raftStatementsTask = GetRaftStatements();
            var statements = new List<TsLibraryStatement>();

            foreach (var statement in GetAllStatementsExceptTemplatesAndScripts())
            {
                statements.Add(statement);
            }

            var raftStatements = await raftStatementsTask;

            return raftStatements.Concat(statements);
        }
        [AjaxMethod]
        [ForceManualTaskValidation]
        private static async Task<object> GetServerList()
        {
            // Without Servers_View the client gets an empty list rather than an exception, so the
            // editor still loads.
            if (!WebUserContext.CanPerformTask(OtterSecuredTask.Servers_View))
                return Enumerable.Empty<string>();

            var servers = await DB.Servers_GetServersAsync(YNIndicator.No);

            return servers.Select(s => s.Server_Name);
        }
        [AjaxMethod]
        [ForceManualTaskValidation]
        private static async Task<object> GetServerRoleList()
        {
            // Same Servers_View rule as GetServerList, applied to server role names.
            if (!WebUserContext.CanPerformTask(OtterSecuredTask.Servers_View))
                return Enumerable.Empty<string>();

            var roles = await DB.ServerRoles_GetServerRolesSlimAsync();

            return roles.Select(s => s.ServerRole_Name);
        }
        [AjaxMethod]
        [ForceManualTaskValidation]
        private static IEnumerable<string> GetDeployableList(int? applicationId = null)
        {
            return Enumerable.Empty<string>();
        }
        [AjaxMethod]
        [ForceManualTaskValidation]
        private static IEnumerable<string> GetCredentialsList(int? applicationId = null)
        {
            // Only credentials whose legacy type name is "UsernamePassword" are offered, sorted by
            // name.
            return from c in SDK.GetCredentials()
                       where c.LegacyResourceCredentialTypeName == "UsernamePassword"
                       orderby c.Name
                       select c.Name;
        }

        protected override void IncludePageClientResources()
        {
            this.IncludeClientResource(DpShimCR.dp_otterscripteditor);
            this.IncludeClientResource(DpShimCR.dp_formfield);
            this.IncludeClientResource(DpShimCR.filebrowser);
            this.IncludeClientResource(ClientResources.PlanEditor);
            base.IncludePageClientResources();
            // The dark mode stylesheet is added only when the user setting asks for it, after the
            // base resources, at the lowercased base resource path with ".DarkMode.css" and the
            // product version as query string.
            if (UserConfig.DarkMode)
                this.IncludeClientResource(new Privobex.Web.ClientResources.StylesheetResource(this.GetBaseResourcePath().ToLower() + ".DarkMode.css?" + GetCacheBuster()));
        }
        protected override Privobex.Web.ClientResources.StylesheetResource GetStylesheetResource()
        {
            return new Privobex.Web.ClientResources.StylesheetResource(this.GetBaseResourcePath().ToLower() + ".css?" + GetCacheBuster());
        }
        protected override Privobex.Web.ClientResources.JavascriptResource GetJavascriptResource()
        {
            return new Privobex.Web.ClientResources.JavascriptResource(this.GetBaseResourcePath().ToLower() + ".js?" + GetCacheBuster());
        }
        /// <summary>
        /// The product version in the query string changes the resource URLs with each product
        /// version, so browsers fetch new copies instead of cached ones.
        /// </summary>
        private static string GetCacheBuster() => SDK.ProductVersion.ToString();

        private static string GetTitle(string planName, RaftItemType planType)
        {
            string typeName;
            switch (planType)
            {
                case RaftItemType.ServerConfiguration:
                    typeName = "Server Configuration";
                    break;
                case RaftItemType.RoleConfiguration:
                    typeName = "Role Configuration";
                    break;
                case RaftItemType.Orchestration:
                    typeName = "Orchestration";
                    break;
                case RaftItemType.Template:
                    typeName = "Module";
                    break;
                default:
                    typeName = "(unknown)";
                    break;
            }

            return $"Edit {planName} {typeName} Plan";
        }
        /// <summary>
        /// Writes, renames or deletes the raft item for this plan, using the same default-raft
        /// fallback as CreateInitialData.
        /// </summary>
        private void SaveData(ModelBuilder builder)
        {
            var raftId = this.RaftId.HasValue ? new RaftId(this.RaftId.Value) : Privobex.Otter.Rafts.RaftId.DefaultRaftId;
            var itemToSave = new RaftItemId(raftId, this.PlanType, this.PlanName);

            // A whitespace-only script deletes the item instead of saving an empty file.
            if (string.IsNullOrWhiteSpace(builder.OriginalScriptText))
            {
                RaftItems.DeleteItem(itemToSave);
            }
            else
            {
                // A template whose name was changed in the editor is moved: for PlanName "a" and
                // TemplateName "b", item "a" is deleted and the script is written as "b".
                if (this.PlanType == RaftItemType.Template
                    && !string.IsNullOrEmpty(builder.Model.TemplateName)
                    && this.PlanName != builder.Model.TemplateName)
                {
                    RaftItems.DeleteItem(itemToSave);
                    itemToSave = new RaftItemId(raftId, this.PlanType, builder.Model.TemplateName);
                }

                RaftItems.WriteItem(itemToSave, builder.OriginalScriptText);
            }

            if (this.ServerRoleId != null)
            {
                // The returned task is not awaited, so the save completes without waiting for the
                // runner.
                OtterServiceMessenger.TriggerRoutineConfigurationRunnerAsync(serverRoleId: this.ServerRoleId);
            }
        }

        /// <summary>
        /// Turns discovered raft items into palette entries; item types other than templates and
        /// scripts are skipped.
        /// </summary>
        internal static async Task<List<TsLibraryStatement>> GetRaftStatements()
        {
            // first, add the raft dependent statements
            var raftStatements = new List<TsLibraryStatement>();

            var results = await DB.Rafts_GetDiscoveredItemsAsync();
            foreach (var item in results)
            {
                if (item.RaftItemType_Code == (int)RaftItemType.Template)
                {
                    string name = item.RaftItem_Name;
                    // Templates outside the default raft are qualified, so template "setup" in
                    // raft "shared" is listed as "shared::setup".
                    if (item.Raft_Name != RaftRepository2.DefaultName)
                        name = $"{item.Raft_Name}::{name}";

                    raftStatements.Add(new TsLibraryStatement
                    {
                        StatementType = "CallTemplateStatement",
                        TemplateName = name,
                        ShortDescription = $"Call {name}",
                        Tags = new[] { "templates" }
                    });
                }
                else if (item.RaftItemType_Code == (int)RaftItemType.Script)
                {
                    // EndsWith here is case-sensitive, so only a lowercase ".ps1" suffix takes the
                    // PSCall path. For example, "deploy.ps1" becomes a PSCall with argument
                    // "deploy".
                    if (item.RaftItem_Name.EndsWith(".ps1"))
                    {
                        var name = item.RaftItem_Name.Substring(0, item.RaftItem_Name.Length - ".ps1".Length);

                        raftStatements.Add(new TsLibraryStatement
                        {
                            StatementType = "ActionStatement",
                            ActionName = "PSCall",
                            PositionalArguments = new[] { name },
                            ShortDescription = item.DisplayName_Text ?? name,
                            LongDescription = item.Description_Text ?? "PowerShell Script",
                            Tags = new[] { "powershell", "scripts" },
                        });
                    }
                    else
                    {
                        // The extension is taken from the last dot, so "run.sh" passes ".sh" to
                        // the lookup; names with no dot, or whose extension has no language info,
                        // are left out.
                        var i = item.RaftItem_Name.LastIndexOf('.');
                        if (i >= 0)
                        {
                            var info = Scripting.GetLanguageInfo(item.RaftItem_Name.Substring(i));
                            if (info != null)
                            {
                                raftStatements.Add(new TsLibraryStatement
                                {
                                    StatementType = "ActionStatement",
                                    ActionName = Scripting.GetCallOperationAlias(info),
                                    PositionalArguments = new[] { item.RaftItem_Name },
                                    ShortDescription = item.DisplayName_Text ?? item.RaftItem_Name,
                                    LongDescription = item.Description_Text ?? $"{info.LanguageName} Script",
                                    Tags = new[] { info.LanguageName.ToLower(), "scripts" }
                                });
                            }
                        }
                    }
                }
            }

            return raftStatements;
        }
    }
}
