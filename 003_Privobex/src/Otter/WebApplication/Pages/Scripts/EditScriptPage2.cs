/*
 * Serves a modal script editor page: on render it loads the raft item, gathers variable names from
 * the database, variable functions and operations by reflection, and passes them with AJAX
 * endpoint URLs into the client entry point EditScriptPage2.Init. The client then calls
 * LoadScriptAsync for the script text and SaveAsync on edits, and GetSuggestionsAsync for property
 * value lists. SaveAsync stores each edit as a working copy and, when asked, commits it to the
 * raft. Working copies and originals are kept by EditScriptTemporaryFileHelper, keyed by the
 * script ID string, and comparing the two gives the Changed flag. OtterScript items are compiled
 * on save, and such a commit goes through only without errors unless forced.
 */
using Privobex.Web.ClientResources;
using System.ComponentModel;
using System.Reflection;
using System.Text;
using Privobex.Agents;
using Privobex.BuildMaster.Web.WebApplication.Pages.OtterScriptEditor;
using Privobex.Diagnostics;
using Privobex.ExecutionEngine;
using Privobex.ExecutionEngine.Executer;
using Privobex.ExecutionEngine.Parser;
using Privobex.Extensibility;
using Privobex.Extensibility.Operations;
using Privobex.Extensibility.RaftRepositories;
using Privobex.Extensibility.VariableFunctions;
using static Privobex.PrivobexLib.Util;
using Privobex.Otter.Data;
using Privobex.Otter.Extensions;
using Privobex.Otter.Rafts;
using Privobex.Otter.Users;
using Privobex.Otter.WebApplication.Controls;
using Privobex.Security;
using Privobex.Web;
using Privobex.Web.Controls;
using Privobex.Web.Handlers;
using Privobex.Web.HttpArgs;
using Privobex.Web.PageFree;
using Newtonsoft.Json;

namespace Privobex.Otter.WebApplication.Pages.Scripts;

[ModalPage]
[CanonicalUrl("/scripts/edit")]
[SecuredTaskRequired(OtterSecuredTask.Jobs_Manage)]
internal sealed class EditScriptPage2 : EditScriptPageBase
{
    /// <summary>
    /// Builds the canonical URL with ScriptId and ReadOnly as query arguments, so other pages can
    /// open this editor; readOnly defaults to null.
    /// </summary>
    public static string BuildUrl(RaftItemId scriptId, bool? readOnly = null)
    {
        return HttpArgumentProvider.BuildUrl<EditScriptPage2>(
            Arg("ScriptId", scriptId),
            Arg("ReadOnly", readOnly)
        );
    }

    protected override async Task CreateChildControlsAsync()
    {
        // The item must exist before anything is built; a missing item ends the request with a
        // 404.
        var scriptInfo = await RaftItems.GetItemAsync(this.ScriptId);
        if (!scriptInfo.Exists)
        {
            throw new HttpException(404, "Invalid script ID.");
        }

        // Only users who can manage get the "Edit" prefix, e.g. item "deploy" of type "Shell"
        // gives "Edit deploy Shell Script", otherwise "deploy Shell Script".
        this.Title = this.CanManage ? $"Edit {this.ScriptId.ItemName} {this.ScriptTypeName.Value} Script" : this.ScriptId.ItemName + " " + this.ScriptTypeName.Value + " Script";

        var rafts = from v in DB.Variables_GetVariables()
                    select v.Variable_Name;

        // Variable names are deduplicated ignoring case, and each becomes a system variable entry
        // of type "$".
        var vars = rafts.Distinct(StringComparer.OrdinalIgnoreCase).Select(v => new VariableInfo(v));

        // Only variable functions with a preferred script alias are offered, and that alias is the
        // name the editor shows.
        var funcs = from f in ExtensionsManager.GetComponentsByBaseClass<VariableFunction>()
                    let a = ScriptAliasAttribute.GetPreferredScriptAlias(f.ComponentType)
                    where a != null
                    select new VariableInfo(f, a.Alias);

        // Everything in InputArguments is handed to the client Init entry point, which uses the
        // three AJAX URLs for later calls.
        this.MainContent.Add(
            new Element("form",
                new KnockoutContainer(this)
                {
                    EntryPoint = "EditScriptPage2.Init",
                    Classes = { "flex-popup-editor" },
                    InputArguments = new
                    {
                        ScriptId = this.ScriptId.ToString(),
                        ScriptName = this.ScriptId.ItemName,
                        Mode = this.CodeEditorMode.Value switch
                        {
                            "sh" => "shell",
                            "batchfile" => "bat",
                            "python" => "python",
                            "golang" => "go",
                            "perl6" => "perl",
                            "sqlserver" => "sql",
                            _ => this.CodeEditorMode.Value
                        },
                        ReadOnly = !this.CanManage,
                        UserConfig.DarkMode,
                        Operations = from o in ExtensionsManager.GetComponentsByBaseClass<Operation>()
                                     select new OperationInfo(o),
                        Variables = vars.Union(funcs),
                        SuggestionsUrl = Ajax.GetUrl(GetSuggestionsAsync),
                        SaveUrl = Ajax.GetUrl(SaveAsync),
                        LoadUrl = Ajax.GetUrl(LoadScriptAsync),
                        RenameUrl = RenameScriptPage.BuildUrl(this.ScriptId),
                        CommitUrl = CommitScriptPage.BuildUrl(this.ScriptId),
                        VisualEditorUrl = VisualPlanEditor2Page.BuildUrl(this.ScriptId),
                        DeleteScriptIsVisible = this.CanManage && this.ScriptTypeName.Value == "OtterScript",
                        Changed = EditScriptTemporaryFileHelper.GetScript(this.ScriptId.ToString()) != EditScriptTemporaryFileHelper.GetOriginalScript(this.ScriptId.ToString()),
                        ErrorMessages = (from e in this.Errors.Value select $"[{e.Level}] Line {e.LineNumber ?? -1}: {e.Message}").ToArray(),
                        DetailedErrors = this.Errors.Value
                    }
                }
            )
        );
    }

