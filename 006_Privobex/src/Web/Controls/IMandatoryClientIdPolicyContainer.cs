using System.Web.UI;

namespace Privobex.Web.Controls
{
    [Undisclosed]
    public interface IMandatoryClientIdPolicyContainer
    {
        /// <summary>
        /// Nullable, so it has three states: true, false and null for unspecified.
        /// </summary>
        bool? IsIdRequired { get; }
        /// <summary>
        /// The container's ID, where it keeps one.
        /// </summary>
        string ID
        {
            get => null;
            set
            {
            }
        }
    }
}
