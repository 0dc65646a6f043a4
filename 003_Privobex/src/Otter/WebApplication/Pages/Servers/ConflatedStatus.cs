/*
 * Reduces the raw status codes of a server, a role-server link, a role or an environment to one
 * named status, and turns that status into a typed, labeled info block for the UI. Each entity
 * constructor runs its own ordered chain of checks, and the first match wins. Moving a check
 * changes which status shows when several conditions hold at once. The allowed statuses are the
 * public static string properties. Parse, CreateInfoBlock, ToString and CompareTo all locate them
 * by reflection on the property name, so every Status value must be one of those names.
 */
using System.ComponentModel;
using System.Reflection;
using Privobex.Otter.Data;
using static Privobex.Otter.Data.Tables;
using Privobex.Web.Controls;

namespace Privobex.Otter.WebApplication.Pages.Servers;

#nullable enable

/// <summary>
/// <para>Custom enumeration (kind of) based on <see cref="ConfigurationState"/> that (internally) combines more status
/// codes to provide more conflated insight for UI purposes.</para>
/// <para>Also note: there's a lot of branching here, but the most important thing is to keep the order we go
/// through this. Be careful, or it's easy to screw up!</para>
/// </summary>
internal sealed class ConflatedStatus : IComparable<ConflatedStatus>, IEquatable<ConflatedStatus>
{
    /// <summary>
    /// Statuses without attributes, such as Disabled, Current and Drifted, use the property name as
    /// their label and have no description.
    /// </summary>
    public static string Disabled => nameof(Disabled);
    [DisplayName("Error"), Description("Error collecting configuration")]
    public static string AgentError => nameof(AgentError);
    [DisplayName("Updating"), Description("Agent currently updating")]
    public static string AgentUpdating => nameof(AgentUpdating);
    [DisplayName("Ready"), Description("Configuration is not collected for this server")]
    public static string NoCollection => nameof(NoCollection);
    [DisplayName("No roles"), Description("No server roles are assigned")]
    public static string NoRoles => nameof(NoRoles);
    [DisplayName("No servers"), Description("No server are assigned to this role")]
    public static string NoServers => nameof(NoServers);
    public static string Collecting => nameof(Collecting);
    [DisplayName("Error"), Description("Error collecting configuration")]
    public static string CollectionError => nameof(CollectionError);
    public static string Remediating => nameof(Remediating);
    [DisplayName("Drifted"), Description("Drifted but pending remediation")]
    public static string PendingRemediation => nameof(PendingRemediation);
    [DisplayName("Error"), Description("Error remediating drift")]
    public static string RemediationError => nameof(RemediationError);
    public static string Current => nameof(Current);
    public static string Drifted => nameof(Drifted);
    public static string Unknown => nameof(Unknown);

    public bool IsDisabled => this.Status == Disabled;
    public bool IsAgentUpdating => this.Status == AgentUpdating;
    public bool IsAgentError => this.Status == AgentError;
    public bool IsNoCollection => this.Status == NoCollection;
    public bool IsNoRoles => this.Status == NoRoles;
    public bool IsNoServers => this.Status == NoServers;
    public bool IsCollectionError => this.Status == CollectionError;
    public bool IsCollecting => this.Status == Collecting;
    public bool IsRemediating => this.Status == Remediating;
    public bool IsPendingRemediation => this.Status == PendingRemediation;
    public bool IsRemediationError => this.Status == RemediationError;
    public bool IsCurrent => this.Status == Current;
    public bool IsDrifted => this.Status == Drifted;
    public bool IsUnknown => this.Status == Unknown;
    /// <summary>
    /// True for the three statuses that all display as "Error".
    /// </summary>
    public bool HasError => this.IsAgentError || this.IsCollectionError || this.IsRemediationError;

    /// <summary>
    /// Always one of the static property names, because each construction path either returns one
    /// of those values or validates the name first.
    /// </summary>
    public string Status { get; }