    [AjaxMethod]
    [WriteExceptionsAsText]
    private static async Task GetSuggestionsAsync(AhHttpContext context)
    {
        // The provider type comes from the "type" query argument and must be concrete and
        // implement ISuggestionProvider, otherwise the request fails with 400.
        var suggestionsType = PrivobexExtensionsManager.GetPossiblyExtensibleType(context.Request.QueryString["type"]);
        if (suggestionsType == null || suggestionsType.IsAbstract || !typeof(ISuggestionProvider).IsAssignableFrom(suggestionsType))
            throw new HttpException(400, "Invalid suggestion provider type.");

        // The provider is built with its parameterless constructor and given a SuggestionConfig
        // whose indexer returns default for every property, so it gets no configuration values.
        var suggestionProvider = (ISuggestionProvider)Activator.CreateInstance(suggestionsType)!;
        var values = suggestionProvider.GetSuggestionsAsync(new SuggestionConfig(), context.CancellationToken);

        context.Response.ContentType = "application/json";
        // Values are streamed into one JSON array as the async sequence yields them, rather than
        // being collected first.
        using var writer = new JsonTextWriter(new StreamWriter(context.Response.OutputStream, PrivobexLib.UTF8Encoding));
        await writer.WriteStartArrayAsync();

        await foreach (var v in values)
            await writer.WriteValueAsync(v);

        await writer.WriteEndArrayAsync();
    }

