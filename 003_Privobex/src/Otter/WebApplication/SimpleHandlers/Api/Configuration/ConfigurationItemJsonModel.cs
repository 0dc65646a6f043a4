/*
 * Wraps one ServerConfigurations_Extended row so it serializes as a JSON object with camelCase
 * keys. Each property reads the wrapped row each time it is serialized. The handler builds one of
 * these per configuration of a server and writes them into an array.
 */
using System;
using static Privobex.Otter.Data.Tables;
using Newtonsoft.Json;

namespace Privobex.Otter.WebApplication.SimpleHandlers.Api.Configuration
{
    internal sealed class ConfigurationItemJsonModel
    {
        private readonly ServerConfigurations_Extended config;

        public ConfigurationItemJsonModel(ServerConfigurations_Extended config)
        {
            this.config = config;
        }

        [JsonProperty("type")]
        public string Type => this.config.ServerConfigurationType_Name;

        [JsonProperty("key")]
        public string Key => this.config.ServerConfigurationKey_Name;

        [JsonProperty("drifted")]
        public bool Drifted => (bool)this.config.DriftDetected_Indicator;

        [JsonProperty("collectionDate")]
        public DateTime CollectionDate => this.config.CollectedOn_Execution_Start_Date?.SetKind(DateTimeKind.Utc) ?? default;

        [JsonProperty("collectionId")]
        public int CollectionId => this.config.CollectedOn_Execution_Id;

        [JsonProperty("collectionRole")]
        public string CollectionRole => this.config.ServerRole_Name;
    }
}
