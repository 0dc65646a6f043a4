using System;

namespace Privobex.Otter.Jobs
{
    /// <summary>
    /// Combinable bits: trigger sources plus which settings a caller may override.
    /// </summary>
    [Flags]
    public enum JobTemplateUsage
    {
        None = 0,
        ManualTrigger = 1 << 0,
        ApiTrigger = 1 << 1,

        OverrideVariables = 1 << 2,
        OverrideTargeting = 1 << 3,
        OverrideArguments = 1 << 4,
    }
}
