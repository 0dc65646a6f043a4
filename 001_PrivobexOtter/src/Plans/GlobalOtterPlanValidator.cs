namespace Privobex.Otter.Plans;

public static class GlobalOtterPlanValidator
{
    /// <summary>
    /// Has no body, so a call returns at once with no effect.
    /// </summary>
    public static void Initialize()
    {
    }
}
