/*
 * A tag box listing every server role name, which converts the selected names back to role ids.
 * The constructor loads all roles into a case-insensitive name-to-id map whose keys become the
 * offered tags. Duplicate names that differ only by case make ToDictionary throw.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Privobex.Otter.Data;
using static Privobex.Otter.Data.Tables;
using Privobex.Web.Controls;

namespace Privobex.Otter.WebApplication.Controls
{
    internal sealed class ServerRoleTagTextBox : TagTextBox
    {
        private IDictionary<string, int> idsByName;

        public ServerRoleTagTextBox()
        {
            this.idsByName = DB.ServerRoles_GetServerRolesSlim()
                .ToDictionary(e => e.ServerRole_Name, e => e.ServerRole_Id, StringComparer.OrdinalIgnoreCase);
            this.Tags = idsByName.Keys.ToList();
        }

        public ServerRoleTagTextBox(IEnumerable<ServerRoles_Extended> roles)
            : this(roles.Select(s => s.ServerRole_Name))
        {
        }

        /// <summary>
        /// Runs the loading constructor first, then preselects the given names.
        /// </summary>
        public ServerRoleTagTextBox(IEnumerable<string> selected)
            : this()
        {
            this.SelectedTags.AddRange(selected);
        }

        /// <summary>
        /// Selected names map to ids in selection order, e.g. "web" and "db" with ids 3 and 7 give
        /// "3,7". A selected name that is not a known role throws KeyNotFoundException.
        /// </summary>
        public string SelectedServerRoleIdsCsv => string.Join(",", this.SelectedTags.Select(t => idsByName[t].ToString()));

        public IList<string> SelectedServerRoleNames => this.SelectedTags.ToList();
    }
}