    /// <summary>
    /// Saving changes the script, so besides the page's right it needs Assets_Manage, without which
    /// the editor is shown read-only (CanManage) and a script cannot be committed.
    /// </summary>
    [SecuredTaskRequired(OtterSecuredTask.Jobs_Manage)]
    [SecuredTaskRequired(OtterSecuredTask.Assets_Manage)]
    [AjaxMethod]
    [WriteExceptionsAsText]
    private static async Task SaveAsync(AhHttpContext context)
    {
        var scriptId = context.Request.QueryString["scriptId"];
        // bool.TryParse ignores case, so "true" or "True" turns commit on; a missing value or
        // something like "1" leaves it false, and force works the same way.
        var commit = bool.TryParse(context.Request.QueryString["commit"], out var commitValue) && commitValue;
        var force = bool.TryParse(context.Request.QueryString["force"], out var forceValue) && forceValue;

        using var reader = new StreamReader(context.Request.InputStream);
        var workingScript = await reader.ReadToEndAsync();

        // The working copy is stored before any compile or commit, so the edit is kept even when
        // the commit is refused or fails.
        EditScriptTemporaryFileHelper.SaveWorkingScript(scriptId, workingScript);

        context.Response.ContentType = "application/json";
        using var writer = new StreamWriter(context.Response.OutputStream, PrivobexLib.UTF8Encoding);

        // Compared before any commit below, so the response reports the state as it was when the
        // request arrived.
        var changed = workingScript != EditScriptTemporaryFileHelper.GetOriginalScript(scriptId);


        var id = RaftItemId.Parse(scriptId);
        // && binds tighter than ||, so the language lookup runs only for Operation items; plans,
        // scripts, job folder scripts and profile settings scripts always count as OtterScript,
        // and an unknown language counts as not OtterScript.
        var isOtterScript = id.ItemType == RaftItemType.Plan
            || id.ItemType == RaftItemType.Script
            || id.ItemType == RaftItemType.JobFolderScript
            || id.ItemType == RaftItemType.ProfileSettingsScript
            || id.ItemType == RaftItemType.Operation && Scripting.GetScriptInfo(id)?.Language?.LanguageName == "OtterScript";
        if (isOtterScript)
        {
            EditScriptTemporaryFileHelper.EditScriptErrorInfo[] errors;
            try
            {
                // Compiler errors are converted to EditScriptErrorInfo by an explicit cast so they
                // serialize the same way as at render time.
                errors = [.. Compiler.CompileText(workingScript).Errors.Select(e => (EditScriptTemporaryFileHelper.EditScriptErrorInfo)e)];
            }
            catch (Exception ex)
            {
                // A compiler exception becomes one Error with no line number, so it shows as Line
                // -1 and blocks a commit that isn't forced.
                errors =
                [
                    new()
                    {
                        Level = ScriptErrorLevel.Error,
                        Message = ex.Message
                    }
                ];
            }

            // Only error-free or forced commits write the raft item and drop the working copy;
            // otherwise the working copy stays and the errors are returned.
            if (commit)
            {
                if (force || errors.Length == 0)
                {
                    RaftItems.WriteItem(id, workingScript);
                    EditScriptTemporaryFileHelper.DeleteWorkingScript(scriptId);
                }
            }

            // Same message format as the page render, so the client can replace its error list
            // directly.
            writer.WriteJson(new
            {
                Changed = changed,
                ErrorMessages = errors.Select(e => $"[{e.Level}] Line {e.LineNumber ?? -1}: {e.Message}").ToArray(),
                DetailedErrors = errors
            });
        }
        else
        {
            // Other languages are not validated: a commit always writes and always clears the
            // working copy, and both error arrays are empty.
            if (commit)
            {
                RaftItems.WriteItem(id, workingScript);
                EditScriptTemporaryFileHelper.DeleteWorkingScript(scriptId);
            }

            writer.WriteJson(new
            {
                Changed = changed,
                ErrorMessages = Array.Empty<string>(),
                DetailedErrors = Array.Empty<EditScriptTemporaryFileHelper.EditScriptErrorInfo>()
            });
        }
    }

    [AjaxMethod]
    [WriteExceptionsAsText]
    private static async Task LoadScriptAsync(AhHttpContext context)
    {
        // The ID is passed as the raw query string, the same key SaveAsync uses for the working
        // copy.
        var scriptId = context.Request.QueryString["scriptId"];

        context.Response.ContentType = "application/text";
        using var writer = new StreamWriter(context.Response.OutputStream, PrivobexLib.UTF8Encoding);
        // Sends whatever EditScriptTemporaryFileHelper.GetScript returns as plain text, the same
        // call used for the Changed flag at render time.
        await writer.WriteAsync(EditScriptTemporaryFileHelper.GetScript(scriptId));
    }

    /// <summary>
    /// The base stylesheet and script are always included; the dark mode stylesheet is added after
    /// them only when dark mode is on.
    /// </summary>
    protected override void AddSideBySideResources()
    {
        this.IncludeClientResource(new StylesheetResource("/pages/scripts/editscriptpage2.cs.css"));
        this.IncludeClientResource(new JavascriptResource("/pages/scripts/editscriptpage2.cs.js"));

        if (this.IsDarkModeEnabled)
            this.IncludeClientResource(new StylesheetResource("/pages/scripts/editscriptpage2.cs.darkmode.css"));
    }

    /// <summary>
    /// Empty configuration for suggestion providers: every property reads as default, and
    /// EditorContext is the object itself.
    /// </summary>
    private sealed class SuggestionConfig : IComponentConfiguration
    {
        public ComponentConfigurationValue this[string propertyName] => default;
        public object EditorContext => this;
    }

    /// <summary>
    /// Operation metadata for the client, read lazily by reflection from the wrapped extension
    /// component when it is serialized.
    /// </summary>
    private sealed class OperationInfo
    {
        private readonly ExtensionComponent c;

        public OperationInfo(ExtensionComponent c) => this.c = c;

