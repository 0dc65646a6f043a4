using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Threading.Tasks;
using Privobex.ExecutionEngine;
using Privobex.Extensibility;
using Privobex.Extensibility.Operations;
using Privobex.Extensibility.ScriptLanguages;
using Privobex.Extensibility.VariableFunctions;

namespace Privobex.Otter
{
    /// <summary>
    /// Loads and provides access to Otter extensions, as well as the Otter.Core assembly.
    /// </summary>
    public static class ExtensionsManager
    {
        private static string ExtensionsPath;
        private static string ExtensionsTempPath;
        private static string BuiltInExtensionsPath;

        /// <summary>
        /// The manager is built on first access, either synchronously or on a task. Every public
        /// member here goes through it.
        /// </summary>
        private static readonly LazyAsync<PrivobexExtensionsManager> manager = new(InitializeExtensionsManager, () => Task.Factory.StartNew(InitializeExtensionsManager));

        public static void SetEnvironmentConfiguration(string extensionsPath, string extensionsTempPath) => SetEnvironmentConfiguration(extensionsPath, extensionsTempPath, null);
        /// <summary>
        /// The paths are read only in InitializeExtensionsManager, so they must be set before the
        /// manager is first accessed.
        /// </summary>
        public static void SetEnvironmentConfiguration(string extensionsPath, string extensionsTempPath, string builtInExtensionsPath)
        {
            ExtensionsPath = extensionsPath;
            ExtensionsTempPath = extensionsTempPath;
            BuiltInExtensionsPath = builtInExtensionsPath;
        }

        /// <summary>
        /// Reading the value forces the manager to be built, and the result is discarded.
        /// </summary>
        public static void WaitForInitialization() => _ = manager.Value;
        public static Task WaitForInitializationAsync() => manager.ValueAsync;
        /// <summary>
        /// Indicates whether the specified type is a type that is allowed to have extensions.
        /// </summary>
        /// <param name="type">Type to test.</param>
        public static bool IsExtensibleType(Type type) => manager.Value.IsExtensibleType(type);
        /// <summary>
        /// Returns the Privobex Extensibility class that the specified type inherits from.
        /// </summary>
        /// <param name="componentType">Type to evaluate.</param>
        public static Type GetComponentBaseType(Type componentType) => manager.Value.GetComponentBaseType(componentType);
        /// <summary>
        /// Gets all installed Privobex extensions.
        /// </summary>
        public static IEnumerable<PrivobexExtension> GetExtensions() => manager.Value.GetExtensions();
        /// <summary>
        /// Gets an extension component from a component type.
        /// </summary>
        /// <param name="componentType">Component type.</param>
        public static ExtensionComponent GetComponent(Type componentType) => manager.Value.GetComponent(componentType);
        /// <summary>
        /// Gets all component classes defined in all extensions.
        /// </summary>
        public static IEnumerable<ExtensionComponent> GetAllComponents(ExtensionComponentFilterOptions options = ExtensionComponentFilterOptions.None) => manager.Value.GetAllComponents(options);
        /// <summary>
        /// Returns all extension components (classes) that inherit from the specified Privobex Extensibility type.
        /// </summary>
        /// <typeparam name="TExtensible">Privobex Extensibility type.</typeparam>
        /// <param name="options">Options to use when filtering components.</param>
        /// <returns>Enumerable of extension components.</returns>
        public static IEnumerable<ExtensionComponent> GetComponentsByBaseClass<TExtensible>(ExtensionComponentFilterOptions options = ExtensionComponentFilterOptions.None) => manager.Value.GetComponentsByBaseClass<TExtensible>(options);
        /// <summary>
        /// Returns the operation type with the given script namespace and alias.
        /// </summary>
        /// <param name="scriptNamespace">Script namespace to match.</param>
        /// <param name="scriptAlias">Script alias to match.</param>
        public static Type? TryGetOperation(string scriptNamespace, string scriptAlias) => GetComponentByScriptAlias<Operation>(scriptNamespace, scriptAlias);
        /// <summary>
        /// Passing a null namespace disables namespace matching, so a function is found by its
        /// alias alone.
        /// </summary>
        public static Type? TryGetVariableFunction(string scriptAlias) => GetComponentByScriptAlias<VariableFunction>(null, scriptAlias);
        /// <summary>
        /// Returns an enumerable of <see cref="ScriptLanguageInfo"/> objects from all extensions.
        /// </summary>
        public static IEnumerable<ScriptLanguageInfo> GetScriptLanguages() => manager.Value.GetSingletons<ScriptLanguageInfo>();


