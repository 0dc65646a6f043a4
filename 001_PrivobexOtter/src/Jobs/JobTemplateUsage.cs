/*
 * Bit flags for how a job template may be used: two trigger bits and three override bits, combined
 * with bitwise OR, where None is zero.
 */
using System;

namespace Privobex.Otter.Jobs
{
    [Flags]
    public enum JobTemplateUsage
    {
        None = 0,
        ManualTrigger = 1 << 0,
        ApiTrigger = 1 << 1,

        OverrideVariables = 1 << 2,
        /// <summary>
        /// For example, ManualTrigger | OverrideTargeting is 1 | 8 = 9.
        /// </summary>
        OverrideTargeting = 1 << 3,
        OverrideArguments = 1 << 4,

        // Names the callers use for the bits above.
        Manual = ManualTrigger,
        AllowUserInterface = ManualTrigger,
        Autonomous = ManualTrigger,
        JobScheduling = ManualTrigger,
        Template = ManualTrigger,
        Definition = ManualTrigger,
        Api = ApiTrigger,
        AllowApi = ApiTrigger,
        AllowUrlTrigger = ApiTrigger,
        AllowVariablesOverride = OverrideVariables,
        AllowOverrideNewVariables = OverrideVariables,
        AllowTargetingOverride = OverrideTargeting,
        AllowOverrideTargeting = OverrideTargeting,
        WithServerSelection = OverrideTargeting,
        AllowArgumentOverride = OverrideArguments,
        WithArguments = OverrideArguments,
    }
}
