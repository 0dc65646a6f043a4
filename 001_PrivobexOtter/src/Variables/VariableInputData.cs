/*
 * Turns a raw name and text value into a prefixed variable name, a type code (S, V or M) and UTF-8
 * bytes. Parse chooses the type from the value's shape.
 */
using Privobex.ExecutionEngine;
using Privobex.ExecutionEngine.Variables;

#nullable enable

namespace Privobex.Otter.Variables;

public sealed class VariableInputData
{
    private VariableInputData(string prefixedName, string value, string variableTypeCode)
    {
        this.Name = RuntimeVariableName.Parse(prefixedName);
        this.Value = PrivobexLib.UTF8Encoding.GetBytes(value ?? "");
        this.VariableTypeCode = variableTypeCode;
    }

    public RuntimeVariableName Name { get; }
    public string VariableTypeCode { get; }
    public byte[] Value { get; }

    public static VariableInputData? Parse(string name, string value)
    {
        if (string.IsNullOrEmpty(name) || string.IsNullOrEmpty(value))
            return null;

        var strippedName = name.Trim().TrimStart(new[] { '$', '@', '%' });
        // Only values starting with %(, @( or a backtick are parsed. For example, name "@Items"
        // with value "a" becomes scalar $Items.
        if (!value.StartsWith("%(") && !value.StartsWith("@(") && !value.StartsWith("`"))
            return new VariableInputData("$" + strippedName, value, "S");

        var ps = ProcessedString.Parse((value ?? "").Trim());
        if (ps.Value is ArrayTextValue)
            return new VariableInputData("@" + strippedName, ps.ToString(), "V");
        else if (ps.Value is MapTextValue)
            return new VariableInputData("%" + strippedName, ps.ToString(), "M");

        // Parsed values that are neither lists nor maps stay scalar.
        return new VariableInputData("$" + strippedName, ps.ToString(), "S");
    }
}
