#nullable enable
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;

namespace Privobex.ExecutionEngine;

/// <summary>
/// An OtterScript value: a string (scalar), a list of values (vector) or a map of names to values.
/// The default value is an empty scalar.
/// </summary>
public readonly struct RuntimeValue
{
    private readonly string? scalar;
    private readonly IReadOnlyList<RuntimeValue>? vector;
    private readonly IReadOnlyDictionary<string, RuntimeValue>? map;

    public RuntimeValue(string? value)
    {
        this.scalar = value;
        this.vector = null;
        this.map = null;
    }
    public RuntimeValue(IEnumerable<RuntimeValue> values)
    {
        ArgumentNullException.ThrowIfNull(values);
        this.scalar = null;
        this.vector = values.ToList();
        this.map = null;
    }
    public RuntimeValue(IReadOnlyDictionary<string, RuntimeValue> values)
    {
        ArgumentNullException.ThrowIfNull(values);
        this.scalar = null;
        this.vector = null;
        this.map = new Dictionary<string, RuntimeValue>(values, StringComparer.OrdinalIgnoreCase);
    }

    public RuntimeValueType ValueType => this.vector != null ? RuntimeValueType.Vector : this.map != null ? RuntimeValueType.Map : RuntimeValueType.Scalar;

    public static implicit operator RuntimeValue(string? value) => new(value);

    /// <summary>
    /// Returns the scalar text, or null for a vector or map.
    /// </summary>
    public string? AsString() => this.ValueType == RuntimeValueType.Scalar ? this.scalar ?? string.Empty : null;

    /// <summary>
    /// Returns the items of a vector, the entries of a map as two-item vectors, or a scalar as a
    /// single item.
    /// </summary>
    public IEnumerable<RuntimeValue> AsEnumerable()
    {
        if (this.vector != null)
            return this.vector;
        if (this.map != null)
            return this.map.Select(p => new RuntimeValue([p.Key, p.Value]));
        return [this];
    }

    /// <summary>
    /// Returns the entries of a map, or null for a scalar or vector.
    /// </summary>
    public IReadOnlyDictionary<string, RuntimeValue>? AsDictionary() => this.map;

    /// <summary>
    /// Returns a scalar as its text, and a vector or map in OtterScript literal form, e.g. @(a, b)
    /// or %(k: v).
    /// </summary>
    public override string ToString()
    {
        if (this.ValueType == RuntimeValueType.Scalar)
            return this.AsString()!;

        var sb = new StringBuilder();
        this.Append(sb, false);
        return sb.ToString();
    }

    private void Append(StringBuilder sb, bool nested)
    {
        switch (this.ValueType)
        {
            case RuntimeValueType.Vector:
                sb.Append("@(");
                for (int i = 0; i < this.vector!.Count; i++)
                {
                    if (i > 0)
                        sb.Append(", ");
                    this.vector[i].Append(sb, true);
                }
                sb.Append(')');
                break;
            case RuntimeValueType.Map:
                sb.Append("%(");
                bool first = true;
                foreach (var pair in this.map!)
                {
                    if (!first)
                        sb.Append(", ");
                    first = false;
                    sb.Append(pair.Key).Append(": ");
                    pair.Value.Append(sb, true);
                }
                sb.Append(')');
                break;
            default:
                sb.Append(nested ? Variables.ProcessedString.EscapeListItem(this.AsString()!) : this.AsString());
                break;
        }
    }
}
