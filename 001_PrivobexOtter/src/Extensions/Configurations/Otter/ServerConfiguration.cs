/*
 * Describes a server registered in Otter, with its roles, environments, drift remediation code and
 * serialized agent, and moves that state between the database and the configuration engine.
 * FromOtter builds the collected state from a server query and fills only the properties the
 * template sets. ServerCompare skips properties left null in the template, so it compares just
 * what was asked for. SetServer writes a configuration back, translating role and environment
 * names into database IDs and resolving the agent from the configuration or the stored server.
 * Names and agent XML are compared without regard to case.
 */
using System.ComponentModel;
using Privobex.Diagnostics;
using Privobex.Documentation;
using Privobex.Extensibility;
using Privobex.Extensibility.Configurations;
using Privobex.Extensibility.Operations;
using Privobex.Otter.Data;
using static Privobex.Otter.Data.Tables;
using Privobex.Otter.Extensibility.Agents;
using Privobex.Serialization;

namespace Privobex.Otter.Extensions.Configurations.Otter;

[DisplayName("Server")]
[DefaultProperty("ServerName")]
[Serializable]
public sealed class ServerConfiguration : PersistedConfiguration, IExistential
{
    [Persistent]
    [ScriptAlias("Exists")]
    public bool Exists { get; set; } = true;

    [ConfigurationKey]
    [Required]
    [ScriptAlias("Name")]
    [DisplayName("Server name")]
    [Persistent]
    public string ServerName { get; set; }
    [ScriptAlias("Roles")]
    [DisplayName("Server roles")]
    [Description("A collection of role names that the server belongs to. Any roles specified must already exist within Otter or a warning will be issued at execution time.")]
    [Persistent]
    public IEnumerable<string> ServerRoles { get; set; }
    [ScriptAlias("Environments")]
    [Description("A collection of environment names that the server belongs to. Any environments specified must already exist within Otter or a warning will be issued at execution time.")]
    [Persistent]
    public IEnumerable<string> Environments { get; set; }
    [ScriptAlias("RoutineExecutionType")]
    [DisplayName("Drift remediation")]
    [Description("The method that specifies the drift remediation. Valid values are E (automatically remediate), C (report only), or N (do not collect). The default value is report only.")]
    [DefaultValue("C")]
    [Persistent]
    public string RoutineExecutionType { get; set; }
    [ScriptAlias("AgentConfigurationXml")]
    [DisplayName("Agent configuration (XML)")]
    [Description("The serialized agent configuration that will be used by this server.")]
    [Persistent]
    public string AgentConfigurationXml { get; set; }

    public override Task<ComparisonResult> CompareAsync(PersistedConfiguration other, IOperationCollectionContext context)
    {
        return Task.FromResult(new ComparisonResult(ServerCompare(this, (ServerConfiguration)other)));
    }

