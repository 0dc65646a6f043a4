#nullable enable
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Reflection;
using System.Runtime.Loader;
using System.Text.Json;

namespace Privobex.Extensibility;

/// <summary>
/// Loads the built-in assemblies and the extension packages (zip files with a upack.json manifest and their assemblies under
/// package/), and finds the components they hold: the non-abstract public classes that derive from an extensible type.
/// </summary>
public sealed class PrivobexExtensionsManager
{
    /// <summary>
    /// The last initialized manager. It is volatile because the static GetPossiblyExtensibleType
    /// reads it from any thread.
    /// </summary>
    private static volatile PrivobexExtensionsManager? current;
    private readonly ExtensionsManagerConfiguration config;
    private readonly object syncLock = new();
    /// <summary>
    /// One instance per component type, emptied by Reload.
    /// </summary>
    private readonly ConcurrentDictionary<Type, object> singletons = new();
    private IReadOnlyList<string> builtInAssemblyNames = [];
    private IReadOnlyList<PrivobexExtension> extensions = [];
    /// <summary>
    /// Load replaces this dictionary whole rather than changing it, so an unlocked reader sees
    /// either the old one or the new one.
    /// </summary>
    private Dictionary<Type, ExtensionComponent> components = [];

    public PrivobexExtensionsManager(ExtensionsManagerConfiguration config)
    {
        ArgumentNullException.ThrowIfNull(config);
        this.config = config;
        // Stays subscribed for the manager's lifetime. References from extension assemblies that
        // the default context can't find end up here.
        AssemblyLoadContext.Default.Resolving += this.ResolveAssembly;
    }

    /// <summary>
    /// Resolves a type name ("Namespace.Type,Assembly") against this library, the application and the loaded extensions.
    /// </summary>
    public static Type? GetPossiblyExtensibleType(string? typeName)
    {
        if (string.IsNullOrWhiteSpace(typeName))
            return null;

        // Tried first, so names the runtime can already resolve need no search.
        var type = Type.GetType(typeName, false);
        if (type != null)
            return type;

        // Splits at the first comma only. "A.B,Ext" becomes "A.B" and "Ext". A name without an
        // assembly part is looked up in every assembly.
        var parts = typeName.Split(',', 2, StringSplitOptions.TrimEntries);
        // Before Initialize has finished there is no current manager, so every assembly in the app
        // domain is searched. After that, only extension assemblies are searched, built-in ones
        // included.
        var assemblies = current?.extensions.Select(e => e.Assembly).OfType<Assembly>() ?? AppDomain.CurrentDomain.GetAssemblies();
        foreach (var assembly in assemblies)
        {
            if (parts.Length == 2 && !string.Equals(assembly.GetName().Name, parts[1], StringComparison.OrdinalIgnoreCase))
                continue;

            type = assembly.GetType(parts[0], false);
            if (type != null)
                return type;
        }

        return null;
    }

    /// <summary>
    /// Loads the core assembly, the named built-in assemblies that can be found, and every extension package.
    /// </summary>
    public void Initialize(IEnumerable<string> builtInAssemblyNames)
    {
        // Null counts as none. The list is copied so Reload reuses the same names even if the
        // caller's sequence changes.
        this.builtInAssemblyNames = builtInAssemblyNames?.ToList() ?? [];
        this.Load();
        // Set only after loading, so the static lookup never sees this manager with its empty
        // starting list.
        current = this;
    }
    public void Reload()
    {
        // Cleared so that GetSingletons creates fresh instances after reloading.
        this.singletons.Clear();
        this.Load();
    }

    public bool IsExtensibleType(Type type) => this.config.ExtensibleTypes.Contains(type);
    public Type GetComponentBaseType(Type componentType)
    {
        ArgumentNullException.ThrowIfNull(componentType);
        // The first listed extensible type wins, so the order of ExtensibleTypes decides between
        // related bases.
        return this.config.ExtensibleTypes.FirstOrDefault(t => t.IsAssignableFrom(componentType))
            ?? throw new ArgumentException($"{componentType.FullName} is not an extension component.", nameof(componentType));
    }
    public IEnumerable<PrivobexExtension> GetExtensions() => this.extensions;
    public ExtensionComponent GetComponent(Type componentType)
    {
        ArgumentNullException.ThrowIfNull(componentType);
        return this.components.GetValueOrDefault(componentType)
            ?? throw new ArgumentException($"{componentType.FullName} is not a loaded extension component.", nameof(componentType));
    }
    public IEnumerable<ExtensionComponent> GetAllComponents(ExtensionComponentFilterOptions options = ExtensionComponentFilterOptions.None)
    {
        var all = this.extensions.SelectMany(e => e.AllComponents);
        return options.HasFlag(ExtensionComponentFilterOptions.IncludeDisabled) ? all : all.Where(c => !c.Disabled);
    }
    public IEnumerable<ExtensionComponent> GetComponentsByBaseClass<TExtensible>(ExtensionComponentFilterOptions options = ExtensionComponentFilterOptions.None)
    {
        return this.GetAllComponents(options).Where(c => typeof(TExtensible).IsAssignableFrom(c.ComponentType));
    }
    /// <summary>
    /// One shared instance of each component deriving from <typeparamref name="TExtensible"/>.
    /// </summary>
    public IEnumerable<TExtensible> GetSingletons<TExtensible>() where TExtensible : class
    {
        foreach (var c in this.GetComponentsByBaseClass<TExtensible>())
        {
            // Only types with a public parameterless constructor get an instance. Others are
            // skipped without error.
            if (c.ComponentType.GetConstructor(Type.EmptyTypes) != null)
                yield return (TExtensible)this.singletons.GetOrAdd(c.ComponentType, Activator.CreateInstance)!;
        }
    }

