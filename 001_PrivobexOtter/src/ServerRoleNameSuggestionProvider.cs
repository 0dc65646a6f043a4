/*
 * Streams each server role's name, read from the database, as a suggestion.
 */
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using System.Threading;
using Privobex.Extensibility.RaftRepositories;
using Privobex.Otter.Data;
using static Privobex.Otter.Data.Tables;
using Privobex.Web;

namespace Privobex.Otter
{
    /// <summary>
    /// Provides suggested server role names
    /// </summary>
    internal sealed class ServerRoleNameSuggestionProvider : ISuggestionProvider
    {
        /// <summary>
        /// The EnumeratorCancellation attribute lets a token given through WithCancellation on the
        /// returned sequence reach this parameter.
        /// </summary>
        public async IAsyncEnumerable<string> GetSuggestionsAsync(Privobex.Extensibility.IComponentConfiguration config, [EnumeratorCancellation] CancellationToken cancellationToken)
        {
            // The full role list is awaited before the first name is yielded.
            var roles = await DB.ServerRoles_GetServerRolesSlimAsync().ConfigureAwait(false);
            foreach (var role in roles)
            {
                yield return role.ServerRole_Name;
            }
        }
    }
}
