/*
 * Offers raft names as suggestions: it awaits the full list of rafts from the database, then
 * yields each raft's name in the order that query returned them.
 */
using Privobex.Extensibility;
using Privobex.Otter.Data;
using Privobex.Web;

#nullable enable

namespace Privobex.Otter;

internal sealed class RaftNameSuggestionProvider : ISuggestionProvider
{
    public async IAsyncEnumerable<string> GetSuggestionsAsync(IComponentConfiguration config, [System.Runtime.CompilerServices.EnumeratorCancellation] System.Threading.CancellationToken cancellationToken)
    {
        var rafts = await DB.Rafts_GetRaftsAsync().ConfigureAwait(false);
        foreach (var raft in rafts)
            yield return raft.Raft_Name;
    }
}