    private void Load()
    {
        // Keeps Initialize and Reload from building at the same time. Readers take no lock and see
        // the previous lists until the new ones are assigned.
        lock (this.syncLock)
        {
            var loaded = new List<PrivobexExtension>();
            var seen = new HashSet<Assembly>();

            void addAssembly(Assembly assembly, string? path, Version? version, string? description, string? iconUrl)
            {
                // An assembly is added only the first time it is seen. A package whose main
                // assembly was already added, for example as a built-in, yields no entry of its
                // own.
                if (seen.Add(assembly))
                    loaded.Add(this.CreateExtension(assembly.GetName().Name!, version ?? assembly.GetName().Version ?? new Version(0, 0), path, assembly, description, iconUrl));
            }

            // Order: the core assembly, this library, the named built-ins, then packages. Earlier
            // ones win over duplicates.
            if (this.config.Core != null)
                addAssembly(this.config.Core, null, null, null, null);
            addAssembly(typeof(PrivobexExtensionsManager).Assembly, null, null, null, null);

            foreach (var name in this.builtInAssemblyNames)
            {
                // An already loaded assembly is reused. Otherwise the name is loaded, and one that
                // can't be found or loaded is skipped without recording an error.
                var assembly = AppDomain.CurrentDomain.GetAssemblies().FirstOrDefault(a => string.Equals(a.GetName().Name, name, StringComparison.OrdinalIgnoreCase));
                if (assembly == null)
                {
                    try
                    {
                        assembly = Assembly.Load(new AssemblyName(name));
                    }
                    catch (Exception ex) when (ex is FileNotFoundException or FileLoadException or BadImageFormatException)
                    {
                        continue;
                    }
                }

                addAssembly(assembly, null, null, null, null);
            }

            // The built-in package folder comes before the user folder. A missing or unset folder
            // is skipped.
            foreach (var dir in new[] { this.config.BuiltInExtensionsPath, this.config.ExtensionsPath })
            {
                if (string.IsNullOrEmpty(dir) || !Directory.Exists(dir))
                    continue;

                // Sorted case-insensitively so the load order, and so which duplicate wins,
                // doesn't depend on the file system.
                foreach (var file in Directory.EnumerateFiles(dir).Where(f => this.config.FileExtensions.Contains(Path.GetExtension(f), StringComparer.OrdinalIgnoreCase)).Order(StringComparer.OrdinalIgnoreCase))
                {
                    var extension = this.LoadPackage(file, addAssembly);
                    if (extension != null)
                        loaded.Add(extension);
                }
            }

            this.extensions = loaded;
            // Rebuilt from the new list on each load. If a type ever repeats, its first component
            // is kept.
            this.components = loaded.SelectMany(e => e.AllComponents).GroupBy(c => c.ComponentType).ToDictionary(g => g.Key, g => g.First());
        }
    }