    /// <summary>
    /// Creates an <see cref="InfoBlock"/> with a title and status that corresponds to this <see cref="ConflatedStatus"/>.
    /// </summary>
    public InfoBlock CreateInfoBlock()
    {
        // The first matching check sets the block type; a status not tested here, such as Current,
        // falls through to Secondary.
        var infoBlock = new InfoBlock();

        if (this.IsNoCollection)
            infoBlock.BlockType = InfoBlockType.Secondary;
        else if (this.IsDisabled || this.IsUnknown)
            infoBlock.BlockType = InfoBlockType.Dark;
        else if (this.IsAgentUpdating || this.IsCollecting || this.IsRemediating)
            infoBlock.BlockType = InfoBlockType.Running;
        else if (this.HasError)
            infoBlock.BlockType = InfoBlockType.Error;
        else if (this.IsDrifted)
            infoBlock.BlockType = InfoBlockType.Warning;
        else if (this.IsPendingRemediation)
            infoBlock.BlockType = InfoBlockType.Alert;
        else if (this.IsNoRoles || this.IsNoServers)
            infoBlock.BlockType = InfoBlockType.Information;
        else
            infoBlock.BlockType = InfoBlockType.Secondary;

        // For AgentError, the label is "Error" and the title is "Error collecting configuration".
        // Current has no attributes, so its label is "Current" and its title is null.
        var property = typeof(ConflatedStatus).GetProperty(this.Status, System.Reflection.BindingFlags.Static | System.Reflection.BindingFlags.Public)!;
        infoBlock.InnerText = property.GetCustomAttribute<DisplayNameAttribute>()?.DisplayName ?? property.Name;
        infoBlock.Title = property.GetCustomAttribute<DescriptionAttribute>()?.Description;

        return infoBlock;
    }

    /// <summary>
    /// Private, so outside code gets instances only through Parse, FromConfigurationState or the
    /// entity constructors.
    /// </summary>
    private ConflatedStatus(string status) => this.Status = status;

    /// <summary>
    /// The name match is case-sensitive and covers public static properties only, so "Current"
    /// parses but "current" or the instance property name "IsCurrent" throws
    /// ArgumentOutOfRangeException.
    /// </summary>
    public static ConflatedStatus Parse(string status)
    {
        if (!typeof(ConflatedStatus).GetProperties(System.Reflection.BindingFlags.Static | System.Reflection.BindingFlags.Public).Any(f => f.Name == status))
            throw new ArgumentOutOfRangeException(nameof(status));

        return new ConflatedStatus(status);
    }

    /// <summary>
    /// Only "C" and "D" are mapped; any other code, including null, yields Unknown.
    /// </summary>
    public static ConflatedStatus FromConfigurationState(string configurationStateCode)
    {
        return configurationStateCode switch
        {
            "C" => new ConflatedStatus(Current),
            "D" => new ConflatedStatus(Drifted),
            _ => new ConflatedStatus(Unknown)
        };
    }

    /// <summary>
    /// Precedence runs from activity, agent presence and agent health, through collection usage and
    /// roles, to execution state and finally configuration state. For example, an inactive server
    /// whose agent is failing still reports Disabled.
    /// </summary>
    public ConflatedStatus(Servers_Extended server)
    {
        this.Status = getStatus();
        string getStatus()
        {
            // first check related the server itself

            if (!server.Active_Indicator)
                return Disabled;

            if (server.HasNullAgent())
                return Unknown;

            // Agent status codes are examined only when the server has no local agent; an
            // unmatched code falls through to the later checks.
            if (!server.HasLocalAgent())
            {
                if (server.AgentStatus_Code == "E")
                    return AgentError;

                if (server.AgentStatus_Code == "P")
                    return AgentUpdating;

                if (server.AgentStatus_Code == "U")
                    return Unknown;
            }

            if (server.RoutineConfigurationUsage_Code == "N")
                return NoCollection;

            if (!server.HasRoles_Indicator)
                return NoRoles;

            // from here on, we either have a config or will in the future

            if (server.LatestCollection_Execution_Id == null)
                return Unknown;

            // likely collection or remediation

            if (server.LatestCollection_ExecutionRunState_Code == "X")
                return Collecting;

            // Run state is checked before outcome, so a collection still running reports
            // Collecting even when its status code is "E".
            if (server.LatestCollection_ExecutionStatus_Code == "E")
                return CollectionError;

            // A running remediation is also reported as Collecting.
            if (server.LatestRemediation_ExecutionRunState_Code == "X")
                return Collecting;

            // A pending remediation takes precedence over a remediation error, so a server with
            // both displays "Drifted" rather than "Error".
            if (server.PendingRemediation_Indicator)
                return PendingRemediation;

            if (server.LatestRemediation_ExecutionStatus_Code == "E")
                return RemediationError;

            // they're all good

            if (server.ConfigurationState_Code == "C")
                return Current;

            if (server.ConfigurationState_Code == "D")
                return Drifted;

            return Unknown;
        }
    }