        public string? Name => ScriptAliasAttribute.GetPreferredScriptAlias(this.c.ComponentType)?.Alias;
        /// <summary>
        /// A namespace attribute on the type takes precedence over one on its assembly; with
        /// neither the namespace is null.
        /// </summary>
        public string? Namespace => this.c.ComponentType.GetCustomAttribute<ScriptNamespaceAttribute>()?.Namespace ?? this.c.ComponentType.Assembly.GetCustomAttribute<ScriptNamespaceAttribute>()?.Namespace;
        public string? Description => this.c.Description;
        public string? DisplayName => this.c.Name;
        /// <summary>
        /// Uses the same type-then-assembly lookup as Namespace and falls back to false when
        /// neither attribute exists.
        /// </summary>
        public bool PreferUnqualified => (this.c.ComponentType.GetCustomAttribute<ScriptNamespaceAttribute>() ?? this.c.ComponentType.Assembly.GetCustomAttribute<ScriptNamespaceAttribute>())?.PreferUnqualified ?? false;
        public IEnumerable<NamedParamInfo> NamedParams
        {
            get
            {
                // Properties without a preferred alias, or whose preferred alias is obsolete, are
                // left out.
                foreach (var item in this.GetScriptAliasProperties())
                {
                    var a = ScriptAliasAttribute.GetPreferredScriptAlias(item);
                    if (a == null || a.Obsolete)
                        continue;

                    yield return new NamedParamInfo(item, a);
                }
            }
        }
        /// <summary>
        /// Builds the insertion text with numbered tab stops ${n:text} for required parameters
        /// only, counting from 1. E.g. namespace "Files" without PreferUnqualified, name "Copy",
        /// required From and To with placeholder "path" give "Files::Copy", newline, "(", then
        /// "\tFrom: ${1:From}," and "\tTo: ${2:path}" on their own lines, then ")" and ";". With no
        /// required parameters it is just "Files::Copy;".
        /// </summary>
        public string Snippet
        {
            get
            {
                var promptCounter = 1;
                var s = new StringBuilder();

                var ns = this.c.ComponentType.GetCustomAttribute<ScriptNamespaceAttribute>() ?? this.c.ComponentType.Assembly.GetCustomAttribute<ScriptNamespaceAttribute>();
                if (ns != null && !ns.PreferUnqualified)
                {
                    s.Append(ns.Namespace);
                    s.Append("::");
                }

                s.Append(this.Name);

                var reqParams = this.NamedParams.Where(p => p.Required).ToList();

                if (reqParams.Count > 0)
                {
                    s.AppendLine();
                    s.AppendLine("(");

                    bool first = true;
                    foreach (var param in reqParams)
                    {
                        if (!first)
                        {
                            // The comma closes the previous parameter's line, so the last
                            // parameter gets no trailing comma.
                            s.AppendLine(",");
                        }
                        else
                        {
                            first = false;
                        }

                        s.Append('\t');
                        s.Append(param.Name);
                        s.Append(": ${");
                        s.Append(promptCounter++);
                        s.Append(':');
                        // Falls back to the parameter name when no placeholder text is given.
                        s.Append(param.Placeholder ?? param.Name);
                        s.Append('}');
                    }

                    s.AppendLine();
                    s.Append(')');
                }

                s.Append(';');

                return s.ToString();
            }
        }

        private IEnumerable<PropertyInfo> GetScriptAliasProperties()
        {
            Type objType;
            // When the component implements ITemplateContainer<T>, its parameters come from T
            // rather than from the component type itself.
            var opImpl = this.c.ComponentType.GetInterfaces().FirstOrDefault(i => i.IsGenericType && i.GetGenericTypeDefinition() == typeof(ITemplateContainer<>));
            if (opImpl != null)
            {
                objType = opImpl.GetGenericArguments()[0];
            }
            else
            {
                objType = this.c.ComponentType;
            }
            // Only public properties that carry a ScriptAlias attribute count as named parameters.
            return objType.GetProperties().Where(p => Attribute.IsDefined(p, typeof(ScriptAliasAttribute)));
        }

        public sealed class NamedParamInfo
        {
            private readonly PropertyInfo p;

            public NamedParamInfo(PropertyInfo p, ScriptAliasAttribute a)
            {
                this.p = p;
                this.Name = a.Alias;
            }

