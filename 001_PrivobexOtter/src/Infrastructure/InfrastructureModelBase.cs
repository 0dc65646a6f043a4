/*
 * Gives the infrastructure JSON models their shared name and variable map, with import checks and
 * equality helpers for derived types. A row-based constructor turns variable rows into a
 * dictionary keyed by variable name. ValidateForImport checks the name and every variable, and
 * replaces a null map with an empty one. InternalEquals and AreEquivalent compare null and empty
 * collections as equal. Newtonsoft writes camelCase names, while the System.Text.Json attributes
 * leave out null properties.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json.Serialization;
using Privobex.ExecutionEngine;
using static Privobex.Otter.Data.Tables;

namespace Privobex.Otter.Infrastructure;

#nullable enable

[Newtonsoft.Json.JsonObject(NamingStrategyType = typeof(Newtonsoft.Json.Serialization.CamelCaseNamingStrategy), ItemNullValueHandling = Newtonsoft.Json.NullValueHandling.Ignore)]
public abstract class InfrastructureModelBase
{
    internal InfrastructureModelBase()
    {
    }
    /// <summary>
    /// ToDictionary throws when two rows share a Variable_Name. A null variables argument leaves
    /// Variables null, and the writers then leave it out.
    /// </summary>
    internal InfrastructureModelBase(string? name, IEnumerable<Data.Tables.Variables>? variables)
    {
        this.Name = name;
        this.Variables = variables is null ? null : variables.ToDictionary(v=>v.Variable_Name, v=> new VariableValueJsonModel(v));
    }

    /// <summary>
    /// Id is the database key. Both serializers skip it, and InternalEquals does not compare it, so
    /// models from JSON and from rows can match.
    /// </summary>
    [JsonIgnore]
    [Newtonsoft.Json.JsonIgnore]
    public int Id { get; set; }

    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public string? Name { get; set; }
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public Dictionary<string, VariableValueJsonModel>? Variables { get; set; }

    public virtual void ValidateForImport()
    {
        if (string.IsNullOrWhiteSpace(this.Name))
            throw new InvalidOperationException("Missing name property.");
        else if (!RuntimeVariableName.IsLegalVariableName(this.Name))
            throw new InvalidOperationException("Invalid characters in name: " + this.Name);

        // After this line Variables is never null, so later code can loop over it without a null
        // check.
        this.Variables ??= [];
        foreach (var variable in this.Variables)
        {
            if (!RuntimeVariableName.IsLegalVariableName(variable.Key))
                throw new InvalidOperationException("Invalid variable name: " + variable.Key);

            try
            {
                // The parsed result is thrown away; the parse only checks the value. Any parse
                // error is rethrown with the key and raw value, for example "Invalid variable
                // value for x=...".
                Privobex.ExecutionEngine.Variables.ProcessedString.Parse(variable.Value.Value);
            }
            catch (Exception ex)
            {
                throw new InvalidOperationException($"Invalid variable value for {variable.Key}={variable.Value.Value}: {ex.Message}", ex);
            }
        }
    }

    internal static bool InternalEquals(InfrastructureModelBase? value1, InfrastructureModelBase? value2)
    {
        if (ReferenceEquals(value1, value2))
            return true;
        if (value1 is null || value2 is null)
            return false;

        if (value1.Name != value2.Name)
            return false;

        // A null map and an empty map both count as 0, so they compare as equal.
        var count = value1.Variables?.Count ?? 0;
        if (count != (value2.Variables?.Count ?? 0))
            return false;

        if (count > 0)
        {
            // The counts are equal and dictionary keys are unique, so finding every key of value1
            // in value2 with an equal value proves the two key sets match.
            foreach (var pair1 in value1.Variables!)
            {
                if (!value2.Variables!.TryGetValue(pair1.Key, out var value2Var))
                    return false;

                if (!pair1.Value.Equals(value2Var))
                    return false;
            }
        }

        return true;
    }

    /// <summary>
    /// The comparison ignores order: ["x","y"] against ["y","x"] gives true, and null against an
    /// empty array gives true.
    /// </summary>
    internal static bool AreEquivalent<T>(T[]? array1, T[]? array2) where T : IEquatable<T>
    {
        var array1Count = array1?.Length ?? 0;
        if (array1Count != (array2?.Length ?? 0))
            return false;

        if (array1Count > 0)
        {
            foreach (var item in array1!)
            {
                if (Array.IndexOf(array2!, item) < 0)
                    return false;
            }
        }

        return true;
    }
}
