/*
 * Builds the plan-editor fields and client data for one operation type and converts between an
 * ActionStatement and a flat name-to-string model. Every step takes its properties from
 * GetPropertyContainer. CreateView renders argument fields grouped into tabs.
 * CreateDpContextInvocation pairs the model from CreateModel with per-property client validators.
 * CreateActionStatement turns the edited model back into a statement. Validators for suggestible
 * properties point at the GetDynamicValues Ajax endpoint, which rebuilds the editor context from
 * the query string in a ComponentConfig.
 */
using Privobex.Extensibility.Credentials;
using Privobex.Extensibility.RaftRepositories;
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Reflection;
using System.Threading.Tasks;
using System.Web;
using Privobex.ExecutionEngine;
using Privobex.Otter.Data;
using Privobex.Extensibility;
using Privobex.Otter.Extensibility;
using Privobex.Otter.Extensibility.Operations;
using Privobex.Otter.Web.Controls.Extensions;
using Privobex.Web;
using Privobex.Web.Controls;
using Privobex.Web.Controls.SimpleHtml;
using Privobex.Web.DP;
using Privobex.Web.Handlers;
using Newtonsoft.Json;

namespace Privobex.Otter.Web.Controls.Plans
{
    /// <summary>
    /// Subclasses can override the model type, the property source and each conversion step; the
    /// base implementation uses a Dictionary&lt;string, string&gt; keyed by property name.
    /// </summary>
    public class OperationEditor
    {
        private const string VariableNameRegex = @"(([A-Za-z][A-Za-z0-9_]{0,49})|(\{[A-Za-z][A-Za-z0-9-_ ]{0,49}\}))";
        /// <summary>
        /// Matches a $, @ or % variable reference, either a plain name of up to 50 characters
        /// starting with a letter or a braced name that may also hold spaces and hyphens, or an
        /// @(...) expression, e.g. $Path, %{My Map} or @(1,2).
        /// </summary>
        private const string ValidExpressionRegex = @"^([$@%](([A-Za-z][A-Za-z0-9_]{0,49})|(\{[A-Za-z][A-Za-z0-9-_ ]{0,49}\})))|(@\(.+\))$";

        /// <summary>
        /// Both arguments are required here; only the obsolete constructor below leaves
        /// EditorContext null, which the null-conditional uses of EditorContext tolerate.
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

        public virtual Type ModelType => typeof(Dictionary<string, string>);

        protected Type OperationType { get; }
        protected IOperationEditorContext EditorContext { get; }

        /// <summary>
        /// With the default dictionary model, properties come from T of the first
        /// ITemplateContainer&lt;T&gt; the operation implements, otherwise from the operation type
        /// itself; an overridden ModelType is used directly instead.
        /// </summary>
        protected virtual Type GetPropertyContainer()
        {
            if (this.ModelType != typeof(Dictionary<string, string>))
                return this.ModelType;
            else
                return this.OperationType
                    .GetInterfaces()
                    .Where(t => t.IsGenericType && t.GetGenericTypeDefinition() == typeof(ITemplateContainer<>))
                    .Select(t => t.GetGenericArguments()[0])
                    .FirstOrDefault() ?? this.OperationType;
        }
        /// <summary>
        /// Builds the dictionary model the client edits, filling it from the statement's
        /// positional, named and out arguments in that order.
        /// </summary>
        protected virtual object CreateModel(ActionStatement action)
        {
            var type = this.GetPropertyContainer();
            var properties = type.GetProperties().ToList();
            var requiredProperties = type.GetCustomAttributes<DefaultPropertyAttribute>().Select(p => p.Name).ToList();
            // Maps each script alias to its property name, case-insensitively; two properties
            // sharing an alias make ToDictionary throw.
            var aliasToPropertyMap = properties.SelectMany(
                property => property.GetCustomAttributes<ScriptAliasAttribute>(),
                (property, alias) => new { Alias = alias.Alias, Name = property.Name }
            ).ToDictionary(a => a.Alias, a => a.Name, StringComparer.OrdinalIgnoreCase);
            // Every public property starts as null, so properties absent from the statement still
            // appear as keys.
            var model = properties.ToDictionary(p => p.Name, p => (string)null);

            // Positional arguments fill the DefaultProperty names in order; e.g. with positional
            // ["a", "b"] and one default property Name, Name becomes "a" and "b" is dropped.
            for (int i = 0; i < action.PositionalArguments.Count && i < requiredProperties.Count; i++)
                model[requiredProperties[i]] = action.PositionalArguments[i];

            foreach (var arg in action.Arguments)
            {
                string propertyName = arg.Key;
                // TryGetValue overwrites propertyName, and a named argument whose alias matches no
                // property is skipped.
                if (aliasToPropertyMap.TryGetValue(arg.Key, out propertyName))
                    model[propertyName] = arg.Value;
            }

            foreach (var arg in action.OutArguments)
            {
                string propertyName = arg.Key;
                // Out arguments are stored as the text of their variable name, which
                // CreateActionStatement parses back with RuntimeVariableName.Parse.
                if (aliasToPropertyMap.TryGetValue(arg.Key, out propertyName))
                    model[propertyName] = arg.Value.ToString();
            }

            return model;
        }
        /// <summary>
        /// A dictionary model is returned as is; any other object is flattened to its public
        /// properties' ToString values, leaving out properties whose value is null.
        /// </summary>
        protected virtual IDictionary<string, string> ProcessModel(object data)
        {
            if (data is IDictionary<string, string>)
                return (IDictionary<string, string>)data;

            return data.GetType()
                .GetProperties()
                .Select(
                    p => new
                    {
                        Name = p.Name,
                        Value = (string)p.GetValue(data)?.ToString()
                    }
                )
                .Where(p => p.Value != null)
                .ToDictionary(o => o.Name, o => o.Value);
        }

