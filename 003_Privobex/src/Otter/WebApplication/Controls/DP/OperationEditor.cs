/*
 * Maps an operation's reflected properties to editor data and back. A property container type is
 * chosen from the operation, and its attributes then drive four things: the initial model built
 * from a parsed statement, the form view, per-property client validators, and the statement
 * rebuilt from edited values. A static factory picks a script-call editor variant or this general
 * one. An Ajax handler serves dynamic suggestions: it reads the provider type and plan context
 * from the query string that CreateDpContextInvocation appends to each validator's source URL, and
 * wraps the posted form in a private configuration object.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Reflection;
using System.Web;
using Privobex.ExecutionEngine;
using Privobex.Extensibility;
using Privobex.Extensibility.Credentials;
using Privobex.Extensibility.Operations;
using Privobex.Extensibility.RaftRepositories;
using Privobex.Extensibility.SecureResources;
using Privobex.Web;
using Privobex.Web.Controls;
using Privobex.Web.Controls.SimpleHtml;
using Privobex.Web.Handlers;
using Newtonsoft.Json;

namespace Privobex.Otter.WebApplication.Controls.DP
{
    public class OperationEditor
    {
        private const string VariableNameRegex = @"(([A-Za-z][A-Za-z0-9_]{0,49})|(\{[A-Za-z][A-Za-z0-9-_ ]{0,49}\}))";
        /// <summary>
        /// Matches a $, @ or % sigil followed by a name that starts with a letter and has up to 49
        /// more letters, digits or underscores, or by a braced name that may also contain hyphens
        /// and spaces; the other alternative matches @ followed by any non-empty parenthesized
        /// text. For example "$Foo", "@{My List}" and "@(x)" all match.
        /// </summary>
        private const string ValidExpressionRegex = @"^([$@%](([A-Za-z][A-Za-z0-9_]{0,49})|(\{[A-Za-z][A-Za-z0-9-_ ]{0,49}\})))|(@\(.+\))$";

        /// <summary>
        /// Protected, so outside this class and its subclasses instances come only from
        /// FromOperationType; both arguments are required.
        /// </summary>
        protected OperationEditor(Type operationType, IOperationEditorContext context)
        {
            if (operationType == null)
                throw new ArgumentNullException("operationType");
            if (context == null)
                throw new ArgumentNullException("context");

            this.OperationType = operationType;
            this.EditorContext = context;
        }

        /// <summary>
        /// With this default, the model is a name-to-string dictionary and its properties are read
        /// from the operation side; a subclass returning any other type makes that type the
        /// property container.
        /// </summary>
        public virtual Type ModelType => typeof(Dictionary<string, string>);

        protected Type OperationType { get; }
        protected IOperationEditorContext EditorContext { get; }

        #region Models

        /// <summary>
        /// For the default model, the first ITemplateContainer&lt;T&gt; interface on the operation
        /// supplies T as the container; if there is none, the operation type itself is used.
        /// </summary>
        protected virtual Type GetPropertyContainer()
        {
            if (this.ModelType != typeof(Dictionary<string, string>))
                return this.ModelType;
            else
                return
                    this.OperationType.GetInterfaces()
                    .Where(t => t.IsGenericType && t.GetGenericTypeDefinition() == typeof(ITemplateContainer<>))
                    .Select(t => t.GetGenericArguments()[0])
                    .FirstOrDefault()
                    ?? this.OperationType;
        }
        /// <summary>
        /// Builds a property-name to string dictionary for the editor.
        /// </summary>
        protected virtual object CreateModel(ActionStatement action)
        {
            var propertyContainer = GetPropertyContainer();

            var properties = propertyContainer.GetProperties().ToList();
            // DefaultPropertyAttribute entries, in the order reflection returns them, name the
            // properties that positional arguments fill.
            var positionalArgs = propertyContainer.GetCustomAttributes<DefaultPropertyAttribute>()
                .Select(p => p.Name)
                .ToList();
            // Maps each script alias to its property name, ignoring case; ToDictionary throws if
            // two aliases differ only by case or repeat.
            var argNameMap = properties
                .SelectMany(property => property.GetCustomAttributes<ScriptAliasAttribute>().Select(alias => new { alias, property }))
                .ToDictionary(a => a.alias.Alias, a => a.property.Name, StringComparer.OrdinalIgnoreCase);

            // Every container property starts as null, so unset properties still appear as keys in
            // the model.
            var model = properties.ToDictionary(p => p.Name, p => (string)null);

            // Extra positional values are dropped: three positional arguments with two default
            // properties fill only the first two.
            for (int i = 0; i < action.PositionalArguments.Count && i < positionalArgs.Count; i++)
                model[positionalArgs[i]] = action.PositionalArguments[i];

            foreach (var arg in action.Arguments)
            {
                var name = arg.Key;
                // TryGetValue sets name to null when the alias is unknown, so the argument key is
                // then used under its own name.
                if (!argNameMap.TryGetValue(arg.Key, out name))
                    name = arg.Key;
                // Keys matching no alias or property are still stored, so the model can carry
                // names the container doesn't declare.
                model[name] = arg.Value;
            }
            // Output arguments are applied after inputs, so a name used by both ends up with the
            // output's variable text.
            foreach (var arg in action.OutArguments)
            {
                var name = arg.Key;
                if (!argNameMap.TryGetValue(arg.Key, out name))
                    name = arg.Key;
                model[name] = arg.Value.ToString();
            }

            return model;
        }
        /// <summary>
        /// Dictionaries pass through unchanged; any other object becomes its public properties'
        /// string values, with null-valued properties left out.
        /// </summary>
        protected virtual IDictionary<string, string> ProcessModel(object data)
        {
            if (data is IDictionary<string, string> d)
                return d;
            else
                return 
                    data.GetType().GetProperties()
                    .Select(p => new { Name = p.Name, Value = p.GetValue(data)?.ToString() })
                    .Where(p => p.Value != null)
                    .ToDictionary(o => o.Name, o => o.Value);
        }

        /// <summary>
        /// Builds the form from editable properties grouped by argument category, with
        /// uncategorized ones under "General".
        /// </summary>
        public virtual ISimpleControl CreateView(ActionStatement statement)
        {
            var argGroups = this.GetPropertyContainer()
                .GetProperties()
                .Where(property => IsViewProperty(property))
                .Select(property => ArgumentInfo.Get(property))
                .GroupBy(args => args.Category)
                .Select(argGroup => new
                {
                    category = argGroup.Key ?? "General",
                    arguments = argGroup.Select(arginfo => arginfo)
                })
                .ToList();

            // Tabs are created only for two or more categories; a single group goes straight into
            // the form.
            bool hasTabs = argGroups.Count > 1;

            var form = new SimplePageControl();

            if (hasTabs)
            {
                // Tab headers follow group order, the same order used for the tab containers added
                // below.
                var tabs = new Ul(
                    argGroups.Select(a => new Li(new A(a.category)))
                );
                tabs.Classes.Add("tabs");
                tabs.Classes.Add("underlined");
                form.Controls.Add(tabs);
            }

            foreach (var group in argGroups)
            {
                object container;
                if (hasTabs)
                {
                    var tabContainer = new Div { Class = "tab-container" };
                    container = tabContainer.Controls;
                    form.Controls.Add(tabContainer);
                }
                else
                {
                    container = form.Controls;
                }

                foreach (var arg in group.arguments)
                {
                    // A property's declared editor type is constructed with its PropertyInfo as
                    // the only argument, non-public constructors included; otherwise the plain
                    // OperationArgumentEditor is used.
                    var editorType = arg.EditorType ?? typeof(OperationArgumentEditor);
                    var editor = (OperationArgumentEditor)Activator.CreateInstance(editorType, BindingFlags.CreateInstance | BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic, null, new object[] { arg.Property }, null);
                    // container was typed as object to hold either collection, so it is cast back
                    // before adding the field.
                    var controls = container as SimpleControlCollection;
                    if (controls != null)
                        controls.Add(editor.GetFormField());
                }
            }

            return form;
        }
        /// <summary>
        /// Pairs the model from CreateModel with one validator dictionary per container property
        /// for the client to check.
        /// </summary>
        public virtual DpContextInvocation CreateDpContextInvocation(ActionStatement statement)
        {
            if ((object)statement == null)
                throw new ArgumentNullException(nameof(statement));

            var properties = new List<DpValidatedProperty>();

            var containerType = this.GetPropertyContainer();

            // Unlike CreateView, every public property gets a validator, including ones not shown
            // in the form.
            foreach (var property in containerType.GetProperties())
            {
                var validator = new Dictionary<string, object>();

                // An optional DpValidate attribute seeds the dictionary first; the Required and
                // Pattern keys below then overwrite what it set.
                property.GetCustomAttribute<DpValidateAttribute>()?.ApplyToJsonValidator(validator);

                var argInfo = ArgumentInfo.Get(property);
                if (argInfo.IsRequired)
                {
                    validator["Required"] = "true";
                }
                // Output arguments name a variable, so they must match the expression pattern.
                if (argInfo.IsOutput)
                {
                    validator["Pattern"] = ValidExpressionRegex;
                }

                // Nullable types are unwrapped so int? and bool? get the same choices as int and
                // bool.
                var propertyType = Nullable.GetUnderlyingType(property.PropertyType) ?? property.PropertyType;

                var suggestableValue = property.GetCustomAttribute<SuggestableValueAttribute>();

                var literalMatch = new List<string>();
                var regEx = new List<string>();

                // Credential-name properties on containers with credentials take precedence over
                // suggestion attributes and type-based choices, listing only credentials whose
                // instance type derives from ResourceCredentials.
                if ((property.Name == "CredentialName" || property.Name == "ParentCredentialName") && containerType.ImplementsInterface(typeof(IHasCredentials)))
                {
                    var credType = containerType.GetGenericArgumentsFromAncestor(typeof(IHasCredentials<>)).FirstOrDefault();
                    if (credType != null)
                    {
                        // Credentials whose legacy type name equals the container credential
                        // type's script alias sort first, then by legacy type name, then by name.
                        var credTypeName = credType.GetCustomAttribute<ScriptAliasAttribute>()?.Alias;
                        literalMatch.AddRange(
                            SDK.GetCredentials()
                            .Where(c => typeof(ResourceCredentials).IsAssignableFrom(c.InstanceType))
                            .OrderBy(c => c.LegacyResourceCredentialTypeName == credTypeName ? 0 : 1)
                            .ThenBy(c => c.LegacyResourceCredentialTypeName)
                            .ThenBy(c => c.Name)
                            .Select(c => AH.ConcatNE(AH.NullIf(c.LegacyResourceCredentialTypeName, credTypeName ?? c.LegacyResourceCredentialTypeName), "::") + c.Name)
                        );
                    }
                }

                else if (suggestableValue?.StaticValues != null)
                    literalMatch.AddRange(suggestableValue.StaticValues);
                else if (propertyType == typeof(bool))
                {
                    literalMatch.Add("true");
                    literalMatch.Add("false");
                }
                else if (propertyType.IsEnum)
                    literalMatch.AddRange(Enum.GetNames(propertyType));
                else if (propertyType == typeof(int) || propertyType == typeof(long))
                    regEx.Add("^[0-9]+$");

                // Once any choice source exists the expression pattern is added too: a bool
                // property gets LiteralValues [true, false] and RegExpValues
                // [ValidExpressionRegex], and an int gets ["^[0-9]+$", ValidExpressionRegex], so a
                // variable expression is accepted in place of a listed value.
                if (literalMatch.Count != 0 || regEx.Count != 0 || suggestableValue?.SuggestionProvider != null)
                {
                    regEx.Add(ValidExpressionRegex);

                    if (literalMatch.Count > 0)
                        validator.Add("LiteralValues", literalMatch);

                    if (regEx.Count > 0)
                        validator.Add("RegExpValues", regEx);

                    if (suggestableValue?.SuggestionProvider != null)
                    {
                        var provider = property.GetCustomAttribute<SuggestableValueAttribute>().SuggestionProvider;
                        // The provider is identified by full type name plus assembly simple name,
                        // which GetDynamicValues reads back from the "type" query key.
                        var providerName = provider.FullName + "," + provider.Assembly.GetName().Name;

                        // Missing context values become empty query values; GetDynamicValues reads
                        // back these same keys.
                        var url =
                            "?type=" +
                            HttpUtility.UrlEncode(providerName) +
                            $"&applicationId={this.EditorContext?.ProjectId}" +
                            $"&planId={this.EditorContext?.PlanId}" +
                            $"&raftId={this.EditorContext?.RaftId}" +
                            $"&planName={HttpUtility.UrlEncode(this.EditorContext?.PlanName ?? "")}" +
                            $"&planType={(int?)this.EditorContext?.PlanType}";

                        validator.Add("DynamicValueSource", Ajax.GetUrl(GetDynamicValues) + url);
                    }
                }

                properties.Add(
                    new DpValidatedProperty
                    {
                        Name =  argInfo.Name,
                        Validator = validator
                    }
                );
            }

            return new DpContextInvocation
            {
                Data = CreateModel(statement),
                Validators = properties
            };
        }
        /// <summary>
        /// Rebuilds a statement from edited values; the model must be a name-to-string dictionary
        /// or the cast throws.
        /// </summary>
        public virtual ActionStatement CreateActionStatement(QualifiedName actionName, object model)
        {
            var model2 = (Dictionary<string, string>)model;

            var attrs = new Dictionary<string, string>();
            var positionalArgs = new List<string>();
            var outArgAttrs = new Dictionary<string, RuntimeVariableName>();

            var containerType = GetPropertyContainer();
            // A default-constructed container gives each property's default value, so the type
            // needs a public parameterless constructor.
            var defaultContainer = Activator.CreateInstance(containerType);

            var sortedArgNames = containerType.GetCustomAttributes<DefaultPropertyAttribute>().Select(p => p.Name).ToList();

            foreach (var arg in model2)
            {
                // Names listed as default properties become positional arguments in the model
                // dictionary's enumeration order, never named ones.
                if (sortedArgNames.Contains(arg.Key))
                {
                    positionalArgs.Add(arg.Value);
                }
                else
                {
                    var prop = containerType.GetProperty(arg.Key);
                    // Unknown keys throw rather than being dropped.
                    if (prop == null)
                        throw new InvalidOperationException(arg.Key + " is not a valid property on " + containerType.FullName + ".");

                    if (prop.CanRead && prop.CanWrite)
                    {
                        var dval = prop.GetValue(defaultContainer)?.ToString();
                        // Values equal to the default, compared as strings, are omitted; a bool
                        // default of false yields "False", so a model value "false" still differs
                        // and is written.
                        if (dval != arg.Value)
                        {
                            var argInfo = ArgumentInfo.Get(prop);
                            // Properties without a script alias are never written to the
                            // statement.
                            if (!string.IsNullOrEmpty(argInfo.Alias))
                            {
                                // Output values are parsed into runtime variable names; Add throws
                                // if two properties share an alias.
                                if (argInfo.IsOutput)
                                    outArgAttrs.Add(argInfo.Alias, RuntimeVariableName.Parse(arg.Value));
                                else
                                    attrs.Add(argInfo.Alias, arg.Value);
                            }
                        }
                    }
                }
            }

            return new ActionStatement(actionName, attrs, positionalArgs, outArgAttrs);
        }

        #endregion

        #region Factory methods

        public static OperationEditor FromOperationType(Type operationType, IOperationEditorContext context)
        {
            return FromOperationType(operationType, context, true);
        }

        /// <summary>
        /// The public overload always passes true; without validation, a null type would fail at
        /// the interface lookup below instead.
        /// </summary>
        private static OperationEditor FromOperationType(Type operationType, IOperationEditorContext context, bool validate)
        {
            if (validate && operationType == null)
                throw new ArgumentNullException(nameof(operationType));
            if (validate && !operationType.IsSubclassOf(typeof(Operation)))
                throw new ArgumentException(operationType.FullName + " does not inherit Operation.");

            // Scripting operations, matched by interface name, win over the call-script attribute,
            // and neither specialized editor receives the context.
            if (operationType.GetInterface("IScriptingOperation") != null)
                return new CallScriptOperationEditor2(operationType);

            var callScriptInfoProvider = operationType.GetCustomAttribute<Privobex.Web.Editors.Operations.UsesCallScriptEditorAttribute>()?.CallScriptInfoProvider;
            if (callScriptInfoProvider != null)
                return new CallScriptOperationEditor(operationType, callScriptInfoProvider);

            return new OperationEditor(operationType, context);
        }

        #endregion

        #region Utility methods

        /// <summary>
        /// Shown only if read-write, script-aliased, not undisclosed, and not hidden by
        /// Browsable(false) or EditorBrowsable(Never).
        /// </summary>
        private static bool IsViewProperty(System.Reflection.PropertyInfo p)
        {
            if (!p.CanRead || !p.CanWrite)
                return false;
            if (!p.IsDefined(typeof(ScriptAliasAttribute)))
                return false;
            if (p.IsDefined(typeof(UndisclosedAttribute)))
                return false;
            if (p.GetCustomAttribute<BrowsableAttribute>()?.Browsable == false)
                return false;
            if (p.GetCustomAttribute<EditorBrowsableAttribute>()?.State == EditorBrowsableState.Never)
                return false;

            return true;
        }

        [AjaxMethod, WriteExceptionsAsText]
        private static async System.Threading.Tasks.Task GetDynamicValues(HttpContext context)
        {
            var providerType = PrivobexExtensionsManager.GetPossiblyExtensibleType(context.Request.QueryString["type"]);
            // The type must be concrete and implement ISuggestionProvider before it is created,
            // which also needs a public parameterless constructor.
            if (providerType == null || providerType.IsAbstract || !typeof(ISuggestionProvider).IsAssignableFrom(providerType))
                throw new ArgumentException("The specified type is not a suggestion provider.");
            var suggestionProvider = (ISuggestionProvider)Activator.CreateInstance(providerType);
            // Posted form fields back the configuration's property lookups, while the query string
            // supplies the plan context that CreateDpContextInvocation encoded.
            var config = new ComponentConfig(context.Request.Form)
            {
                ProjectId = AH.ParseInt(context.Request.QueryString["applicationId"]),
                PlanId = AH.ParseInt(context.Request.QueryString["planId"]),
                PlanType = (RaftItemType?)AH.ParseInt(context.Request.QueryString["planType"]),
                RaftId = AH.ParseInt(context.Request.QueryString["raftId"]),
                PlanName = AH.NullIf(context.Request.QueryString["planName"], "")
            };

            // All suggestions are collected before the response type is set or anything is
            // written.
            var values = await suggestionProvider.GetSuggestionsAsync(config).ToListAsync();

            var serializer = JsonSerializer.CreateDefault();
            context.Response.ContentType = "application/json";
            serializer.Serialize(context.Response.Output, values);
        }

        /// <summary>
        /// One object serves as component configuration, editor context and resolution context,
        /// returning itself as the editor context; the environment id is always null and the
        /// application id mirrors the project id.
        /// </summary>
        private sealed class ComponentConfig : IComponentConfiguration, IOperationEditorContext, ICredentialResolutionContext, IResourceResolutionContext
        {
            private System.Collections.Specialized.NameValueCollection values;

            public ComponentConfig(System.Collections.Specialized.NameValueCollection values)
            {
                this.values = values;
            }

            /// <summary>
            /// Each lookup wraps the raw form value for that property name, which is null when the
            /// field was not posted.
            /// </summary>
            ComponentConfigurationValue IComponentConfiguration.this[string propertyName] => new ComponentConfigurationValue(this.values[propertyName]);

            public int? ProjectId { get; set; }
            public RaftItemType? PlanType { get; set; }
            public int? RaftId { get; set; }
            public int? PlanId { get; set; }
            public string PlanName { get; set; }
            object IComponentConfiguration.EditorContext => this;
            int? ICredentialResolutionContext.EnvironmentId => null;
            int? IResourceResolutionContext.ApplicationId => this.ProjectId;
        }

        #endregion
    }
}
