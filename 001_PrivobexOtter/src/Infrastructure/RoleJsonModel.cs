/*
 * Models a server role as JSON: its name, its variables and the names of the roles it depends on.
 * It is built from a role row and its dependency rows. Two models are equal when the base name and
 * variable checks pass and their dependency lists hold the same names in any order.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json.Serialization;
using static Privobex.Otter.Data.Tables;

namespace Privobex.Otter.Infrastructure;

#nullable enable

public sealed class RoleJsonModel : InfrastructureModelBase, IEquatable<RoleJsonModel>
{
    public RoleJsonModel()
    {
    }
    public RoleJsonModel(
        ServerRoles_Slim role,
        IEnumerable<ServerRoleDependencies_Extended> deps,
        IEnumerable<Data.Tables.Variables> variables)
        : base(role.ServerRole_Name, variables)
    {
        this.Id = role.ServerRole_Id;
        // Only the names of the dependency roles are kept, in the order the rows supply them.
        this.Dependencies = deps.Select(d => d.DependsOn_ServerRole_Name).ToArray()!;
    }

    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public string[]? Dependencies { get; set; }

    public static bool Equals(RoleJsonModel? role1, RoleJsonModel? role2)
    {
        if (!InternalEquals(role1, role2))
            return false;

        // Dependencies are compared only when both sides have an array. The lengths must match and
        // every name in role1 must appear in role2, so ["a","b"] matches ["b","a"].
        if (role1!.Dependencies is not null && role2!.Dependencies is not null)
        {
            if (role1.Dependencies.Length != role2.Dependencies.Length)
                return false;

            if (role1.Dependencies.Intersect(role2.Dependencies).Count() != role1.Dependencies.Length)
                return false;
        }

        return true;
    }
    public bool Equals(RoleJsonModel? other) => Equals(this, other);
    public override bool Equals(object? obj) => this.Equals(obj as RoleJsonModel);
    /// <summary>
    /// Models that are equal always share Name through InternalEquals, so hashing on Name alone
    /// agrees with Equals.
    /// </summary>
    public override int GetHashCode() => this.Name?.GetHashCode() ?? 0;
}
