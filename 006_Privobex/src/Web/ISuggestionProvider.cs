using System.Collections.Generic;
using System.Threading;
using Privobex.Extensibility;

namespace Privobex.Web;

/// <summary>
/// Gives the values an autocomplete box suggests for a component's property.
/// </summary>
public interface ISuggestionProvider
{
    IAsyncEnumerable<string> GetSuggestionsAsync(IComponentConfiguration config, CancellationToken cancellationToken = default);
}