        /// <summary>
        /// Only properties passing IsViewProperty get a field. They are grouped by category, with a
        /// null category shown as General.
        /// </summary>
        public virtual ISimpleControl CreateView(ActionStatement statement)
        {
            var groupedProperties = this.GetPropertyContainer().GetProperties()
                .Where(property => IsViewProperty(property))
                .Select(property => ArgumentInfo.Get(property))
                .GroupBy(args => args.Category)
                .Select(
                    argGroups => new
                    {
                        category = argGroups.Key ?? "General",
                        arguments =
                            argGroups.OrderByDescending(arginfo => arginfo.IsKey).ThenByDescending(arginfo => arginfo.Name == "Exists")   // pull Exists to the top (after any key args)
                    }
                )
            .ToList();
            var multipleCategories = groupedProperties.Count > 1;

            var view = new SimpleVirtualCompositeControl();

            // Tabs and tab containers are both built from groupedProperties in the same order, so
            // the i-th tab label matches the i-th container.
            if (multipleCategories)
            {
                var tabs = new Ul(groupedProperties.Select(a => new Li(new A(a.category))));
                tabs.Classes.Add("tabs");
                tabs.Classes.Add("underlined");
                view.Controls.Add(tabs);
            }

            foreach (var grp in groupedProperties)
            {
                // Typed as object because it holds either a System.Web control collection or a
                // SimpleControlCollection, and each needs its own Add call below.
                object controlView;
                if (multipleCategories) 
                {
                    var div = new Div { Class = "tab-container" };
                    controlView = ((System.Web.UI.Control)div).Controls;
                    view.Controls.Add(div);
                }
                else
                {
                    controlView = view.Controls;
                }

                foreach (var argument in grp.arguments)
                {
                    // A custom editor type must have a constructor taking the PropertyInfo,
                    // because Activator passes argument.Property to it.
                    var formFieldView = argument.EditorType == null
                        ? new OperationArgumentEditor(argument)
                        : (OperationArgumentEditor)Activator.CreateInstance(argument.EditorType, argument.Property);

                    if (controlView is SimpleControlCollection Collection)
                        Collection.Add(formFieldView.GetFormField());
                    else
                        ((System.Web.UI.ControlCollection)controlView).Add((System.Web.UI.Control)formFieldView.GetFormField());
                }
            }

            return view;
        }
        /// <summary>
        /// Builds, for every property of the container rather than only visible ones, a JSON-ready
        /// validator dictionary, and returns them together with the model from CreateModel.
        /// </summary>
        public virtual DpContextInvocation CreateDpContextInvocation(ActionStatement statement)
        {
            if (statement == null)
                throw new ArgumentNullException("statement");

            var validatorsList = new List<DpValidatedProperty>();
            var actualType = this.GetPropertyContainer();

            foreach (var property in actualType.GetProperties())
            {
                var validator = new Dictionary<string, object>();

                property.GetCustomAttribute<DpValidateAttribute>()?.ApplyToJsonValidator(validator);

                var argument = ArgumentInfo.Get(property);

                if (argument.IsRequired)
                    validator["Required"] = "true";
                // Output arguments must hold a variable reference, since CreateActionStatement
                // parses them as RuntimeVariableName.
                if (argument.IsOutput)
                    validator["Pattern"] = ValidExpressionRegex;

                // Unwraps nullable types, so an int? property gets the same checks as int.
                var propertyType = Nullable.GetUnderlyingType(property.PropertyType) ?? property.PropertyType;
                var suggestibleProviderType = property.GetCustomAttribute<SuggestibleValueAttribute>()?.SuggestionProvider;
                var dynamic = suggestibleProviderType != null;


                var literalValues = new List<string>();
                var regularExpressionValues = new List<string>();

                // For the credential name of an IHasCredentials container, offers the names of
                // stored credentials, limited to the credential type whose script alias matches
                // when that type declares one.
                if (property.Name == nameof(IHasCredentials.CredentialName) && typeof(IHasCredentials).IsAssignableFrom(actualType))
                {
                    var resourceCredentialAncestorType = AhReflection.GetGenericArgumentsFromAncestor(actualType, typeof(IHasCredentials<>)).FirstOrDefault();
                    if (resourceCredentialAncestorType != null)
                    {
                        var credentialTypeName = resourceCredentialAncestorType.GetCustomAttribute<ScriptAliasAttribute>()?.Alias;
                        var credentials = from c in DB.Credentials_GetCredentials()
                                          where credentialTypeName == null || c.CredentialType_Name == credentialTypeName
                                          select c.Credential_Name;
                        literalValues.AddRange(credentials);
                    }
                }
                else if (!dynamic)
                {
                    if (propertyType == typeof(bool))
                    {
                        literalValues.Add("true");
                        literalValues.Add("false");
                    }
                    else if (propertyType.IsEnum)
                    {
                        literalValues.AddRange(Enum.GetNames(propertyType));
                    }
                    else if (propertyType == typeof(int) || propertyType == typeof(long))
                    {
                        regularExpressionValues.Add("^[0-9]+$");
                    }
                }

                // ValidExpressionRegex is appended whenever any list exists, so a variable can
                // stand in for a literal; e.g. an int property ends with RegExpValues ["^[0-9]+$",
                // ValidExpressionRegex]. A plain string property gets neither list.
                if (literalValues.Count > 0 || regularExpressionValues.Count > 0 || dynamic)
                {
                    regularExpressionValues.Add(ValidExpressionRegex);

                    if (literalValues.Count > 0)
                        validator.Add("LiteralValues", literalValues);
                    if (regularExpressionValues.Count > 0)
                        validator.Add("RegExpValues", regularExpressionValues);
                    if (dynamic)
                    {
                        var dynamicValueSourceType = string.Format("{0},{1}", suggestibleProviderType.FullName, suggestibleProviderType.Assembly.GetName().Name);
                        // The parameter names here must match those GetDynamicValues reads; a null
                        // PlanName is sent as an empty string, and PlanType as its integer value.
                        var dynamicValueSourceQuery = string.Format("?type={0}&applicationId={1}&planId={2}&raftId={3}&planName={4}&planType={5}",
                            HttpUtility.UrlEncode(dynamicValueSourceType),
                            this.EditorContext?.ApplicationId,
                            this.EditorContext?.PlanId,
                            this.EditorContext?.RaftId, 
                            HttpUtility.UrlEncode(this.EditorContext?.PlanName ?? ""),
                            (int?)this.EditorContext?.PlanType
                        );
                        validator.Add(
                            "DynamicValueSource",
                            Ajax.GetUrl(GetDynamicValues) + dynamicValueSourceQuery
                        );
                    }
                }

                validatorsList.Add(new DpValidatedProperty { Name = argument.Name, Validator = validator as object });
            }

            return new DpContextInvocation
            {
                Data = this.CreateModel(statement),
                Validators = validatorsList
            };
        }

