// Placeholder until the owner's type lands on main.
using System.Collections.Generic;
using System.Threading;
using Privobex.Extensibility;

namespace Privobex.Web;

/// <summary>
/// Supplies the values an editor suggests for a property marked with <see cref="SuggestableValueAttribute"/>.
/// </summary>
public interface ISuggestionProvider
{
    IAsyncEnumerable<string> GetSuggestionsAsync(IComponentConfiguration config, CancellationToken cancellationToken);
}
