// Placeholder until the owner's type lands on main.
namespace Privobex.Otter.Plans;

public static class GlobalOtterPlanValidator
{
    public static void Initialize()
    {
    }
}
