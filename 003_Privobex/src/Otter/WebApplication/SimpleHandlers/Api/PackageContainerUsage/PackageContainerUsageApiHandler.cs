/*
 * Streams a JSON report of each server's packages and containers to callers whose API key allows
 * it. After checking the key, it loads package and container rows, merges them into one sequence
 * grouped by server name and writes nested objects straight to the response stream. Helper methods
 * write one object per package or container and leave out empty string properties. Request logging
 * and key lookup go to the database layer.
 */
using System;
using System.Diagnostics.CodeAnalysis;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using Privobex.Otter.ApiKeys;
using Privobex.Otter.Data;
using static Privobex.Otter.Data.Tables;
using Privobex.Otter.Extensibility.Configurations;
using Privobex.Web;
using Privobex.Web.Handlers;
using Privobex.Web.Handlers.Api;
using Privobex.Web.PageFree;
using Newtonsoft.Json;

namespace Privobex.Otter.WebApplication.SimpleHandlers.Api.PackageContainerUsage;

[CanonicalUrl("/api/package-container-usage")]
internal sealed class PackageContainerUsageApiHandler : ApiKeySecuredHandler
{
    protected override async Task ProcessRequestInternalAsync(AhHttpContext context, LoggedResponseStream output, WrappedApiKey apiKey)
    {
        // A missing or empty key text is rejected before any permission check.
        if (string.IsNullOrEmpty(apiKey.KeyText))
            throw new HttpException(403, "An API key is required to view package/container usage.");

        // A key whose record is absent or lacks this permission gets a separate 403 message.
        if (apiKey.Key == null || !apiKey.Key.AllowPackageContainerUsageApi())
            throw new HttpException(403, "The specified API key does not permit access to the Package/Container Usage API.");

        context.Response.ContentType = "application/json";

        using var db = new DB.Context();
        var packageRows = await db.ServerPackages_GetPackagesAsync();
        var containerRows = await db.ServerContainers_GetContainersAsync();
        // Casting both row kinds to the shared interface lets one GroupBy cover them, so a server
        // that has only containers still gets its own object.
        var grouped = packageRows.Concat<IPackageOrContainer>(containerRows).GroupBy(i => i.Server_Name);

        // leaveOpen keeps the response stream open when the writer is disposed at the end of the
        // method.
        using var writer = new JsonTextWriter(new StreamWriter(output, PrivobexLib.UTF8Encoding, bufferSize: 16, leaveOpen: true));

        writer.WriteStartObject();
        foreach (var server in grouped)
        {
            writer.WritePropertyName(server.Key);
            writer.WriteStartObject();

            var packages = server.OfType<ServerPackages_Extended>();
            // Type names are grouped case-insensitively, so rows typed "npm" and "NPM" fall into
            // one "packages-" property named after whichever key GroupBy saw first.
            foreach (var packageType in packages.GroupBy(p => p.PackageType_Name, StringComparer.OrdinalIgnoreCase))
            {
                writer.WritePropertyName("packages-" + packageType.Key);
                writer.WriteStartArray();
                foreach (var package in packageType)
                {
                    WritePackage(writer, package);
                }
                writer.WriteEndArray();
            }

            var containers = server.OfType<ServerContainers_Extended>().ToList();
            // The "containers" property is left out for servers with no containers.
            if (containers.Count > 0)
            {
                writer.WritePropertyName("containers");
                writer.WriteStartArray();
                foreach (var container in containers)
                    WriteContainer(writer, container);
                writer.WriteEndArray();
            }

            writer.WriteEndObject();
        }

        writer.WriteEndObject();
    }

    protected override Task LogRequestAsync(LogRequestInput request)
        => DB.ApiKeys_LogRequestAsync(request.ApiKey, request.RequestDate.UtcDateTime, request.RequestUrl, request.RequestMethod, request.RequestIpAddress, request.ResponseStatusCode, request.RequestBody, request.ResponseBody);

    protected override bool TryGetApiKey(string name, [MaybeNullWhen(false)] out IApiKeyData key)
    {
        // Returns true only when the lookup found a key.
        key = DB.ApiKeys_GetApiKeyByName(name);
        return key != null;
    }

    private static void WritePackage(JsonTextWriter writer, ServerPackages_Extended p)
    {
        writer.WriteStartObject();
        Write(writer, "name", p.Package_Name);
        Write(writer, "version", p.Package_Version);
        Write(writer, "url", p.Url_Text);
        writer.WriteEndObject();
    }

    private static void WriteContainer(JsonTextWriter writer, ServerContainers_Extended c)
    {
        writer.WriteStartObject();
        Write(writer, "id", c.Container_Id);
        Write(writer, "name", c.Container_Name);
        Write(writer, "imageName", c.Image_Tag_Name);
        Write(writer, "imageId", c.Image_Id);
        // The created, state and status fields are written only when a configuration can be built
        // from the row.
        var dockerConfig = DockerContainerConfiguration.Create(c);
        if (dockerConfig != null)
        {
            Write(writer, "created", dockerConfig.CreatedDate);
            // State is judged against the start time of the collecting execution, or the current
            // UTC time when that is null.
            var (state, statusDescription) = dockerConfig.FormatState(c.CollectedOn_Execution_Start_Date ?? DateTime.UtcNow);
            Write(writer, "state", state.ToString());
            Write(writer, "statusDescription", statusDescription);
        }
        writer.WriteEndObject();
    }

    private static void Write(JsonTextWriter writer, string name, string? value)
    {
        // Null or empty values drop the whole property rather than writing a JSON null.
        if (!string.IsNullOrEmpty(value))
        {
            writer.WritePropertyName(name);
            writer.WriteValue(value);
        }
    }
}
