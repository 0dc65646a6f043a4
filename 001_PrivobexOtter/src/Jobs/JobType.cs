using System.ComponentModel;

namespace Privobex.Otter.Jobs
{
    public enum JobType
    {
        /// <summary>
        /// Configuration, RemediateDrift, Remediate and Remediation share value 1, so they compare
        /// equal and a stored 1 has no way to tell them apart.
        /// </summary>
        Orchestration = 0,
        Configuration = 1,
        [Description("Remediate Drift")]
        RemediateDrift = 1,
        Remediate = 1,
        Remediation = 1
    }

}
