/*
 * Enumerates the status values, Success through Failed, with default numbering.
 */
namespace Privobex.Otter.WebApplication.Controls.DP.Components
{
    public enum DpStatusType
    {
        Success,
        NotApplicable,
        Pending,
        Loading,
        Warning,
        Failed
    }
}