            public string Name { get; }
            public string? DisplayName => this.p.GetCustomAttribute<DisplayNameAttribute>()?.DisplayName;
            public string? Description => this.p.GetCustomAttribute<DescriptionAttribute>()?.Description;
            public string? Placeholder => this.p.GetCustomAttribute<Privobex.Documentation.PlaceholderTextAttribute>()?.Text;
            public bool Required => Attribute.IsDefined(this.p, typeof(Privobex.Documentation.RequiredAttribute));
            public object? Suggestions
            {
                get
                {
                    // A declared suggestion provider wins and is returned as its
                    // assembly-qualified type name, a string rather than a list of values.
                    var suggestionProvider = this.p.GetCustomAttribute<SuggestableValueAttribute>()?.SuggestionProvider?.AssemblyQualifiedName;
                    if (suggestionProvider != null)
                    {
                        return suggestionProvider;
                    }

                    // Nullable types are unwrapped first, so bool? also yields "true" and "false".
                    var propertyType = Nullable.GetUnderlyingType(this.p.PropertyType) ?? this.p.PropertyType;

                    if (propertyType == typeof(bool))
                        return new[] { "true", "false" };

                    if (propertyType.IsEnum)
                        return propertyType.GetEnumNames();

                    // Other property types offer no suggestions.
                    return null;
                }
            }
        }
    }
    /// <summary>
    /// Entry for a variable or variable function: Type is "$" for scalar and "@" for vector.
    /// </summary>
    private sealed class VariableInfo
    {
        public VariableInfo(ExtensionComponent c, string name)
        {
            this.Name = name;
            this.Description = c.Description;

            // A function deriving from neither base class leaves Type null.
            if (c.ComponentType.IsSubclassOf(typeof(ScalarVariableFunction)))
                this.Type = "$";
            else if (c.ComponentType.IsSubclassOf(typeof(VectorVariableFunction)))
                this.Type = "@";

            ArgInfo? variadicParam = null;

            // The variadic property named by the attribute is appended after the indexed arguments
            // and marked both optional and variadic; an unknown property name adds nothing.
            var variadicPropertyName = c.ComponentType.GetCustomAttribute<VariadicVariableFunctionAttribute>()?.VariadicPropertyName;
            if (variadicPropertyName != null)
            {
                var p = c.ComponentType.GetProperty(variadicPropertyName);
                if (p != null)
                {
                    // Display name takes precedence over the script alias, which takes precedence
                    // over the property name; the indexed arguments below use the same order.
                    var n = p.GetCustomAttribute<DisplayNameAttribute>()?.DisplayName ?? ScriptAliasAttribute.GetPreferredScriptAlias(p)?.Alias ?? p.Name;
                    variadicParam = new(n, p.GetCustomAttribute<DescriptionAttribute>()?.Description, true, true);
                }
            }

            // Only properties with VariableFunctionParameterAttribute become arguments, ordered by
            // their Index.
            this.Arguments = from p in c.ComponentType.GetProperties()
                             let info = p.GetCustomAttribute<VariableFunctionParameterAttribute>()
                             where info != null
                             let argName = p.GetCustomAttribute<DisplayNameAttribute>()?.DisplayName ?? ScriptAliasAttribute.GetPreferredScriptAlias(p)?.Alias ?? p.Name
                             orderby info.Index
                             select new ArgInfo(argName, p.GetCustomAttribute<DescriptionAttribute>()?.Description, info.Optional, false);

            if (variadicParam != null)
            {
                this.Arguments = [.. this.Arguments, variadicParam];
            }
        }
        /// <summary>
        /// System variables get no Arguments, so that property stays null.
        /// </summary>
        public VariableInfo(string name)
        {
            this.Name = name;
            this.Description = "system variable";
            this.Type = "$";
        }
        public string Name { get; }
        public string Description { get; }
        public string Type { get; }
        public IEnumerable<ArgInfo> Arguments { get; }

        /// <summary>
        /// Equality and hash use only the name, ignoring case, which is what makes the Union in
        /// CreateChildControlsAsync drop duplicates.
        /// </summary>
        public override bool Equals(object? obj) => obj is VariableInfo v && string.Equals(this.Name, v.Name, StringComparison.OrdinalIgnoreCase);
        public override int GetHashCode() => StringComparer.OrdinalIgnoreCase.GetHashCode(this.Name ?? string.Empty);

        public sealed class ArgInfo
        {
            public ArgInfo(string name, string? description, bool optional, bool variadic)
            {
                this.Name = name;
                this.Description = description;
                this.Optional = optional;
                this.Variadic = variadic;
            }
            public string Name { get; }
            public string? Description { get; }
            public bool Optional { get; }
            public bool Variadic { get; }
        }
    }
}
