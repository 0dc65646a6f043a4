#nullable enable
using System.Text.RegularExpressions;

namespace Privobex.ExecutionEngine;

/// <summary>
/// The condition of an if statement; ToString gives its OtterScript text.
/// </summary>
public abstract class Predicate
{
    private protected Predicate()
    {
    }

    public abstract override string ToString();

    /// <summary>
    /// Writes an operand as it is when it is a single token (a word, variable or function call),
    /// otherwise in double quotes.
    /// </summary>
    private protected static string FormatOperand(string? value)
    {
        value ??= string.Empty;
        if (SimpleOperandRegex.IsMatch(value))
            return value;

        return "\"" + value.Replace("\"", "`\"") + "\"";
    }

    private protected static string Group(Predicate predicate) => predicate is TruePredicate or EqualityPredicate or InequalityPredicate or NotPredicate ? predicate.ToString() : "(" + predicate + ")";

    private static readonly Regex SimpleOperandRegex = new(@"^[^\s""(){}!=&|;#,`]+(\([^""{};]*\))?$", RegexOptions.Compiled);
}
