using static Privobex.Otter.Data.Domains;
using static Privobex.Otter.Data.Tables;
using Newtonsoft.Json;

namespace Privobex.Otter.WebApplication.SimpleHandlers.Api.Configuration
{
    /// <summary>
    /// The configuration state of one server, server role or environment, as the status API writes it.
    /// </summary>
    internal sealed class ConfigurationStatusJsonModel
    {
        /// <summary>
        /// The type string is fixed by the public constructor used: "server", "role" or
        /// "environment".
        /// </summary>
        public ConfigurationStatusJsonModel(Servers_Extended server) : this("server", server.Server_Name, server.ConfigurationState_Code)
        {
        }
        public ConfigurationStatusJsonModel(ServerRoles_Extended role) : this("role", role.ServerRole_Name, role.ConfigurationState_Code)
        {
        }
        public ConfigurationStatusJsonModel(Environments_Extended environment) : this("environment", environment.Environment_Name, environment.ConfigurationState_Code)
        {
        }
        private ConfigurationStatusJsonModel(string type, string name, string configurationStateCode)
        {
            this.Type = type;
            this.Name = name;
            // A null state code is looked up as ConfigurationState.Unknown, so every item gets a
            // status name.
            this.Status = ConfigurationState.GetName(configurationStateCode ?? ConfigurationState.Unknown);
        }

        [JsonProperty("type")]
        public string Type { get; }

        [JsonProperty("name")]
        public string Name { get; }

        [JsonProperty("status")]
        public string Status { get; }
    }
}
