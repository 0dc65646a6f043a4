using System.Collections.Generic;
using System.Threading.Tasks;
using Privobex.Extensibility;
using Privobex.Otter.Extensibility;

namespace Privobex.Otter.Web.Controls
{
    /// <summary>
    /// Provides an API for autocomplete boxes to retrieve suggestions.
    /// </summary>
    public interface ISuggestionProvider
    {
        /// <summary>
        /// Gets suggestions to display in an extension editor.
        /// </summary>
        /// <returns>Suggestions for autocomplete.</returns>
        Task<IEnumerable<string>> GetSuggestionsAsync(IComponentConfiguration config);
    }
}
