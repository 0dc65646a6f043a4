/*
 * Represents a task and its permissions as JSON, built either from a role's name, description,
 * task rows and privilege rows, or by deserialization. Attributes hold task names and Permissions
 * hold PermissionJsonModel entries. ValidateForImport fills null arrays and rejects bad or
 * repeated entries. It also rejects a principal that is both granted and restricted in the same
 * environment. Equals compares attribute and permission sets without regard to order.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Privobex.Otter.Data;
using static Privobex.Otter.Data.Tables;
using Newtonsoft.Json;

namespace Privobex.Otter.Security;

public sealed class TaskJsonModel : IEquatable<TaskJsonModel>
{
    [JsonProperty("name", DefaultValueHandling = DefaultValueHandling.Ignore)]
    public string Name { get; set; }
    [JsonProperty("description", DefaultValueHandling = DefaultValueHandling.Ignore)]
    public string Description { get; set; }
    [JsonProperty("attributes", DefaultValueHandling = DefaultValueHandling.Ignore)]
    public string[] Attributes { get; set; }
    [JsonProperty("permissions", DefaultValueHandling = DefaultValueHandling.Ignore)]
    public PermissionJsonModel[] Permissions { get; set; }

    public TaskJsonModel()
    {
    }
    /// <summary>
    /// Rows with a null Task_Name are dropped from Attributes, and every privilege row becomes one
    /// permission.
    /// </summary>
    public TaskJsonModel(string role_Name, string role_Description, Privileges_Extended[] privileges_Extendeds, RoleTasks_Extended[] roleTasks_Extendeds)
    {
        this.Name = role_Name;
        this.Description = role_Description;
        this.Attributes = roleTasks_Extendeds.Where(r => r.Task_Name != null).Select(r => r.Task_Name).ToArray();
        this.Permissions = privileges_Extendeds.Select(p => new PermissionJsonModel(p)).ToArray();
    }

    /// <summary>
    /// InternalEquals already checks the name, attributes and permissions. The intersection below
    /// then requires the distinct shared attributes to number as many as role1's attributes.
    /// Example: [a,b] against [b,a] intersects to 2 and passes, while [a,a] against [a,b] passes
    /// InternalEquals but intersects to 1 and fails.
    /// </summary>
    public static bool Equals(TaskJsonModel role1, TaskJsonModel role2)
    {
        if (!InternalEquals(role1, role2))
            return false;

        if (role1.Name != role2.Name)
            return false;

        var roleTaskCount = role1.Attributes?.Length ?? 0;
        if (roleTaskCount != (role2.Attributes?.Length ?? 0))
            return false;
        if (roleTaskCount > 0 && role1.Attributes.Intersect(role2.Attributes).Count() != roleTaskCount)
            return false;

        return true;
    }
    public bool Equals(TaskJsonModel other) => Equals(this, other);
    public override bool Equals(object obj) => this.Equals(obj as TaskJsonModel);
    /// <summary>
    /// The hash uses only Name, so equal tasks, which share a Name, hash alike.
    /// </summary>
    public override int GetHashCode() => this.Name?.GetHashCode() ?? 0;

    public void ValidateForImport()
    {
        if (this.Attributes == null) this.Attributes = [];
        if (this.Permissions == null) this.Permissions = [];

        // Both lists are checked for nulls and duplicates before the per-permission checks below
        // run.
        this.ValidateUniqueTasks(this.Attributes);
        this.ValidateUniquePermissions(this.Permissions);
        foreach (var privilege in this.Permissions)
        {
            privilege.ValidateForImport();
            // Looks for a permission with the same principal, user flag and environment but the
            // opposite Restrict value. These comparisons are case-sensitive. Example: a grant and
            // a restriction for group "Dev", both with no environment, throw.
            if (this.Permissions.Any(p => p.PrincipalName == privilege.PrincipalName && p.IsUser == privilege.IsUser && p.EnvironmentName == privilege.EnvironmentName && p.Restrict != privilege.Restrict))
                throw new InvalidOperationException($"Conflicting permission on Task \"{this.Name}\" for {(privilege.IsUser ? "user" : "group")} \"{privilege.PrincipalName}\"");
        }
    }

    /// <summary>
    /// Attribute names must be non-null, non-empty and unique ignoring case.
    /// </summary>
    private void ValidateUniqueTasks(string[] items)
    {
        var names = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

        foreach (var item in items)
        {
            if (item == null)
                throw new InvalidOperationException("Null value in attribute list of task \"" + this.Name + "\".");
            if (string.IsNullOrEmpty(item))
                throw new InvalidOperationException("Missing name of attribute  task \"" + this.Name + "\".");
            if (!names.Add(item))
                throw new InvalidOperationException("Duplicate attribute for \"" + this.Name + "\": " + item);
        }
    }
    /// <summary>
    /// Duplicates are found with List.Contains, which uses PermissionJsonModel equality, so entries
    /// that differ only in the case of principal or environment count as duplicates. The cost grows
    /// with the square of the permission count.
    /// </summary>
    private void ValidateUniquePermissions(PermissionJsonModel[] items)
    {
        var names = new List<PermissionJsonModel>();

        foreach (var item in items)
        {
            if (item == null)
                throw new InvalidOperationException("Null value in list of permissions for task \"" + this.Name + "\".");
            if (string.IsNullOrEmpty(item.PrincipalName))
                throw new InvalidOperationException("Missing principal name of permission task \"" + this.Name + "\".");
            if (names.Contains(item))
                throw new InvalidOperationException("Duplicate permission for task \"" + this.Name + "\": " + item.PrincipalName);
            names.Add(item);
        }
    }

    /// <summary>
    /// Treats attributes and permissions as unordered: lengths must match, and each element of
    /// value1 must occur in value2, with permissions matched through their own Equals.
    /// </summary>
    internal static bool InternalEquals(TaskJsonModel value1, TaskJsonModel value2)
    {
        if (ReferenceEquals(value1, value2))
            return true;
        if (value1 == null | value2 == null)
            return false;

        if (value1.Name != value2.Name)
            return false;

        var taskCount = value1.Attributes?.Length ?? 0;
        if (taskCount != (value2.Attributes?.Length ?? 0))
            return false;

        if (taskCount > 0)
        {
            foreach (var r in value1.Attributes)
            {
                if (!value2.Attributes.Contains(r))
                    return false;
            }
        }

        var permissionCount = value1.Permissions?.Length ?? 0;
        if (permissionCount != (value2.Permissions?.Length ?? 0))
            return false;

        if (permissionCount > 0)
        {
            foreach (var r in value1.Permissions)
            {
                if (!value2.Permissions.Contains(r))
                    return false;
            }
        }

        return true;
    }
}