    /// <summary>
    /// For a role-server link, only activity, agent error and configuration state are considered;
    /// any code other than "C" or "D" gives Unknown.
    /// </summary>
    public ConflatedStatus(ServerRoleServers_Extended role)
    {
        this.Status = getStatus();
        string getStatus()
        {
            if (!role.Active_Indicator)
                return Disabled;

            if (role.AgentStatus_Code == "E")
                return AgentError;

            if (role.ConfigurationState_Code == "C")
                return Current;

            if (role.ConfigurationState_Code == "D")
                return Drifted;

            return Unknown;
        }
    }

    /// <summary>
    /// ServerAgentError_Indicator is checked before Servers_Count, so it wins even for a role with
    /// zero servers.
    /// </summary>
    public ConflatedStatus(ServerRoles_Extended role)
    {
        this.Status = getStatus();
        string getStatus()
        {
            if (role.ServerAgentError_Indicator)
                return AgentError;

            if (role.Servers_Count == 0)
                return NoServers;

            if (role.LatestCollection_ExecutionRunState_Code == "X")
                return Collecting;

            // Either the indicator or the role's own latest collection status "E" gives
            // CollectionError.
            if (role.ServerCollectionError_Indicator || role.LatestCollection_ExecutionStatus_Code == "E")
                return CollectionError;

            if (role.LatestRemediation_ExecutionRunState_Code == "X")
                return Collecting;

            if (role.PendingRemediation_Indicator)
                return PendingRemediation;

            if (role.LatestRemediation_ExecutionStatus_Code == "E")
                return RemediationError;

            if (role.ConfigurationState_Code == "C")
                return Current;

            if (role.ConfigurationState_Code == "D")
                return Drifted;

            return Unknown;
        }
    }

    /// <summary>
    /// Environments use only the indicators, the server count and the configuration state, with no
    /// execution run-state checks.
    /// </summary>
    public ConflatedStatus(Environments_Extended env)
    {
        this.Status = getStatus();
        string getStatus()
        {
            if (env.ServerAgentError_Indicator)
                return AgentError;
            if (env.Servers_Count == 0)
                return NoServers;
            if (env.ServerCollectionError_Indicator)
                return CollectionError;
            if (env.ConfigurationState_Code == "C")
                return Current;
            if (env.ConfigurationState_Code == "D")
                return Drifted;
            return Unknown;
        }
    }


    /// <summary>
    /// Uses the same label lookup as CreateInfoBlock, so all three error statuses print as "Error".
    /// </summary>
    public override string ToString()
    {
        var property = typeof(ConflatedStatus).GetProperty(this.Status, System.Reflection.BindingFlags.Static | System.Reflection.BindingFlags.Public)!;
        return property.GetCustomAttribute<DisplayNameAttribute>()?.DisplayName ?? property.Name;
    }


    /// <summary>
    /// Reached only through IComparable&lt;ConflatedStatus&gt;, for example by the default comparer
    /// when sorting; a null other sorts before any instance.
    /// </summary>
    int IComparable<ConflatedStatus>.CompareTo(ConflatedStatus? other)
    {
        if (other == null)
            return 1;

        if (other.Status == this.Status)
            return 0;

        // Without binding flags this lists public instance and static properties together,
        // including IsDisabled and Status, and each status ranks by its name's index in that list.
        var fields = typeof(ConflatedStatus).GetProperties()
            .Select(p => p.Name)
            .ToList();

        return fields.IndexOf(this.Status).CompareTo(fields.IndexOf(other.Status));
    }
    /// <summary>
    /// Equality and the hash code both depend only on Status, so instances built from different
    /// entity types with the same result compare equal.
    /// </summary>
    bool IEquatable<ConflatedStatus>.Equals(ConflatedStatus? other) => this.Status == other?.Status;
    public override int GetHashCode() => this.Status.GetHashCode();
}
