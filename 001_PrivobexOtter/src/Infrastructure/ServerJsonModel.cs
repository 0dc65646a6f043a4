/*
 * Converts a server's stored agent configuration to flat JSON fields and back again. The row
 * constructor copies the name, variables, environment and role names, active flag and drift.
 * SetAgentProperties then reads the agent XML and sets ServerType and the fields for that agent
 * kind. GetAgentXml goes the other way, building the agent that matches ServerType and serializing
 * it to XML. Before import, ValidateForImport checks the fields each type needs,
 * SetDefaultAgentConfig fills unset connection fields from an existing model, and drift moves
 * between one-letter codes and names.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using System.Text.Json;
using System.Text.Json.Serialization;
using Privobex.Agents;
using Privobex.Data;
using Privobex.Extensions.Credentials;
using static Privobex.Otter.Data.Tables;
using Privobex.Otter.Extensibility;
using Privobex.Otter.Extensibility.Agents;
using Privobex.Otter.Extensions.Agents.Local;
using Privobex.Otter.Extensions.Agents.PowerShell;
using Privobex.Otter.Extensions.Agents.Ssh;
using Privobex.Otter.Extensions.Agents.Tcp;
using Privobex.Serialization;

namespace Privobex.Otter.Infrastructure;

#nullable enable

public sealed class ServerJsonModel : InfrastructureModelBase, IEquatable<ServerJsonModel>
{
    public ServerJsonModel()
    {
    }
    /// <summary>
    /// Environments, roles and variables are left null, so those properties stay null.
    /// </summary>
    public ServerJsonModel(Servers_Slim server)
        : this(server, null, null, null)
    {
    }
    public ServerJsonModel(
        Servers_Slim server,
        IEnumerable<Environments_Slim>? environments,
        IEnumerable<ServerRoles_Slim>? roles,
        IEnumerable<Data.Tables.Variables>? variables
        )
        : base(server.Server_Name, variables)
    {
        this.Id = server.Server_Id;
        this.Environments = environments?.Select(e => e.Environment_Name).ToArray();
        this.Roles = roles?.Select(r => r.ServerRole_Name).ToArray();
        // Converts the stored one-letter drift code to the name used in JSON, for example "V"
        // becomes "reportOnly".
        this.Drift = GetDriftName(server.RoutineConfigurationUsage_Code);
        this.Active = server.Active_Indicator;
        // Runs after the base constructor and sets ServerType. It throws ArgumentException when
        // the stored agent is of a kind the switch does not handle.
        this.SetAgentProperties(server);
    }

    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public bool? Active { get; set; }
    /// <summary>
    /// Environments and Roles have no write-when-null condition, so System.Text.Json writes them as
    /// null when they are unset.
    /// </summary>
    public string[]? Environments { get; set; }
    public string[]? Roles { get; set; }
    [JsonPropertyName("serverType")]
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public string? ServerType { get; set; }
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public string? HostName { get; set; }
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public int? Port { get; set; }
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public string? EncryptionType { get; set; }
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public string? EncryptionKey { get; set; }
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public bool? RequireSSL { get; set; }
    /// <summary>
    /// Holds the pull agent's identifier as Base64 text.
    /// </summary>
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public string? UniqueId { get; set; }
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public string[]? AllowedIPAddresses { get; set; }
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public string? CredentialsType { get; set; }
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public string? CredentialsName { get; set; }
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public string? Drift { get; set; }
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public string? TempPath { get; set; }
    [JsonPropertyName("wsManUrl")]
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public string? WSManUrl { get; set; }

    /// <summary>
    /// Name and variables are checked through InternalEquals. Each scalar field is then compared
    /// exactly, so strings are case-sensitive. Environments and roles are compared last, without
    /// regard to order.
    /// </summary>
    public static bool Equals(ServerJsonModel? server1, ServerJsonModel? server2)
    {
        if (!InternalEquals(server1, server2))
            return false;

        if (server1!.Active != server2!.Active)
            return false;
        if (server1.ServerType != server2.ServerType)
            return false;
        if (server1.HostName != server2.HostName)
            return false;
        if (server1.Port != server2.Port)
            return false;
        if (server1.EncryptionType != server2.EncryptionType)
            return false;
        if (server1.EncryptionKey != server2.EncryptionKey)
            return false;
        if (server1.RequireSSL != server2.RequireSSL)
            return false;
        if (server1.CredentialsType != server2.CredentialsType)
            return false;
        if (server1.CredentialsName != server2.CredentialsName)
            return false;
        if (server1.Drift != server2.Drift)
            return false;
        if (server1.TempPath != server2.TempPath)
            return false;
        if (server1.WSManUrl != server2.WSManUrl)
            return false;

        var envCount = server1.Environments?.Length ?? 0;
        if (envCount != (server2.Environments?.Length ?? 0))
            return false;
        // Null arrays pass the count check only as zero and are compared as empty; Intersect
        // drops duplicates.
        if ((server1.Environments ?? Array.Empty<string>()).Intersect(server2.Environments ?? Array.Empty<string>()).Count() != envCount)
            return false;

        // Roles are sorted with the ordinal comparer and matched item by item, so duplicates
        // count. ["a","b"] equals ["b","a"], but ["a","a"] does not equal ["a","b"].
        var rolesCount = server1.Roles?.Length ?? 0;
        if (rolesCount != (server2.Roles?.Length ?? 0))
            return false;
        if (!(server1.Roles ?? Array.Empty<string>()).OrderBy(r => r, StringComparer.Ordinal).SequenceEqual((server2.Roles ?? Array.Empty<string>()).OrderBy(r => r, StringComparer.Ordinal)))
            return false;

        return true;
    }
    public bool Equals(ServerJsonModel? other) => Equals(this, other);
    public override bool Equals(object? obj) => this.Equals(obj as ServerJsonModel);
    /// <summary>
    /// Hashing on Name alone agrees with Equals, because equal models share the same Name.
    /// </summary>
    public override int GetHashCode() => this.Name?.GetHashCode() ?? 0;

    /// <summary>
    /// The base check runs first so the name and variables are validated. Null Environments and
    /// Roles then become empty arrays.
    /// </summary>
    public override void ValidateForImport()
    {
        base.ValidateForImport();

        this.Environments ??= [];
        this.Roles ??= [];

        // IsAny ignores case, so "SSH" and "ReportOnly" pass. A null ServerType or Drift matches
        // nothing and is rejected.
        if (!IsAny(this.ServerType, "windows", "pull", "ssh", "local", "powershell"))
            throw new InvalidOperationException("Server type is not valid.");
        if (!IsAny(this.Drift, "none", "reportOnly", "automaticallyRemediate", "manuallyRemediate"))
            throw new InvalidOperationException("Invalid drift value.");

        // A windows server needs an encryption type of aes, ssl or none and a port from 1 to
        // 65535. It also needs a key when the type is aes. For example, port 0 or 70000 throws
        // "Invalid port.".
        if (string.Equals(this.ServerType, "windows", StringComparison.OrdinalIgnoreCase))
        {
            if (string.IsNullOrWhiteSpace(this.EncryptionType))
                throw new InvalidOperationException("Missing encryption type.");
            if (!IsAny(this.EncryptionType, "aes", "ssl", "none"))
                throw new InvalidOperationException("Invalid encryption type.");
            if (this.Port == null)
                throw new InvalidOperationException("Missing port.");
            else if (this.Port <= 0 || this.Port > 65535)
                throw new InvalidOperationException("Invalid port.");
            if (string.Equals(this.EncryptionType, "aes", StringComparison.OrdinalIgnoreCase) && string.IsNullOrWhiteSpace(this.EncryptionKey))
                throw new InvalidOperationException("Missing encryption key.");
        }
        else if (string.Equals(this.ServerType, "ssh", StringComparison.OrdinalIgnoreCase))
        {
            // An ssh server needs a port in the same range and a credentials name.
            if (this.Port == null)
                throw new InvalidOperationException("Missing port.");
            else if (this.Port <= 0 || this.Port > 65535)
                throw new InvalidOperationException("Invalid port.");
            if (string.IsNullOrWhiteSpace(this.CredentialsName))
                throw new InvalidOperationException("Missing credentials name.");
        }
        else if (string.Equals(this.ServerType, "powershell"))
        {
            // A powershell server needs a temp path and a pull server needs a unique id. A local
            // server gets no checks beyond the type.
            if (string.IsNullOrEmpty(this.TempPath))
                throw new InvalidOperationException("Missing temp path.");
        }
        else if (string.Equals(this.ServerType, "pull"))
        {
            if (string.IsNullOrEmpty(this.UniqueId))
                throw new InvalidOperationException("Missing unique id.");
        }
    }
    /// <summary>
    /// Only the connection fields below are filled. Each one keeps its own non-null value and
    /// otherwise takes the value from existing: a null Port here and 8080 in existing gives 8080.
    /// </summary>
    public void SetDefaultAgentConfig(ServerJsonModel existing)
    {
        this.ServerType ??= existing.ServerType;
        this.HostName ??= existing.HostName;
        this.Port ??= existing.Port;
        this.EncryptionType ??= existing.EncryptionType;
        this.EncryptionKey ??= existing.EncryptionKey;
        this.RequireSSL ??= existing.RequireSSL;
        this.CredentialsType ??= existing.CredentialsType;
        this.CredentialsName ??= existing.CredentialsName;
        this.TempPath ??= existing.TempPath;
        this.WSManUrl ??= existing.WSManUrl;
    }

    /// <summary>
    /// Matches value against the list while ignoring case. A null value is equal to no list entry,
    /// so the result is false.
    /// </summary>
    private static bool IsAny(string? value, params string[] validValues)
    {
        foreach (var validValue in validValues)
        {
            if (string.Equals(value, validValue, StringComparison.OrdinalIgnoreCase))
                return true;
        }

        return false;
    }

    private void SetAgentProperties(Servers_Slim server)
    {
        // The agent is rebuilt from the row's stored XML, and the using statement disposes it once
        // its fields are copied.
        using var agent = Persistence.DeserializeFromPersistedObjectXml<OtterAgent>(server.Agent_Configuration, true);
        switch (agent)
        {
            case TcpAgent t:
                this.ServerType = "windows";
                this.HostName = t.HostName;
                this.Port = t.Port;
                // A present key selects aes ahead of SSL. Each byte becomes two uppercase hex
                // digits, so {0x0A, 0xFF} gives "0AFF".
                if (t.EncryptionKey is not null)
                {
                    this.EncryptionType = "aes";
                    this.EncryptionKey = string.Join(string.Empty, t.EncryptionKey.Select(b => b.ToString("X2")));
                }
                else if (t.SslRequired)
                {
                    this.EncryptionType = "ssl";
                    this.RequireSSL = true;
                }
                else
                {
                    this.EncryptionType = "none";
                }
                break;

            case PullTcpAgent p:
                this.ServerType = "pull";
                this.AllowedIPAddresses = p.AllowedIPAddresses?.ToArray();
                // A null identifier leaves UniqueId null. Otherwise the bytes are Base64-encoded,
                // so {1, 2, 3} gives "AQID".
                if (p.UniqueId is not null)
                    this.UniqueId = Convert.ToBase64String(p.UniqueId);
                break;

            case SshAgent s:
                this.ServerType = "ssh";
                this.HostName = s.HostName;
                this.Port = s.Port;
                this.CredentialsType = s.CredentialTypeName;
                this.CredentialsName = s.CredentialName;
                this.TempPath = s.TempPath;
                break;

            case PowerShellAgent w:
                this.ServerType = "powershell";
                this.HostName = w.ServerName;
                this.CredentialsName = w.CredentialName;
                this.TempPath = w.TempPath;
                this.WSManUrl = w.WSManUrl;
                break;

            case LocalAgent:
                this.ServerType = "local";
                break;

            default:
                // Agent kinds not listed above stop construction, so every model built from a row
                // has a ServerType.
                throw new ArgumentException("Unexpected agent type.");
        }
    }

    /// <summary>
    /// Matches ServerType while ignoring case, builds the matching agent from the flat fields, and
    /// returns its persisted XML. A null or unknown type throws ArgumentException, and a null Port
    /// becomes 0.
    /// </summary>
    public string GetAgentXml()
    {
        string agent;
        if (string.Equals(this.ServerType, "windows", StringComparison.OrdinalIgnoreCase))
        {
            using var a = new TcpAgent();
            a.HostName = this.HostName;
            a.Port = this.Port ?? 0;
            if (string.Equals(this.EncryptionType, "aes", StringComparison.OrdinalIgnoreCase))
                a.EncryptionKey = string.IsNullOrEmpty(this.EncryptionKey) ? null : AgentEndpoint.ParseEncryptionKey(this.EncryptionKey);
            else if (string.Equals(this.EncryptionType, "ssl", StringComparison.OrdinalIgnoreCase))
                a.SslRequired = this.RequireSSL ?? false;

            agent = Persistence.SerializeToPersistedObjectXml(a);
        }
        else if (string.Equals(this.ServerType, "pull", StringComparison.OrdinalIgnoreCase))
        {
            using var a = new PullTcpAgent();
            a.AllowedIPAddresses = this.AllowedIPAddresses?.Select(s => s);
            // An empty UniqueId gives a null identifier. Text that is not valid Base64 makes
            // Convert.FromBase64String throw a FormatException.
            a.UniqueId = string.IsNullOrEmpty(this.UniqueId) ? null : Convert.FromBase64String(this.UniqueId);

            agent = Persistence.SerializeToPersistedObjectXml(a);
        }
        else if (string.Equals(this.ServerType, "ssh", StringComparison.OrdinalIgnoreCase))
        {
            using var a = new SshAgent();
            a.HostName = this.HostName;
            a.Port = this.Port ?? 0;
            a.CredentialTypeName = this.CredentialsType;
            a.CredentialName = this.CredentialsName;
            a.TempPath = this.TempPath;
            agent = Persistence.SerializeToPersistedObjectXml(a);
        }
        else if (string.Equals(this.ServerType, "local", StringComparison.OrdinalIgnoreCase))
        {
            // A local agent has no settings to copy, so only its XML is produced.
            using var a = new LocalAgent();
            agent = Persistence.SerializeToPersistedObjectXml(a);
        }
        else if (string.Equals(this.ServerType, "powershell", StringComparison.OrdinalIgnoreCase))
        {
            using var a = new PowerShellAgent();
            // HostName is stored as the PowerShell agent's server name, and the reverse mapping
            // reads it back.
            a.ServerName = this.HostName;
            a.CredentialName = this.CredentialsName;
            a.TempPath = this.TempPath;
            a.WSManUrl = this.WSManUrl;
            agent = Persistence.SerializeToPersistedObjectXml(a);
        }
        else
        {
            throw new ArgumentException("Invalid server type.");
        }

        return agent;
    }
    /// <summary>
    /// Maps the four drift names to their one-letter codes while ignoring case, the reverse of
    /// GetDriftName. For example, "reportOnly" becomes "V" and GetDriftName turns "V" back into
    /// "reportOnly".
    /// </summary>
    public static string GetDriftCode(string? driftName)
    {
        return AH.Switch<string, string>(driftName, StringComparer.OrdinalIgnoreCase)
            .Case("none", "N")
            .Case("reportOnly", "V")
            .Case("manuallyRemediate", "M")
            .Case("automaticallyRemediate", "A")
            .End();
    }
    private static string GetDriftName(string? driftCode)
    {
        return AH.Switch<string, string>(driftCode, StringComparer.OrdinalIgnoreCase)
            .Case("N", "none")
            .Case("V", "reportOnly")
            .Case("M", "manuallyRemediate")
            .Case("A", "automaticallyRemediate")
            .End();
    }
}