        /// <summary>
        /// If the manager has not been built yet, it is built first and then reloaded.
        /// </summary>
        public static void Reload()
        {
            manager.Value.Reload();
        }

        private static Type? GetComponentByScriptAlias<TComponent>(string? scriptNamespace, string scriptAlias)
        {
            // A whitespace-only alias also throws ArgumentNullException.
            if (string.IsNullOrWhiteSpace(scriptAlias))
                throw new ArgumentNullException(nameof(scriptAlias));

            // Disabled components are included, so a disabled operation or function can still be
            // resolved. Aliases are compared with OtterScriptSymbolComparer, and namespaces are
            // compared ordinally, ignoring case. When several components match, the first one in
            // enumeration order wins. When none match, the result is null.
            return GetComponentsByBaseClass<TComponent>(ExtensionComponentFilterOptions.IncludeDisabled)
                .Select(c => new
                {
                    comp = c,
                    type = c.ComponentType
                })
                .Select(a => new
                {
                    compAndType = a,
                    attribs = ((ScriptAliasAttribute[])Attribute.GetCustomAttributes(a.type, typeof(ScriptAliasAttribute))).Select(b => b.Alias)
                })
                .Select(a => new
                {
                    compAndTypeAndAttribs = a,
                    @namespace = a.compAndType.comp.ComponentType.GetCustomAttribute<ScriptNamespaceAttribute>()?.Namespace
                        ?? a.compAndType.comp.ComponentType.Assembly.GetCustomAttribute<ScriptNamespaceAttribute>()?.Namespace
                        ?? a.compAndType.comp.ComponentType.Assembly.GetName().Name
                })
                .Where(a => a.compAndTypeAndAttribs.attribs.Contains(scriptAlias, OtterScriptSymbolComparer.Instance))
                .Where(a => string.IsNullOrWhiteSpace(scriptNamespace) || scriptNamespace.Equals(a.@namespace, StringComparison.OrdinalIgnoreCase))
                .Select(a => a.compAndTypeAndAttribs.compAndType.type)
                .FirstOrDefault();
        }

        /// <summary>
        /// The ComponentFilter keeps a component when it has no AppliesTo attribute, because that
        /// comparison yields null, which is not false. A component with the attribute is kept only
        /// if its products include Otter.
        /// </summary>
        private static PrivobexExtensionsManager InitializeExtensionsManager()
        {
            var manager = new PrivobexExtensionsManager(
                new ExtensionsManagerConfiguration
                {
                    Core = typeof(OtterConfig).Assembly,
                    RedirectedAssemblyNames = new[] { "Privobex.SDK", "Privobex.ExecutionEngine", "PrivobexLib", "Privobex.Agents.Client", "Privobex.Agents" },
                    ExtensionsPath = ExtensionsPath,
                    ExtensionsTempPath = ExtensionsTempPath,
                    BuiltInExtensionsPath = BuiltInExtensionsPath,
                    FileExtensions = [ ".upack" ],
                    MinimumExtensionVersion = new Version(0, 0, 0, 0),
                    ComponentFilter = c => c.ComponentType.GetCustomAttribute<AppliesToAttribute>()?.Products.HasFlag(PrivobexProduct.Otter) != false,
                    ExtensibleTypes =
                    [
                        typeof(Privobex.Extensibility.Agents.Agent),
                        typeof(Privobex.Extensibility.Credentials.SecureCredentials),
                        typeof(Privobex.Extensibility.SecureResources.SecureResource),
                        typeof(ScriptLanguageInfo),
                        typeof(Operation),
                        typeof(Privobex.Extensibility.RaftRepositories.RaftRepository2),
                        typeof(Privobex.Extensibility.UserDirectories.UserDirectory),
                        typeof(VariableFunction),
                        typeof(Privobex.Extensibility.VariableTemplates.VariableTemplateType),
                    ]
                }
            );

            manager.Initialize([ "OtterCoreEx", "Privobex.SDK" ]);

            return manager;
        }
    }
}
