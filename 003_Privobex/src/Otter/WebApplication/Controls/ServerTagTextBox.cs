/*
 * A tag box listing every server name, which converts the selected names back to server ids. The
 * constructor loads all servers into a case-insensitive name-to-id map. Names differing only by
 * case make ToDictionary throw.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Privobex.Data;
using Privobex.Otter.Data;
using static Privobex.Otter.Data.Tables;
using Privobex.Web.Controls;

namespace Privobex.Otter.WebApplication.Controls
{
    internal sealed class ServerTagTextBox : TagTextBox
    {
        private Dictionary<string, int> idsByName;

        public ServerTagTextBox()
        {
            this.idsByName = DB.Servers_GetServersSlim(null)
                .ToDictionary(e => e.Server_Name, e => e.Server_Id, StringComparer.OrdinalIgnoreCase);
            this.Tags = idsByName.Keys.ToList();
        }

        public ServerTagTextBox(IEnumerable<Servers_Extended> servers)
            : this(servers.Select(s => s.Server_Name))
        {
        }

        /// <summary>
        /// Runs the loading constructor first, then preselects the given names.
        /// </summary>
        public ServerTagTextBox(IEnumerable<string> selected)
            : this()
        {
            this.SelectedTags.AddRange(selected);
        }

        /// <summary>
        /// Names map to ids in selection order, e.g. "app1" and "app2" with ids 4 and 9 give "4,9".
        /// An unknown name throws KeyNotFoundException.
        /// </summary>
        public string SelectedServerIdsCsv => string.Join(",", this.SelectedTags.Select(t => idsByName[t].ToString()));

        public IList<string> SelectedServerNames => this.SelectedTags.ToList();
    }
}
