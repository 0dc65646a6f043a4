using System.ComponentModel;

namespace Privobex.Otter.Jobs
{
    public enum JobType
    {
        /// <summary>
        /// Configuration, RemediateDrift, Remediate and Remediation share value 1, and Orchestration
        /// and AdHoc share 0, so they compare equal and a stored value has no way to tell them apart.
        /// </summary>
        Orchestration = 0,
        AdHoc = 0,
        Configuration = 1,
        [Description("Remediate Drift")]
        RemediateDrift = 1,
        Remediate = 1,
        Remediation = 1
    }

}