        /// <summary>
        /// Converts the edited model back into a statement, omitting values equal to the property
        /// defaults.
        /// </summary>
        public virtual ActionStatement CreateActionStatement(QualifiedName actionName, object model)
        {
            // A subclass that overrides the obsolete CreateActionStatement(object) still gets
            // called through reflection; the base version is excluded by the DeclaringType check.
            var legacyMethod = this.GetType().GetMethod("CreateActionStatement", new[] { typeof(object) });
            if (legacyMethod != null && legacyMethod.DeclaringType != typeof(OperationEditor))
            {
                try
                {
                    return (ActionStatement)legacyMethod.Invoke(this, new[] { model });
                }
                catch (TargetInvocationException tie)
                {
                    // Rethrows the exception raised inside the overridden method, so callers do
                    // not see the reflection wrapper.
                    throw tie.InnerException;
                }
            }

            var dict = (Dictionary<string, string>)model;

            var arguments = new Dictionary<string, string>();
            var position = new List<string>();
            var outArguments = new Dictionary<string, RuntimeVariableName>();
            var propertyContainer = this.GetPropertyContainer();
            // A fresh container instance supplies the default values, so the container type needs
            // a public parameterless constructor.
            var containerInstance = Activator.CreateInstance(propertyContainer);

            var requiredProperties = propertyContainer.GetCustomAttributes<DefaultPropertyAttribute>().Select(p => p.Name).ToList();

            foreach (var kvp in dict)
            {
                // Default-property values become positional arguments in the dictionary's
                // enumeration order.
                bool required = requiredProperties.Contains(kvp.Key);
                if (required)
                {
                    position.Add(kvp.Value);
                }
                else
                {
                    // GetProperty matches the name case-sensitively, so a model key must spell the
                    // property exactly.
                    var prop = propertyContainer.GetProperty(kvp.Key);
                    if (prop == null)
                        throw new InvalidOperationException(string.Format("{0} is not a valid property on {1}.", kvp.Key, propertyContainer.FullName));

                    // Only changed values are written; e.g. with a default of 30, "30" is omitted
                    // and "60" is emitted, and a null default against "" counts as changed.
                    string defaultValue = prop.GetValue(containerInstance)?.ToString();
                    if (defaultValue != kvp.Value)
                    {
                        var args = ArgumentInfo.Get(prop);
                        // A property without a script alias is dropped even when its value
                        // changed.
                        if (!string.IsNullOrEmpty(args.Alias))
                        {
                            if (args.IsOutput)
                                outArguments.Add(args.Alias, RuntimeVariableName.Parse(kvp.Value));
                            else
                                arguments.Add(args.Alias, kvp.Value);
                        }
                    }
                }
            }

            return new ActionStatement(actionName, arguments, position, outArguments);
        }

