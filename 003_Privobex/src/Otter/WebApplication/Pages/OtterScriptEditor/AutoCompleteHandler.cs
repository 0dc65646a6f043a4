/*
 * Serves autocomplete suggestions for the script editor as a JSON list of strings. The posted JSON
 * body is read into Input. An ActionStatement is routed to OperationArgument, which finds the
 * operation property named by ListType and asks the provider from that property's
 * SuggestableValueAttribute for values. Other statements are routed by ListType to the synchronous
 * Servers, Roles or CredentialsList lookups, which Asynch wraps and which filter names by a
 * case-insensitive prefix match on SearchString. Exceptions raised while computing or writing the
 * list become a 500 response whose body is "Error: " plus the exception message.
 */
using System;
using System.Threading.Tasks;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.ComponentModel;
using System.IO;
using System.Linq;
using System.Reflection;
using Privobex.Extensibility;
using Privobex.Extensibility.Credentials;
using Privobex.Otter.Data;
using Privobex.Otter.WebApplication;
using Privobex.Otter.WebApplication.SimpleHandlers;
using Privobex.Web;
using Privobex.Web.Handlers;
using Privobex.Web.PageFree;
using Newtonsoft.Json;
using Privobex.ExecutionEngine;
using static Privobex.PrivobexLib.Util;
using Privobex.Extensions.Credentials;

namespace Privobex.Otter.WebApplication.Pages.OtterScriptEditor
{
    internal sealed partial class VisualPlanEditor2Page
    {
        [CanonicalUrl("/osve/auto-complete")]
        internal sealed class AutoCompleteHandler : SimpleAsyncHandler
        {
            protected override string ResponseContentType => "application/json";

            protected override async Task ProcessRequestAsync(Privobex.Web.AhHttpContext context)
            {
                var ser = JsonSerializer.CreateDefault();
                // A null deserialization result, such as an empty body or the JSON literal null,
                // becomes InvalidDataException before any routing happens.
                var input = ser.Deserialize<Input>(new JsonTextReader(new StreamReader(context.Request.InputStream))) ?? throw new InvalidDataException();

                // StatementType wins over ListType: every ActionStatement goes to
                // OperationArgument, where ListType is then read as a property name. For other
                // statement types ListType picks a built-in list, and an unrecognized ListType
                // yields a null delegate.
                var handlerFunc = input.Statement.StatementType switch
                {
                    "ActionStatement" => new Func<Input, Task<IEnumerable<string>>>(OperationArgument),
                    _ => input.ListType switch
                    {   
                        "Servers" => Asynch(Servers),
                        "Roles" => Asynch(Roles),
                        "CredentialsList" => Asynch(CredentialsList),
                        _ => null
                    }
                };
                // Only the delegate call and the JSON write sit inside the try, so lookup failures
                // in OperationArgument, such as a missing operation or property, end up in the 500
                // branch below.
                try
                {
                    context.Response.ContentType = "application/json";
                    TextWriter tw = context.Response.Output;
                    var list = await handlerFunc(input);
                    JavaScript.WriteJson(tw, list);
                }
                catch (Exception ex)
                {
                    // This body is plain text ("Error: " plus the message), not a JSON document,
                    // so callers tell it apart by the 500 status.
                    context.Response.ContentType = "application/json";
                    context.Response.StatusCode = 500;
                    context.Response.Write("Error: " + ex.Message);
                }
            }

