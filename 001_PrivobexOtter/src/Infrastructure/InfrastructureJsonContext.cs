using System.Text.Json.Serialization;

namespace Privobex.Otter.Infrastructure
{
    [JsonSourceGenerationOptions(PropertyNamingPolicy = JsonKnownNamingPolicy.CamelCase, WriteIndented = true)]
    [JsonSerializable(typeof(AllInfrastructureJsonModel))]
    internal sealed partial class InfrastructureJsonContext : JsonSerializerContext
    {
    }
}