        public static OperationEditor FromOperationType(Type operationType, IOperationEditorContext context)
        {
            return FromOperationType(operationType, context, true);
        }

        /// <summary>
        /// The validate flag lets the obsolete overload skip the null and Operation subclass
        /// checks.
        /// </summary>
        private static OperationEditor FromOperationType(Type operationType, IOperationEditorContext context, bool validate)
        {
            if (validate && operationType == null)
                throw new ArgumentNullException(nameof(operationType));
            if (validate && !operationType.IsSubclassOf(typeof(Operation)))
                throw new ArgumentException(operationType.FullName + " does not inherit Operation.");

            var customEditorType = operationType.GetCustomAttribute<CustomEditorAttribute>()?.EditorType;
            // A custom editor is created through its parameterless constructor, so the context
            // given here is not passed to it.
            if (customEditorType != null)
                return (OperationEditor)Activator.CreateInstance(customEditorType);

            return new OperationEditor(operationType, context);
        }
        /// <summary>
        /// A property is shown only when it is readable and writable, has a script alias, is not
        /// marked undisclosed, and is not hidden by Browsable(false) or EditorBrowsable(Never).
        /// </summary>
        private static bool IsViewProperty(PropertyInfo p)
        {
            if (!(p.CanRead & p.CanWrite))
                return false;

            if (!Attribute.IsDefined(p, typeof(ScriptAliasAttribute)))
                return false;

            if (Attribute.IsDefined(p, typeof(UndisclosedAttribute)))
                return false;

            var browsable = p.GetCustomAttribute<BrowsableAttribute>();
            if (browsable != null && !browsable.Browsable)
                return false;

            var editorBrowsable = p.GetCustomAttribute<EditorBrowsableAttribute>();
            if (editorBrowsable != null && editorBrowsable.State == EditorBrowsableState.Never)
                return false;

            return true;
        }

