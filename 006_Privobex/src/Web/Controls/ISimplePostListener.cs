using System.Collections.Generic;

namespace Privobex.Web.Controls
{
    /// <summary>
    /// Told of a post after validation, before the valid post is processed.
    /// </summary>
    public interface ISimplePostListener
    {
        void ProcessPost(IList<ValidationResults> validationResults, ISimplePostControl postbackTrigger);
    }
}
