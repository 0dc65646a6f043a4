/*
 * Produces the statement palette for the script editor: a JSON object holding the statements a
 * user can insert and the tags to offer as filters. Each request combines three sources in a fixed
 * order. The first is a 30-second cache of built-in OtterScript statements and extension
 * operations. The second is the modules declared inside the script being edited, cached per script
 * id for 30 seconds in the request context cache. The third is other raft scripts and modules,
 * read fresh each time. A blank search returns everything; otherwise words and bracketed tags from
 * SearchString filter the combined list through Search, and CanonicalizeTags hides, recases and
 * orders the tags of the resulting statements.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using Privobex.Documentation;
using Privobex.Extensibility;
using Privobex.Extensibility.Operations;
using Privobex.Extensibility.RaftRepositories;
using Privobex.Extensibility.ScriptLanguages;
using Privobex.Otter.Rafts;
using Privobex.Otter.WebApplication.SimpleHandlers;
using Privobex.Web.Handlers;
using Privobex.Web.PageFree;
using Newtonsoft.Json;
using Privobex.ExecutionEngine;
using Privobex.ExecutionEngine.Parser;
using Privobex.ExecutionEngine.Parser.Processor;
using System.Runtime.Caching;
using Privobex.Otter.WebApplication.Pages.Scripts;

namespace Privobex.Otter.WebApplication.Pages.OtterScriptEditor
{
    internal sealed partial class VisualPlanEditor2Page
    {
        [CanonicalUrl("/osve/find-statements")]
        internal sealed class FindStatementsHandler : SimpleHandler
        {
            protected override string ResponseContentType => "application/json";
            protected override void ProcessRequest(Privobex.Web.AhHttpContext context)
            {
                var serializer = JsonSerializer.CreateDefault();
                // A null deserialization result becomes InvalidDataException.
                var request = serializer.Deserialize<Input>(new JsonTextReader(new StreamReader(context.Request.InputStream))) ?? throw new InvalidDataException();
                // Nested modules come from the compiled text of the edited script, and
                // GetScriptStatements leaves out that script's own raft item, so the palette never
                // offers a call to itself.
                var templates = GetNestedTemplates(context, request.ScriptId);
                var scripts = GetScriptStatements(request.ScriptId);

                var output = new Output();
                // Null, empty or whitespace-only search text returns the full combined list, with
                // tags gathered from all of it.
                if (string.IsNullOrWhiteSpace(request.SearchString))
                {
                    output.Statements = statementCache.Value.Concat(templates).Concat(scripts).ToArray();
                    output.Tags = CanonicalizeTags(output.Statements.SelectMany(t => t.Tags));
                }
                else
                {
                    var searchWords = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
                    var searchTags = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
                    // Terms are split on spaces. A term wrapped in brackets is a tag filter, and
                    // any other term is a word filter. Example: "[Windows] copy file" gives tags
                    // {Windows} and words {copy, file}. Both sets ignore case and drop duplicates.
                    foreach (string searchTerm in request.SearchString.Split(' ', StringSplitOptions.RemoveEmptyEntries))
                    {
                        // Both ends must match, so a lone "[" or "]" counts as a word, while "[]"
                        // becomes an empty tag.
                        if (searchTerm[0] == '[' && searchTerm[^1] == ']')
                        {
                            searchTags.Add(searchTerm[1..^1]);
                        }
                        else
                        {
                            searchWords.Add(searchTerm);
                        }
                    }

                    output.Statements = Search(searchWords, searchTags, templates, scripts).ToArray();
                    // The search tags are passed in so they sort ahead of every other tag in the
                    // response.
                    output.Tags = CanonicalizeTags(output.Statements.SelectMany(t => t.Tags), searchTags);
                }

                serializer.Serialize(context.Response.Output, output);
            }

            /// <summary>
            /// Built-in statements followed by operation statements, held statically with a
            /// 30-second time span. Every request reads the list through Value, so the reflection
            /// over all operations is shared between requests.
            /// </summary>
            static readonly LazyCached<IEnumerable<OsveStatement>> statementCache = new(() => GetStatementsExceptTemplatesAndScripts().Concat(GetActionStatements()), TimeSpan.FromSeconds(30));
            /// <summary>
            /// Fixed entries for OtterScript statements that are not operations. Each is tagged
            /// OtterScript, which CanonicalizeTags sorts right after any searched tags.
            /// StatementType is the key that the statement editor and rebuild handlers switch on.
            /// </summary>
            static IEnumerable<OsveStatement> GetStatementsExceptTemplatesAndScripts()
            {
                yield return new OsveStatement()
                {
                    StatementType = "AssignVariableStatement",
                    ShortDescription = "Set $Variable Value",
                    LongDescription = new RichDescription("Sets an OtterScript variable to a value. ", new Hilite("e.g. set $myvariable = value")).ToHtml(),
                    Tags = ["OtterScript"],
                    IconClass = "otterscript"
                };
                yield return new OsveStatement()
                {
                    StatementType = "WarnStatement",
                    ShortDescription = "Change execution status",
                    LongDescription = "Sets the current execution status to Error, Warn, or Normal",
                    Tags = ["OtterScript"],
                    IconClass = "otterscript"
                };
                yield return new OsveStatement()
                {
                    StatementType = "ThrowStatement",
                    ShortDescription = "Throw (raise error)",
                    LongDescription = "Raises an error that can be either caught, or always halt/fail the current execution",
                    Tags = ["OtterScript"],
                    IconClass = "otterscript"
                };
                yield return new OsveStatement()
                {
                    StatementType = "AwaitStatement",
                    ShortDescription = "Await Asynchronous Operations (await)",
                    LongDescription = "Halts the execution of operations until other asynchronous operations have completed",
                    Tags = ["OtterScript"],
                    IconClass = "otterscript"
                };
                yield return new OsveStatement()
                {
                    StatementType = "LogStatement",
                    ShortDescription = "Log Text (Debug, Info, etc)",
                    LongDescription = "Writes text at Debug, Info, Warn, or Error to the execution log",
                    Tags = ["OtterScript"],
                    IconClass = "otterscript"
                };
                yield return new OsveStatement()
                {
                    StatementType = "BreakStatement",
                    ShortDescription = "Break Out Of Loop",
                    LongDescription = "Breaks out of a loop block or continues to the next iteration in the loop",
                    Tags = ["OtterScript"],
                    IconClass = "otterscript"
                };
                yield return new OsveStatement()
                {
                    StatementType = "ReturnStatement",
                    ShortDescription = "Return (exit script/module)",
                    LongDescription = "Ends processing of the current script and returns to the calling script, or ends the execution if no calling script",
                    Tags = ["OtterScript"],
                    IconClass = "otterscript"
                };
            
                // The four block kinds; the statement editor has a form for each of these
                // StatementType values.
                yield return new OsveStatement() { StatementType = "IfElseBlock", ShortDescription = "If/Else Block", LongDescription = "Creates an If/Else decision block in OtterScript.", Tags = ["OtterScript"], IconClass = "otterscript" };
                yield return new OsveStatement() { StatementType = "TryCatchBlock", ShortDescription = "Try/Catch Block", LongDescription = "Creates an try/catch block in OtterScript used to handle errors thrown by OtterScript operations.", Tags = ["OtterScript"], IconClass = "otterscript" };
                yield return new OsveStatement() { StatementType = "ForEachBlock", ShortDescription = "Foreach Block", LongDescription = "Creates a foreach loop in OtterScript.", Tags = ["OtterScript"], IconClass = "otterscript" };
                yield return new OsveStatement() { StatementType = "GeneralBlock", ShortDescription = "General Block", LongDescription = "Creates a general block in OtterScript used to scope and group operations together within a script.", Tags = ["OtterScript"], IconClass = "otterscript" };
            }
            /// <summary>
            /// Turns each discoverable Operation component into an ActionStatement entry, then
            /// appends the single NamedTemplate entry for declaring a nested module.
            /// </summary>
            static IEnumerable<OsveStatement> GetActionStatements()
            {
                // Skips operations marked Undisclosed, operations whose EditorBrowsable state is
                // Never, and scripting operations. Individual scripts are instead offered through
                // their language's call operation in GetScriptStatements.
                var operations = ExtensionsManager.GetComponentsByBaseClass<Operation>()
                    .Where(operation =>
                        operation.ComponentType.GetCustomAttribute<UndisclosedAttribute>() == null &&
                        operation.ComponentType.GetCustomAttribute<System.ComponentModel.EditorBrowsableAttribute>()?.State != System.ComponentModel.EditorBrowsableState.Never &&
                        !typeof(IScriptingOperation).IsAssignableFrom(operation.ComponentType))
                          .Select(operation =>
                          {
                              // The script namespace comes from the operation type's attribute,
                              // then from its assembly's attribute, and finally defaults to the
                              // assembly name.
                              var ns = operation.ComponentType.GetCustomAttribute<ScriptNamespaceAttribute>()
                                  ?? operation.ComponentType.Assembly.GetCustomAttribute<ScriptNamespaceAttribute>()
                                  ?? new ScriptNamespaceAttribute(operation.ComponentType.Assembly.GetName().Name);
                              // The alias is the preferred ScriptAlias or, when there is none, the
                              // CLR type name. The list is materialized so the Ensure-/Create-
                              // check below can search it.
                              return (Operation: operation, ns.Namespace, ns.PreferUnqualified, Alias: (ScriptAliasAttribute.GetPreferredScriptAlias(operation.ComponentType) ?? new ScriptAliasAttribute(operation.ComponentType.Name)).Alias);
                          }
                    ).ToList();

                foreach (var operation in operations)
                {
                    // An operation whose namespace prefers unqualified names is listed by alias
                    // alone; any other is listed with its namespace.
                    var name = operation.PreferUnqualified ? new(operation.Alias) : new Privobex.ExecutionEngine.QualifiedName(operation.Alias, operation.Namespace);
                    // An operation whose name contains "Ensure-" is hidden when its namespace also
                    // has an operation whose alias is the same with "Create-" in place of
                    // "Ensure-". Example: Ensure-File is skipped when Create-File exists in the
                    // same namespace.
                    if (name.ToString().Contains("Ensure-", StringComparison.OrdinalIgnoreCase) && operations.Any(op =>
                            op.Namespace == operation.Namespace && op.Alias == operation.Alias.Replace("Ensure-", "Create-")))
                            continue;
                    yield return new OsveStatement()
                    {
                        StatementType = "ActionStatement",
                        ActionName = name.ToString(),
                        Tags = ConcatLists([.. operation.Operation.Tags], [operation.Operation.ExtensionAssemblyName, operation.Namespace]),
                        ShortDescription = operation.Operation.Name,
                        LongDescription = new RichDescription(operation.Operation.Description).ToHtml(),
                        IconUrl = operation.Operation.ExtensionName == "OtterCoreEx" ? null : ExtensionsManager.GetExtensions().FirstOrDefault(e => e.Name == operation.Operation.ExtensionName)?.IconUrl,
                        IconClass = "otterscript " + operation.Operation.ExtensionAssemblyName,
                    };
                }
    
                yield return new OsveStatement()
                {
                    StatementType = "NamedTemplate",
                    ShortDescription = "OtterScript Module",
                    LongDescription = "Creates a nested OtterScript module",
                    Tags = ["OtterScript"],
                    IconClass = "otterscript"
                };
            }
            /// <summary>
            /// Lists the raft's Script and Templates items, except the script being edited, as
            /// statements that call them. Modules become CallTemplateStatement entries. Scripts
            /// with a recognized language become ActionStatement entries for that language's call
            /// operation, with the script name as the first positional argument. Scripts whose
            /// language is not recognized are left out.
            /// </summary>
            private static IEnumerable<OsveStatement> GetScriptStatements(string scriptId)
            {
                List<OsveStatement> statements = [];
                // Parsed once so that each item can be compared with it by RaftItemId equality.
                var originalScriptId = RaftItemId.Parse(scriptId);
                using (var source = new RaftItemSource())
                {
                    // ToList reads every item while the source is still open, before the loop
                    // builds the statements.
                    var allScripts = source.GetAllItems(RaftItemType.Script, RaftItemType.Templates).ToList();
                    foreach (var script in allScripts)
                    {
                        if (originalScriptId == script.RaftItemId)
                        {
                            continue;
                        }

                        if (script.RaftItemId.ItemType == RaftItemType.Templates)
                        {
                            var name = script.RaftItemId.ToScopedString();
                            statements.Add(new OsveStatement()
                            {
                                StatementType = "CallTemplateStatement",
                                TemplateName = name,
                                ShortDescription = "Call " + name,
                                Tags = ["OtterScript", "Scripts"],
                                IconClass = "otterscript"
                            });
                        }
                        else if (script.RaftItemId.ItemType == RaftItemType.Script)
                        {
                            // GetScriptInfo determines the language; a null language means the
                            // item gets no palette entry.
                            var info = Scripting.GetScriptInfo(script.RaftItemId);
                            if (info.Language != null)
                            {
                                var name = script.RaftItemId.ToScopedString();
                                // The summary is used as the long description when present,
                                // otherwise "<language> Script". Tags are the lowercased language
                                // name plus Scripts, and the icon comes from the language's file
                                // extension.
                                statements.Add(new OsveStatement()
                                {
                                    StatementType = "ActionStatement",
                                    ActionName = Scripting.GetCallOperationAlias(info.Language), 
                                    FirstPositionalArgument = name, 
                                    ShortDescription = name, 
                                    LongDescription = !string.IsNullOrWhiteSpace(info.Summary) ? info.Summary : (info.Language.LanguageName + " Script"),
                                    Tags = [info.Language.LanguageName.ToLower(), "Scripts"], 
                                    IconUrl = ScriptIconHandler.BuildUrl(info.Language.FileExtension),
                                });
                            }
                        }
                        else if (script.RaftItemId.ItemType == RaftItemType.Operations)
                        {
                            // Operations items are called through the OSCall action, with their
                            // scoped name as the first positional argument.
                            var name = script.RaftItemId.ToScopedString();
                            statements.Add(new OsveStatement()
                            {
                                StatementType = "ActionStatement",
                                ActionName = "OSCall", 
                                FirstPositionalArgument = name, 
                                ShortDescription = name, 
                                LongDescription = "OSCall " + name, 
                                Tags = ["OtterScript", "Scripts"], 
                                IconClass = "otterscript"
                            });
                        }
                    }
                }

                return statements;
            }

            /// <summary>
            /// Returns CallTemplateStatement entries for the modules declared in the edited script.
            /// The list is cached in the request context's cache under the raw script id for 30
            /// seconds. Any exception, including a failed parse, yields an empty list that is not
            /// cached, because the throw comes before Add. The statement editor also calls this to
            /// find parameters for nested module calls.
            /// </summary>
            public static IEnumerable<OsveStatement> GetNestedTemplates(Privobex.Web.AhHttpContext context, string scriptId)
            {
                try
                {
                    if ((context.Cache[scriptId] is not IEnumerable<OsveStatement> output))
                    {
                        List<OsveStatement> nested = [];
                        var currentScriptId = RaftItemId.Parse(scriptId);
                        // A module item has no nested list of its own; an empty list is cached for
                        // it.
                        if (currentScriptId.ItemType != RaftItemType.Templates)
                        {
                            // Compiles the same text, from
                            // EditScriptTemporaryFileHelper.GetScript, that the load handler opens
                            // in the editor.
                            var script = Compiler.CompileText(EditScriptTemporaryFileHelper.GetScript(scriptId));
                            // A compile result with no Script contributes no modules.
                            foreach (var template in script.Script?.Templates ?? new Dictionary<string, Privobex.ExecutionEngine.NamedTemplate>())
                            {
                                // The module's name and parameters are copied onto the call entry
                                // so the editor can build argument fields without recompiling.
                                var statement = OSVE.BuildOsveStatement(template.Value);
                                nested.Add(new OsveStatement()
                                {
                                    StatementType = "CallTemplateStatement",
                                    TemplateName = statement.TemplateName,
                                    TemplateParameters = statement.TemplateParameters,
                                    ShortDescription = "Call " + statement.TemplateName,
                                    Tags = ["otterscript", "scripts"],
                                    IconClass = "otterscript"
                                });
                            }
                        }

                        output = nested;
                        // Absolute expiry 30 seconds from now in UTC; later requests within that
                        // window reuse this list even if the script text has changed.
                        context.Cache.Add(scriptId, output, DateTime.UtcNow + TimeSpan.FromSeconds(30), null);
                    }

                    return output;
                }
                catch
                {
                    return [];
                }
            }

            /// <summary>
            /// Copies both lists, in order, into a new list and treats null as empty, so callers
            /// always get a fresh, non-null list.
            /// </summary>
            static IList<T> ConcatLists<T>(IList<T> list1, IList<T> list2)
            {
                List<T> list = [];
                if (list1 != null)
                {
                    list.AddRange(list1);
                }

                if (list2 != null)
                {
                    list.AddRange(list2);
                }

                return list;
            }
            /// <summary>
            /// Same as the overload above, but the trailing items are passed as separate arguments.
            /// With a null list1, the result holds only those items.
            /// </summary>
            static IList<T> ConcatLists<T>(IList<T> list1, params T[] options)
            {
                List<T> list = [];
                if (list1 != null)
                {
                    list.AddRange(list1);
                }

                if (options != null)
                {
                    list.AddRange(options);
                }

                return list;
            }
            public sealed class Input
            {
                public string ScriptId { get; set; }
                public string SearchString { get; set; }
            }
            /// <summary>
            /// Statements is the palette list; Tags is the canonicalized filter list derived from
            /// exactly those statements.
            /// </summary>
            public sealed class Output
            {
                public OsveStatement[] Statements { get; set; }
                public string[] Tags { get; set; }
            }

            /// <summary>
            /// These tags are hidden from the tag list shown to the user, matched
            /// case-insensitively. They stay on the statements themselves, so a bracketed search
            /// for one of them still filters.
            /// </summary>
            private static readonly HashSet<string> nonCanonicalTagsToHide = new(StringComparer.OrdinalIgnoreCase)
            {
                "WindowsSDK",
                "System",
                "SqlServer",
                "Pip",
                "Packages",
                "Node",
                "MSBuild",
                "Linux",
                "DevEnv",
                "DB",
                "Core",
                ".net",
                "amazon",
                "app-pools",
                "applications",
                "buildmaster",
                "BuildMasterExtensions",
                "builds",
                "change-scripts",
                "cloud",
                "ConfigFiles",
                "configuration-files",
                "databases",
                "docker-compose",
                "Files",
                "firewall",
                "general",
                "PrivobexCore",
                "Network",
                "Otter",
                "registry",
                "releases",
                "Scripting",
                "Scripts",
                "servers",
                "services",
                "sites",
                "source-control",
                "sql-server",
                "unit-tests",
                "UPack"
            };

            /// <summary>
            /// Drops hidden tags, maps known lowercase tags to display casing, and removes
            /// duplicates that differ only in case, keeping the first one seen. Ordering puts
            /// searched tags first, then OtterScript, then everything else, each group
            /// alphabetical. Example: tags {windows, Windows, OtterScript, Files, zeta} with search
            /// tag Zeta give [zeta, OtterScript, Windows]; Files is hidden.
            /// </summary>
            internal static string[] CanonicalizeTags(IEnumerable<string> tags, HashSet<string> searchTags = null) =>
                tags.Where(tag => !nonCanonicalTagsToHide.Contains(tag))
                    .Select(tag => tag switch
                    {
                        "azure" => "Azure",
                        "proget" => "ProGet",
                        "files" => "Files",
                        "azure-devops" => "AzureDevOps",
                        "chocolatey" => "Chocolatey",
                        "github" => "GitHub",
                        "http" => "HTTP",
                        "java" => "Java",
                        "jenkins" => "Jenkins",
                        "php" => "PHP",
                        "python" => "Python",
                        "kubernetes" => "Kubernetes",
                        "powershell" => "PowerShell",
                        "shell" => "Shell",
                        "teamcity" => "TeamCity",
                        "windows" => "Windows",
                        "iis" => "IIS",
                        "youtrack" => "YouTrack",
                        _ => tag,
                    })
                    .Distinct(StringComparer.OrdinalIgnoreCase)
                    .OrderBy(tag => searchTags?.Contains(tag) == true
                        ? 1
                        : tag == "OtterScript"
                        ? 2
                        : 1000)
                    .ThenBy(t => t)
                    .ToArray();

            /// <summary>
            /// Streams the same combined sequence as the unfiltered case. It yields a statement
            /// only if the statement has every search tag and every search word appears in its
            /// short description or action name, both checks ignoring case. An empty set imposes no
            /// condition. Example: words {copy} with tags {Windows} match "Copy Files" tagged
            /// windows.
            /// </summary>
            internal static IEnumerable<OsveStatement> Search(HashSet<string> searchWords, HashSet<string> searchTags, IEnumerable<OsveStatement> templates, IEnumerable<OsveStatement> scripts)
            {
                // Instead of enumerating each cached list, filtering the items, then iterating a final collection, just run a single iteration and select as we need
                foreach (var item in statementCache.Value.Concat(templates).Concat(scripts))
                {
                    // Every statement built in this file sets Tags, which this check enumerates.
                    if (!searchTags.All(tag => item.Tags.Contains(tag, StringComparer.OrdinalIgnoreCase)))
                        continue;

                    if (!searchWords.All(searchTerm =>
                            item.ShortDescription?.Contains(searchTerm, StringComparison.OrdinalIgnoreCase) == true
                            || item.ActionName?.Contains(searchTerm, StringComparison.OrdinalIgnoreCase) == true))
                        continue;

                    yield return item;
                }
            }
        }
    }
}
