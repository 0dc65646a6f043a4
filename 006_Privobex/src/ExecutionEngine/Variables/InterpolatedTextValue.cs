#nullable enable
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Threading.Tasks;

namespace Privobex.ExecutionEngine.Variables;

/// <summary>
/// Text that mixes literals with variables and function calls, e.g. "Hello $Name!".
/// </summary>
public sealed class InterpolatedTextValue : TextValueFragment
{
    public InterpolatedTextValue(IEnumerable<TextValueFragment> parts)
    {
        this.Parts = parts.ToList().AsReadOnly();
    }

    public IReadOnlyList<TextValueFragment> Parts { get; }

    internal override async ValueTask<RuntimeValue> EvaluateAsync(IVariableEvaluationContext context)
    {
        var sb = new StringBuilder();
        // Every part, even a list or map, is appended as its text, so the result is always a
        // single string.
        foreach (var part in this.Parts)
            sb.Append((await part.EvaluateAsync(context).ConfigureAwait(false)).ToString());
        return sb.ToString();
    }

    /// <summary>
    /// Variables are written as ${name} so following literal text isn't read as part of the name,
    /// e.g. "${a}b" and not "$ab".
    /// </summary>
    public override string ToString() => string.Concat(this.Parts.Select(p => p is VariableTextValue v ? "${" + v.VariableName.Name + "}" : p.ToString()));
}
