#nullable enable
using System;
using System.Collections;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Reflection;
using System.Security;
using System.Threading.Tasks;
using Privobex.Extensibility.Operations;
using Privobex.Serialization;

namespace Privobex.Extensibility.Configurations;

/// <summary>
/// A configuration item of a server that can be stored and compared: its [Persistent] properties are its state, and
/// its [ConfigurationKey] properties identify it.
/// </summary>
[Serializable]
public abstract class PersistedConfiguration
{
    /// <summary>
    /// The values of the key properties, joined with "::".
    /// </summary>
    public virtual string ConfigurationKey
    {
        get
        {
            var keys = this.GetType().GetProperties()
                .Where(p => p.IsDefined(typeof(ConfigurationKeyAttribute)))
                .Select(p => FormatValue(p.GetValue(this)))
                .ToList();

            if (keys.Count == 0)
                throw new InvalidOperationException($"{this.GetType().Name} has no property marked [ConfigurationKey].");

            return string.Join("::", keys);
        }
    }
    public virtual string ConfigurationTypeName => this.GetType().GetCustomAttribute<DisplayNameAttribute>()?.DisplayName ?? this.GetType().Name;
    public bool HasEncryptedProperties => GetPersistentProperties(this.GetType()).Any(IsEncrypted);

    /// <summary>
    /// Compares this template with <paramref name="other"/>, the actual configuration: every persistent property that is set
    /// on the template must have an equal value.
    /// </summary>
    public virtual Task<ComparisonResult> CompareAsync(PersistedConfiguration other, IOperationCollectionContext context)
    {
        ArgumentNullException.ThrowIfNull(other);

        if (this is IExistential t && other is IExistential a)
        {
            if (!t.Exists && !a.Exists)
                return Task.FromResult(ComparisonResult.Identical);
            if (t.Exists != a.Exists)
                return Task.FromResult(new ComparisonResult([new Difference(nameof(IExistential.Exists), t.Exists, a.Exists)]));
        }

        var differences = new List<Difference>();
        foreach (var property in GetPersistentProperties(this.GetType()))
        {
            var templateValue = property.GetValue(this);
            if (templateValue == null)
                continue;

            var actualValue = other.GetType() == this.GetType() ? property.GetValue(other) : null;
            if (!string.Equals(FormatValue(templateValue), FormatValue(actualValue), StringComparison.Ordinal))
                differences.Add(new Difference(property.Name, templateValue, actualValue));
        }

        return Task.FromResult(new ComparisonResult(differences));
    }

    /// <summary>
    /// The persistent properties as text, by script alias (or name); encrypted values are masked when <paramref name="hideEncryptedProperties"/>.
    /// </summary>
    public IEnumerable<KeyValuePair<string, string>> GetPropertiesForDisplay(bool hideEncryptedProperties = true)
    {
        foreach (var property in GetPersistentProperties(this.GetType()))
        {
            var name = ScriptAliasAttribute.GetPreferredScriptAlias(property)?.Alias ?? property.Name;
            var value = hideEncryptedProperties && IsEncrypted(property) ? "(hidden)" : FormatValue(property.GetValue(this));
            yield return new KeyValuePair<string, string>(name, value);
        }
    }

    private static IEnumerable<PropertyInfo> GetPersistentProperties(Type type) => type.GetProperties().Where(p => p.IsDefined(typeof(PersistentAttribute)) && p.GetIndexParameters().Length == 0);
    private static bool IsEncrypted(PropertyInfo property) => property.PropertyType == typeof(SecureString) || property.GetCustomAttribute<PersistentAttribute>()?.Encrypted == true;
    private static string FormatValue(object? value)
    {
        return value switch
        {
            null => string.Empty,
            string s => s,
            SecureString s => AH.Unprotect(s) ?? string.Empty,
            IEnumerable e => string.Join(", ", e.Cast<object?>()),
            IFormattable f => f.ToString(null, System.Globalization.CultureInfo.InvariantCulture),
            _ => value.ToString() ?? string.Empty
        };
    }
}
