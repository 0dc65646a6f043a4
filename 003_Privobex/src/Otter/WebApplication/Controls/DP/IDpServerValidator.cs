/*
 * Contract for validating one named property value, with the whole data object passed along, and
 * returning ValidationResults.
 */
using System.Web;
using Privobex.Web;
using ValidationResults = Privobex.Web.Controls.ValidationResults;

namespace Privobex.Otter.WebApplication.Controls.DP
{
    public interface IDpServerValidator
    {
        ValidationResults Validate(string propertyName, object propertyValue, object data);
    }
}