    /// <summary>
    /// Without a template, only the name is filled in; a null name means no server row was
    /// returned. With a template but no server row, the result carries the template name and Exists
    /// false, so comparison reports existence only.
    /// </summary>
    public static ServerConfiguration FromOtter(ILogSink logger, DB.Outputs.Servers_GetServer serverInfo, ServerConfiguration template = null)
    {
        if (logger == null)
            throw new ArgumentNullException("logger");
        if (serverInfo == null)
            throw new ArgumentNullException("serverInfo");

        // Only the first extended row is used; when there is none, server is null.
        var server = serverInfo.Servers_Extended.FirstOrDefault();
        var serverConfig = new ServerConfiguration
        {
            ServerName = server?.Server_Name
        };

        if (template == null)
            return serverConfig;

        if (server == null)
            return new ServerConfiguration
            {
                ServerName = template.ServerName,
                Exists = false
            };

        // Each property is collected only when the template sets it and stays null otherwise, so
        // the comparison skips it.
        if (template.ServerRoles != null)
            serverConfig.ServerRoles = serverInfo.ServerRoleServers_Extended.Select(r => r.ServerRole_Name);
        if (template.Environments != null)
            serverConfig.Environments = serverInfo.Environments_Slim.Select(e => e.Environment_Name);
        if (template.RoutineExecutionType != null)
            serverConfig.RoutineExecutionType = server.RoutineConfigurationUsage_Code;
        if (template.AgentConfigurationXml != null)
            serverConfig.AgentConfigurationXml = server.Agent_Configuration;

        return serverConfig;
    }
    public static void SetServer(ILogSink logger, ServerConfiguration config)
    {
        var serverName = config.ServerName;

        // The current server row, if any, supplies fallbacks and the ID that makes the final call
        // an update instead of a create.
        var server = DB.Servers_GetServer(null, serverName).Servers_Extended.FirstOrDefault();

        // The fallback order is the configuration value, then the stored code, then "M" for a new
        // server.
        var routineExecutionType = config.RoutineExecutionType ?? server?.RoutineConfigurationUsage_Code ?? "M";

        string serverRolesCsv = GetIdCsv(logger, config.ServerRoles, DB.ServerRoles_GetServerRolesSlim, r => r.ServerRole_Name, r => r.ServerRole_Id, "server roles");
        string environmentsCsv = GetIdCsv(logger, config.Environments, DB.Environments_GetEnvironments, r => r.Environment_Name, r => r.Environment_Id, "environments");

        // The agent is always re-serialized, so an unparseable or absent XML value is stored as a
        // LocalAgent.
        string agentConfigurationXml = Persistence.SerializeToPersistedObjectXml(GetAgentInstance(logger, config, server));

        DB.Servers_CreateOrUpdateServer(serverName, routineExecutionType, serverRolesCsv, environmentsCsv, agentConfigurationXml, Server_Id: server?.Server_Id);
    }
    /// <summary>
    /// Evaluated lazily through yield. Matching nonexistence yields nothing, and an existence
    /// mismatch yields only that difference. Otherwise each property set in the template is
    /// compared.
    /// </summary>
    private static IEnumerable<Difference> ServerCompare(ServerConfiguration template, ServerConfiguration actual)
    {
        if (!template.Exists && !actual.Exists)
            yield break;

        if (template.Exists != actual.Exists)
        {
            yield return new Difference("Exists", template.Exists, actual.Exists);
            yield break;
        }

        if (template.AgentConfigurationXml != null && !XmlEquals(template.AgentConfigurationXml, actual.AgentConfigurationXml))
            yield return new Difference("AgentConfigurationXml", template.AgentConfigurationXml, actual.AgentConfigurationXml);
        if (template.RoutineExecutionType != null && template.RoutineExecutionType != actual.RoutineExecutionType)
            yield return new Difference("RoutineExecutionType", template.RoutineExecutionType, actual.RoutineExecutionType);
        if (template.ServerRoles != null && !SetEquals(template.ServerRoles, actual.ServerRoles))
            yield return new Difference("ServerRoles", template.ServerRoles, actual.ServerRoles);
        if (template.Environments != null && !SetEquals(template.Environments, actual.Environments))
            yield return new Difference("Environments", template.Environments, actual.Environments);
    }
    /// <summary>
    /// Order and duplicates are ignored, and so is case: ["Web", "web", "DB"] equals ["db", "WEB"].
    /// </summary>
    private static bool SetEquals(IEnumerable<string> x, IEnumerable<string> y)
    {
        return new HashSet<string>(x, StringComparer.OrdinalIgnoreCase).SetEquals(y);
    }
    /// <summary>
    /// Both strings are parsed and written back without formatting, so indentation between elements
    /// does not count. The results are then compared ignoring case.
    /// </summary>
    private static bool XmlEquals(string x, string y)
    {
        var xDoc = System.Xml.Linq.XDocument.Parse(x);
        var yDoc = System.Xml.Linq.XDocument.Parse(y);
        return string.Equals(xDoc.ToString(System.Xml.Linq.SaveOptions.DisableFormatting), yDoc.ToString(System.Xml.Linq.SaveOptions.DisableFormatting), StringComparison.OrdinalIgnoreCase);
    }
    /// <summary>
    /// Maps template names to IDs through a case-insensitive lookup of all items. A null template
    /// list returns null, and an empty one returns an empty string. Example: roles ["web", "x"]
    /// against items Web=3 and DB=7 logs a warning naming x and returns "3". Item names that differ
    /// only in case make ToDictionary throw.
    /// </summary>
    private static string GetIdCsv<T>(ILogSink logger, IEnumerable<string> templateItems, Func<IList<T>> getItems, Func<T, string> getItemName, Func<T, int> getItemId, string itemName)
    {
        if (templateItems == null) return null;
        var idsByName = getItems().ToDictionary(getItemName, getItemId, StringComparer.OrdinalIgnoreCase);
        var namesAndRoles = templateItems.Select(s => new { Name = s, Id = idsByName.GetValueOrDefault(s) });
        // GetValueOrDefault returns 0 for unknown names, so an ID of 0 marks a name as missing.
        var missingItems = namesAndRoles.Where(r => r.Id == 0);
        if (missingItems.Any())
        {
            logger.LogWarning("The following " + itemName + " specified in the Ensure-Server operation will not be assigned to the server because they are not defined within Otter: " + string.Join(",", missingItems.Select(n => n.Name)));
        }

        return string.Join(",", namesAndRoles.Where(r => r.Id != 0).Select(r => r.Id));
    }
    /// <summary>
    /// Prefers the configuration XML over the stored server XML. If deserialization fails, an error
    /// with a sample TCP agent configuration is logged and execution continues to the LocalAgent
    /// fallback, as it does when no XML is present.
    /// </summary>
    private static OtterAgent GetAgentInstance(ILogSink logger, ServerConfiguration config, Servers_Extended? server)
    {
        var agentConfigXml = config.AgentConfigurationXml ?? server?.Agent_Configuration;
        if (!string.IsNullOrEmpty(agentConfigXml))
        {
            try
            {
                return Persistence.DeserializeFromPersistedObjectXml<OtterAgent>(agentConfigXml);
            }
            catch
            {
                var defaultAgentConfig = Persistence.SerializeToPersistedObjectXml(new Privobex.Otter.Extensions.Agents.Tcp.TcpAgent
                {
                    HostName = "example.local",
                    Port = 123
                });
                logger.LogError("The template value for AgentConfigurationXml (" + agentConfigXml + ") is not a valid agent configuration. A valid example TCP Agent configuration is: " + defaultAgentConfig);
            }
        }

        logger.LogDebug("AgentConfigurationXml could not be resolved to any agent type, a LocalAgent will be used.");
        return new Privobex.Otter.Extensions.Agents.Local.LocalAgent();
    }
}