        /// <summary>
        /// Ajax endpoint behind the DynamicValueSource URL: loads the named suggestion provider,
        /// runs it against the posted form values and writes the suggestions as a JSON array.
        /// </summary>
        [AjaxMethod]
        private static async Task GetDynamicValues(HttpContext context)
        {
            // The type string must resolve, since the true argument makes Type.GetType throw when
            // it does not, and the provider needs a parameterless constructor.
            var suggestionProviderType = Type.GetType(context.Request.QueryString["type"], true);
            if (!typeof(Privobex.Web.ISuggestionProvider).IsAssignableFrom(suggestionProviderType))
                throw new ArgumentException(suggestionProviderType.FullName + " does not implement ISuggestionProvider.");

            var suggestionProvider = (Privobex.Web.ISuggestionProvider)Activator.CreateInstance(suggestionProviderType);

            // Rebuilds the editor context from the query string written by
            // CreateDpContextInvocation; an empty planName becomes null again.
            var config = new ComponentConfig(context.Request.Form)
            {
                ApplicationId = AH.ParseInt(context.Request.QueryString["applicationId"]),
                PlanId = AH.ParseInt(context.Request.QueryString["planId"]),
                PlanType = (RaftItemType?)AH.ParseInt(context.Request.QueryString["planType"]),
                RaftId = AH.ParseInt(context.Request.QueryString["raftId"]),
                PlanName = AH.NullIf(context.Request.QueryString["planName"], "")
            };

            var values = await suggestionProvider.GetSuggestionsAsync(config).ToListAsync();
            var js = JsonSerializer.CreateDefault();
            context.Response.ContentType = "application/json";
            js.Serialize(context.Response.Output, values);
        }

        /// <summary>
        /// Serves both as the provider's configuration, reading values from the posted form, and as
        /// its editor context carrying the plan ids.
        /// </summary>
        private class ComponentConfig : IComponentConfiguration, IOperationEditorContext
        {
            private System.Collections.Specialized.NameValueCollection values;

            public ComponentConfig(System.Collections.Specialized.NameValueCollection values)
            {
                this.values = values;
            }

            ComponentConfigurationValue IComponentConfiguration.this[string propertyName] => new ComponentConfigurationValue(this.values[propertyName]);
            /// <summary>
            /// Returning itself lets a provider read ApplicationId, PlanId and the other plan
            /// fields through EditorContext.
            /// </summary>
            object IComponentConfiguration.EditorContext => this;

            public int? ApplicationId { get; set; }
            public RaftItemType? PlanType { get; set; }
            public int? RaftId { get; set; }
            public int? PlanId { get; set; }
            public string PlanName { get; set; }
        }

        /// <summary>
        /// Marked obsolete as an error, so new code cannot compile against it; EditorContext stays
        /// null when an editor is built this way.
        /// </summary>
        [EditorBrowsable(EditorBrowsableState.Never)]
        [Obsolete("Use OperationEditor(Type, IOperationEditorContext) instead", true)]
        protected OperationEditor(Type operationType)
        {
            if (operationType == null)
                throw new ArgumentNullException("operationType");

            this.OperationType = operationType;
        }

        [EditorBrowsable(EditorBrowsableState.Never)]
        [Obsolete("Use FromOperationType(Type, IOperationEditorContext) instead.", true)]
        public static OperationEditor FromOperationType(Type operationType)
        {
            if (operationType == null)
                throw new ArgumentNullException("operationType");

            // Passes a null context and skips the Operation subclass check.
            return FromOperationType(operationType, null, false);
        }

        [EditorBrowsable(EditorBrowsableState.Never)]
        [Obsolete("Use CreateActionStatement(ActionStatement, object) instead; this is only a shim for SDK compatibility purposes, and will be removed in future SDK version.", true)]
        public virtual ActionStatement CreateActionStatement(object model)
        {
            // The base body only throws; CreateActionStatement(QualifiedName, object) calls this
            // signature only when a subclass overrides it.
            throw new NotImplementedException("Use CreateActionStatement(ActionStatement, object) instead.");
        }
    }
}