            /// <summary>
            /// Resolves ActionName, parsed as a namespace-qualified name, to an operation type. It
            /// then finds the property named by ListType on that type, or on its template arguments
            /// type, and instantiates that property's suggestion provider to produce the values.
            /// Each step that finds nothing throws InvalidOperationException with a message naming
            /// what was missing.
            /// </summary>
            public static async Task<IEnumerable<string>> OperationArgument(Input input)
            {
                var name = Privobex.ExecutionEngine.QualifiedName.Parse(input.Statement.ActionName);

                var operationType = ExtensionsManager.TryGetOperation(name.Namespace, name.Name);
                if (operationType == null)
                    throw new InvalidOperationException(input.Statement.ActionName + " not found.");

                var operationBase = getPropertyContainer(operationType);
                // If the operation implements ITemplateContainer<T>, the properties are looked up
                // on T; otherwise the operation type itself is searched. If several such
                // interfaces exist, the first returned by GetInterfaces is used.
                static Type getPropertyContainer(Type by)
                {
                    //Retrieve Arguments type from a templated operation
                    Type type = by.GetInterfaces()
                        .Where(t => t.IsGenericType && t.GetGenericTypeDefinition() is { } generic && typeof(Privobex.Extensibility.ITemplateContainer<>) == generic)
                        .Select(t => t.GetGenericArguments()[0])
                        .FirstOrDefault();

                    return type == null ? by : type;
                }

                // ListType is matched against the CLR property name, case-sensitively, not against
                // the script alias.
                var propertyInfo = operationBase.GetProperty(input.ListType);
                if (propertyInfo == null)
                    throw new InvalidOperationException(input.ListType + " not found on " + input.Statement.ActionName + ".");

                var suggestAttr = propertyInfo.GetCustomAttribute<SuggestableValueAttribute>();
                // A property without the attribute and one whose attribute names no provider type
                // produce the same error message.
                if (suggestAttr == null)
                    throw new InvalidOperationException(input.ListType + " (" + input.Statement.ActionName + ") does not have a suggestion provider.");

                var suggestProviderType = suggestAttr.SuggestionProvider;
                if (suggestProviderType == null)
                    throw new InvalidOperationException(input.ListType + " (" + input.Statement.ActionName + ") does not have a suggestion provider.");

                // A new provider is created through its parameterless constructor on every
                // request.
                var suggestProvider = (ISuggestionProvider)Activator.CreateInstance(suggestProviderType);
                // The provider reads the statement's current argument values through
                // ComponentConfig, with no application set. The request's cancellation token is
                // passed when a current context exists, otherwise default, which never cancels.
                var asyncResults = suggestProvider.GetSuggestionsAsync(new ComponentConfig(operationType, input.Statement) { ApplicationId = null }, Privobex.Web.AhHttpContext.Current?.CancellationToken ?? default);
                // The async sequence is fully buffered into a list before it is written as JSON.
                return await asyncResults.ToListAsync();
            }
            /// <summary>
            /// Presents the statement being edited as component configuration, so a suggestion
            /// provider can read sibling argument values by name. The same object serves as the
            /// credential and resource resolution context and reports no environment.
            /// </summary>
            private class ComponentConfig : IComponentConfiguration, ICredentialResolutionContext, Privobex.Extensibility.SecureResources.IResourceResolutionContext
            {
                public int? ApplicationId { get; set; }
                /// <summary>
                /// Keys ignore case, so a provider asking for "Server" finds an argument stored as
                /// "server".
                /// </summary>
                private readonly NameValueCollection values = new NameValueCollection(StringComparer.OrdinalIgnoreCase);
                public ComponentConfig(Type operationType, OsveStatement statement)
                {
                    // When the operation declares a default property, the statement's first
                    // positional argument is stored under that property's preferred script alias
                    // so providers can read it like a named argument. Example: default property
                    // with alias Name and positional value "x" gives values["Name"] = "x".
                    string defaultProperty = operationType.GetCustomAttribute<DefaultPropertyAttribute>()?.Name;
                    if (!string.IsNullOrEmpty(defaultProperty))
                    {
                        string alias = ScriptAliasAttribute.GetPreferredScriptAlias(operationType.GetProperty(defaultProperty))?.Alias;
                        if (!string.IsNullOrEmpty(alias))
                        {
                            this.values[alias] = statement.FirstPositionalArgument;
                        }
                    }

                    // Named arguments are applied after the positional value and out-arguments
                    // last, so on a key collision the later source overwrites the earlier one.
                    // Null dictionaries are treated as empty.
                    foreach (var arg in statement?.Arguments ?? new Dictionary<string, string>())
                    {
                        this.values[arg.Key] = arg.Value;
                    }

                    foreach (var arg in statement?.OutArguments ?? new Dictionary<string, string>())
                    {
                        this.values[arg.Key] = arg.Value;
                    }
                }

                /// <summary>
                /// A missing key yields the collection's null, which is still wrapped in a
                /// ComponentConfigurationValue.
                /// </summary>
                ComponentConfigurationValue IComponentConfiguration.this[string propertyName] => new ComponentConfigurationValue(this.values[propertyName]);
                object IComponentConfiguration.EditorContext => this;
                int? ICredentialResolutionContext.EnvironmentId => null;
            }

            /// <summary>
            /// Adapts a synchronous list function to the async delegate type used by the routing
            /// switch. The search runs at once, and its lazy sequence is returned in an already
            /// completed task, so filtering happens when the list is written.
            /// </summary>
            public static Func<Input, Task<IEnumerable<string>>> Asynch(Func<Input, IEnumerable<string>> search)
            {
                return new Func<Input, Task<IEnumerable<string>>>((input) =>
                {
                    var output = search(input);
                    return Task.FromResult(output);
                });
            }

            /// <summary>
            /// Takes every server name from the database and keeps those that start with
            /// SearchString, ignoring case. A null or whitespace SearchString keeps all of them.
            /// Example: "we" matches "Web01" but not "NewWeb".
            /// </summary>
            public static IEnumerable<string> Servers(Input input)
            {
                IEnumerable<string> result = DB.Servers_GetServers(null).Select(s => s.Server_Name);

                // Filter results based on what the user typed.
                result = result.Where(s => string.IsNullOrWhiteSpace(input.SearchString) || s.StartsWith(input.SearchString, StringComparison.OrdinalIgnoreCase));

                return result;
            }

            /// <summary>
            /// Same prefix filter as Servers, applied to all server role names.
            /// </summary>
            public static IEnumerable<string> Roles(Input input)
            {
                IEnumerable<string> result = DB.ServerRoles_GetServerRoles().Select(s => s.ServerRole_Name);

                // Filter results based on what the user typed.
                result = result.Where(s => string.IsNullOrWhiteSpace(input.SearchString) || s.StartsWith(input.SearchString, StringComparison.OrdinalIgnoreCase));

                return result;
            }

            /// <summary>
            /// Offers only credentials whose legacy type name is UsernamePassword or whose instance
            /// type is UsernamePasswordCredentials, then applies the same prefix filter by name.
            /// </summary>
            public static IEnumerable<string> CredentialsList(Input input)
            {
                IEnumerable<string> result = SDK.GetCredentials()
                    .Where(c => c.LegacyResourceCredentialTypeName == "UsernamePassword" || c.InstanceType == typeof(UsernamePasswordCredentials))
                    .Select(s => s.Name);

                // Filter results based on what the user typed.
                result = result.Where(s => string.IsNullOrWhiteSpace(input.SearchString) || s.StartsWith(input.SearchString, StringComparison.OrdinalIgnoreCase));

                return result;
            }

            /// <summary>
            /// SearchString filters the built-in lists. ListType names either a built-in list or,
            /// for action statements, an operation property. Statement supplies the operation name
            /// and the current argument values.
            /// </summary>
            public sealed class Input
            {
                public string SearchString { get; set; }
                public string ScriptId { get; set; }
                public string ListType { get; set; }

                public OsveStatement Statement { get; set; }
            }
        }
    }
}
