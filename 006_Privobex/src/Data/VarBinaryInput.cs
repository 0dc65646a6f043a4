using System;

#nullable enable

namespace Privobex.Data;

/// <summary>
/// A VARBINARY(MAX)/bytea procedure argument; default and null both send NULL.
/// </summary>
public readonly struct VarBinaryInput
{
    private readonly byte[]? value;

    public VarBinaryInput(byte[]? value) => this.value = value;

    public static implicit operator VarBinaryInput(byte[]? value) => new(value);

    public static implicit operator VarBinaryInput(string? value) => new(value == null ? null : System.Text.Encoding.UTF8.GetBytes(value));

    public object ToSqlValue() => (object?)this.value ?? DBNull.Value;
}
