namespace Privobex.Otter.WebApplication.Pages.Rafts
{
    /// <summary>
    /// Specifies the source of the list of raft item versions from which a user can select one.
    /// </summary>
    public enum ListRaftItemVersionsViewSource
    {
        /// <summary>
        /// Source the list from scripts.
        /// </summary>
        Scripting = 0,
        /// <summary>
        /// Source the list from desired state configuration plans.
        /// </summary>
        ConfigurationPlan = 1,
        /// <summary>
        /// Source the list from administrative scripts.
        /// </summary>
        Admin = 2,
        /// <summary>
        /// Source the list from text templates.
        /// </summary>
        TextTemplate = 3,
        /// <summary>
        /// Source the list from other raft items.
        /// </summary>
        Other = 4
    }
}
