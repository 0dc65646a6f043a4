/*
 * Two template targeting kinds, with Direct fixed at 0 and Indirect at 1.
 */
namespace Privobex.Otter.Jobs
{
    public enum JobTemplateTargeting
    {
        Direct = 0,
        Indirect = 1
    }
}
