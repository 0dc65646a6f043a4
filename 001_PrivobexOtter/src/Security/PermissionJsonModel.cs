/*
 * Represents one task permission as JSON: which principal it names, whether that principal is a
 * user or a group, whether it grants or restricts, and an optional environment. The constructor
 * maps a row from the privilege view, ValidateForImport checks an imported entry, and equality
 * lets lists of permissions find duplicates.
 */
using System;
using System.Collections.Generic;
using Privobex.Otter.Data;
using static Privobex.Otter.Data.Tables;
using Newtonsoft.Json;

namespace Privobex.Otter.Security;

public sealed class PermissionJsonModel : IEquatable<PermissionJsonModel>
{
    /// <summary>
    /// With DefaultValueHandling.Ignore, null strings and false flags are left out of the JSON, so
    /// a grant to a group writes neither flag.
    /// </summary>
    [JsonProperty("principalName", DefaultValueHandling = DefaultValueHandling.Ignore)]
    public string PrincipalName { get; set; }
    [JsonProperty("isUser", DefaultValueHandling = DefaultValueHandling.Ignore)]
    public bool IsUser { get; set; }
    [JsonProperty("restrict", DefaultValueHandling = DefaultValueHandling.Ignore)]
    public bool Restrict { get; set; }
    [JsonProperty("environmentName", DefaultValueHandling = DefaultValueHandling.Ignore)]
    public string EnvironmentName { get; set; }

    public PermissionJsonModel()
    {
    }
    public PermissionJsonModel(Privileges_Extended p)
    {
        this.PrincipalName = p.Principal_Name;
        // Only the code "U" marks a user, and every other code is treated as a group. Any
        // privilege code other than "G" becomes a restriction.
        this.IsUser = p.PrincipalType_Code == "U";
        this.Restrict = p.PrivilegeType_Code != "G";
        this.EnvironmentName = p.Environment_Name;
    }

    /// <summary>
    /// Principal names and environments are compared ignoring case in the invariant culture. Both
    /// arguments, and privilege1's principal name, must be non-null.
    /// </summary>
    public static bool Equals(PermissionJsonModel privilege1, PermissionJsonModel privilege2)
    {
        if (!privilege1.PrincipalName.Equals(privilege2.PrincipalName, StringComparison.InvariantCultureIgnoreCase))
            return false;
        if (privilege1.IsUser != privilege2.IsUser)
            return false;
        if (privilege1.Restrict != privilege2.Restrict)
            return false;
        // A null environment is equal only to another null environment.
        if (!string.Equals(privilege1.EnvironmentName, privilege2.EnvironmentName, StringComparison.InvariantCultureIgnoreCase))
            return false;

        return true;
    }
    public bool Equals(PermissionJsonModel other) => Equals(this, other);
    public override bool Equals(object obj) => this.Equals(obj as PermissionJsonModel);
    /// <summary>
    /// Combines the four fields by repeated multiply-and-add, starting from a fixed seed.
    /// </summary>
    public override int GetHashCode()
    {
        var num = -1911770394;
        num = num * -1521134295 + EqualityComparer<string>.Default.GetHashCode(this.PrincipalName);
        num = num * -1521134295 + this.IsUser.GetHashCode();
        num = num * -1521134295 + this.Restrict.GetHashCode();
        return num * -1521134295 + EqualityComparer<string>.Default.GetHashCode(this.EnvironmentName);
    }

    /// <summary>
    /// Whitespace-only principal names are rejected, as well as null or empty ones.
    /// </summary>
    public void ValidateForImport()
    {
        if (string.IsNullOrWhiteSpace(this.PrincipalName))
            throw new InvalidOperationException("Missing principal name property.");
    }
}
