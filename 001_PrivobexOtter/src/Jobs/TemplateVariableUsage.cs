/*
 * Combinable bit flags with values 1, 2 and 4, where None is zero.
 */
namespace Privobex.Otter.Jobs
{
    [System.Flags]
    public enum TemplateVariableUsage
    {
        None = 0,
        Input = 1 << 0,
        Environment = 1 << 1,
        Arguments = 1 << 2
    }
}
