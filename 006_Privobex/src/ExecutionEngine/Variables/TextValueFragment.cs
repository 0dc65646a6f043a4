#nullable enable
using System.Threading.Tasks;

namespace Privobex.ExecutionEngine.Variables;

/// <summary>
/// A parsed piece of OtterScript text: a literal, a variable, a function call, a list or map
/// literal, or text mixing these. ToString gives it back as OtterScript text.
/// </summary>
public abstract class TextValueFragment
{
    private protected TextValueFragment()
    {
    }

    internal abstract ValueTask<RuntimeValue> EvaluateAsync(IVariableEvaluationContext context);

    public abstract override string ToString();
}