    /// <summary>
    /// Returns a failed extension when the package can't be read; returns null when its assemblies were added through <paramref name="addAssembly"/>.
    /// </summary>
    private PrivobexExtension? LoadPackage(string file, Action<Assembly, string?, Version?, string?, string?> addAssembly)
    {
        // The file name and 0.0 apply unless the manifest gives other values. They also name a
        // failed entry.
        var name = Path.GetFileNameWithoutExtension(file);
        var version = new Version(0, 0);
        try
        {
            string? description = null, iconUrl = null;
            using var zip = ZipFile.OpenRead(file);
            var manifest = zip.GetEntry("upack.json");
            if (manifest != null)
            {
                using var stream = manifest.Open();
                using var doc = JsonDocument.Parse(stream);
                var root = doc.RootElement;
                // An empty name in the manifest is ignored.
                if (root.TryGetProperty("name", out var n) && n.GetString() is { Length: > 0 } packageName)
                    name = packageName;
                // Build and prerelease suffixes are dropped first: "1.2.3-beta+5" parses as 1.2.3.
                // A single number such as "3" doesn't parse as a Version, so the version stays
                // 0.0.
                if (root.TryGetProperty("version", out var v) && Version.TryParse(v.GetString()?.Split('-', '+')[0], out var packageVersion))
                    version = packageVersion;
                if (root.TryGetProperty("description", out var d))
                    description = d.GetString();
                if (root.TryGetProperty("icon", out var i))
                    iconUrl = i.GetString();
            }

            // The exception is caught below, so a rejected package shows up as a failed extension.
            if (version < this.config.MinimumExtensionVersion)
                throw new InvalidOperationException($"Version {version} of {name} is older than the minimum supported version {this.config.MinimumExtensionVersion}.");

            var tempRoot = this.config.ExtensionsTempPath ?? Path.Combine(Path.GetTempPath(), "PrivobexExtensions");
            // Each name and version gets its own folder, such as PrivobexExtensions/MyExt/1.2.3
            // under the temp path.
            var target = Path.Combine(tempRoot, name, version.ToString());
            var assemblies = new List<Assembly>();
            // Dll entries at any depth are used. A leading package/ is dropped from the path, and
            // other entries keep their full path.
            foreach (var entry in zip.Entries.Where(e => e.FullName.EndsWith(".dll", StringComparison.OrdinalIgnoreCase)))
            {
                var relative = entry.FullName.StartsWith("package/", StringComparison.OrdinalIgnoreCase) ? entry.FullName["package/".Length..] : entry.FullName;
                var path = Path.GetFullPath(Path.Combine(target, relative));
                // Entries whose combined path ends up outside the target folder, such as
                // "../x.dll", are skipped.
                if (!path.StartsWith(Path.GetFullPath(target), StringComparison.Ordinal))
                    continue;

                Directory.CreateDirectory(Path.GetDirectoryName(path)!);
                // An existing file of the same length is reused rather than extracted again.
                if (!File.Exists(path) || new FileInfo(path).Length != entry.Length)
                    entry.ExtractToFile(path, true);

                var assemblyName = AssemblyName.GetAssemblyName(path).Name;
                // Redirected assemblies are not loaded from the package. ResolveAssembly serves
                // this library in their place.
                if (this.config.RedirectedAssemblyNames.Contains(assemblyName, StringComparer.OrdinalIgnoreCase))
                    continue;

                // An assembly with the same simple name that is already loaded is used instead of
                // the package's copy.
                var loaded = AppDomain.CurrentDomain.GetAssemblies().FirstOrDefault(a => string.Equals(a.GetName().Name, assemblyName, StringComparison.OrdinalIgnoreCase));
                assemblies.Add(loaded ?? AssemblyLoadContext.Default.LoadFromAssemblyPath(path));
            }

            // The main assembly is the one named like the package, else the first dll. A package
            // with no dll throws, which produces a failed entry.
            var main = assemblies.FirstOrDefault(a => string.Equals(a.GetName().Name, name, StringComparison.OrdinalIgnoreCase)) ?? assemblies.FirstOrDefault()
                ?? throw new InvalidOperationException($"The package {Path.GetFileName(file)} contains no assembly.");

            addAssembly(main, file, version, description, iconUrl);
            // Null because the entry, if any, was added through addAssembly.
            return null;
        }
        catch (Exception ex)
        {
            // Any failure produces an entry with no assembly and no components, named and
            // versioned as far as the manifest was read.
            return new PrivobexExtension(name, version, file, null, [], new ExtensionLoadResult([ex]));
        }
    }

    private PrivobexExtension CreateExtension(string name, Version version, string? path, Assembly assembly, string? description, string? iconUrl)
    {
        var errors = new List<Exception>();
        Type[] types;
        try
        {
            types = assembly.GetExportedTypes();
        }
        catch (ReflectionTypeLoadException ex)
        {
            // After a partial type-load failure, the loadable public types still yield components.
            // The loader exceptions are recorded, so LoadResult.Loaded is false.
            types = ex.Types.OfType<Type>().Where(t => t.IsPublic).ToArray();
            errors.AddRange(ex.LoaderExceptions.OfType<Exception>());
        }
        catch (Exception ex) when (ex is FileNotFoundException or FileLoadException or TypeLoadException)
        {
            types = [];
            errors.Add(ex);
        }

        var list = new List<ExtensionComponent>();
        // Only concrete classes with no open generic parameters can be components.
        foreach (var type in types.Where(t => t.IsClass && !t.IsAbstract && !t.ContainsGenericParameters))
        {
            var baseType = this.config.ExtensibleTypes.FirstOrDefault(b => b.IsAssignableFrom(type));
            if (baseType == null)
                continue;

            var component = new ExtensionComponent(type, baseType, name);
            // Only an explicit false from the filter drops a component. With no filter every
            // component is kept.
            if (this.config.ComponentFilter?.Invoke(component) == false)
                continue;

            list.Add(component);
        }

        return new PrivobexExtension(name, version, path, assembly, list, new ExtensionLoadResult(errors), description, iconUrl);
    }

    private Assembly? ResolveAssembly(AssemblyLoadContext context, AssemblyName name)
    {
        // A redirected name resolves to this library whatever version is requested.
        if (this.config.RedirectedAssemblyNames.Contains(name.Name, StringComparer.OrdinalIgnoreCase))
            return typeof(PrivobexExtensionsManager).Assembly;

        // Otherwise returns a loaded extension assembly that matches the reference. Null lets the
        // load fail.
        return this.extensions.Select(e => e.Assembly).FirstOrDefault(a => a != null && AssemblyName.ReferenceMatchesDefinition(name, a.GetName()));
    }
}
