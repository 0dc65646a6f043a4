/*
 * Represents one user for JSON import and export: name, display name, email, group names, and
 * either a plain password or stored hash and salt bytes. The constructor copies a database user
 * and its membership rows. ValidateForImport enforces which password fields may appear together,
 * and Equals compares every field, treating groups as an unordered set.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Privobex.Otter.Data;
using static Privobex.Otter.Data.Tables;
using Newtonsoft.Json;

namespace Privobex.Otter.Security;

public sealed class UserJsonModel : IEquatable<UserJsonModel>
{
    public UserJsonModel()
    {
    }
    /// <summary>
    /// With hidePasswordBytes true, hash and salt stay null, and DefaultValueHandling.Ignore leaves
    /// them out of the JSON. Password is never filled from the database. A null groups sequence
    /// leaves Groups null.
    /// </summary>
    public UserJsonModel(Tables.Users u, IEnumerable<UserGroups> groups, bool hidePasswordBytes = false)
    {
        this.UserName = u.User_Name;
        if (!hidePasswordBytes)
        {
            this.PasswordBytes = u.Password_Bytes;
            this.SaltBytes = u.Salt_Bytes;
        }
        this.DisplayName = u.Display_Name;
        this.EmailAddress = u.Email_Address;
        this.Groups = groups?.Select(g => g.Group_Name).ToArray();
    }

    [JsonProperty("userName", DefaultValueHandling = DefaultValueHandling.Ignore)]
    public string UserName { get; set; }
    [JsonProperty("displayName", DefaultValueHandling = DefaultValueHandling.Ignore)]
    public string DisplayName { get; set; }
    [JsonProperty("emailAddress", DefaultValueHandling = DefaultValueHandling.Ignore)]
    public string EmailAddress { get; set; }
    [JsonProperty("password", DefaultValueHandling = DefaultValueHandling.Ignore)]
    public string Password { get; set; }
    [JsonProperty("passwordBytes", DefaultValueHandling = DefaultValueHandling.Ignore)]
    public byte[] PasswordBytes { get; set; }
    [JsonProperty("saltBytes", DefaultValueHandling = DefaultValueHandling.Ignore)]
    public byte[] SaltBytes { get; set; }
    [JsonProperty("groups", DefaultValueHandling = DefaultValueHandling.Ignore)]
    public string[] Groups { get; set; }

    /// <summary>
    /// InternalEquals covers the name and group membership. The checks below add the stored bytes,
    /// display name, email and a distinct-group count, so [a,a] against [a,b] passes InternalEquals
    /// but fails the intersection.
    /// </summary>
    public static bool Equals(UserJsonModel user1, UserJsonModel user2)
    {
        if (!InternalEquals(user1, user2))
            return false;

        if (user1.UserName != user2.UserName)
            return false;

        // Byte arrays are compared by content; both null or equal bytes pass.
        if (!AH.Equals(user1.PasswordBytes, user2.PasswordBytes))
            return false;
        if (!AH.Equals(user1.SaltBytes, user2.SaltBytes))
            return false;
        if (user1.DisplayName != user2.DisplayName)
            return false;
        if (user1.EmailAddress != user2.EmailAddress)
            return false;
        var groupCount = user1.Groups?.Length ?? 0;
        if (groupCount != (user2.Groups?.Length ?? 0))
            return false;

        if (groupCount > 0 && user1.Groups.Intersect(user2.Groups).Count() != groupCount)
            return false;

        return true;
    }
    public bool Equals(UserJsonModel other) => Equals(this, other);
    public override bool Equals(object obj) => this.Equals(obj as UserJsonModel);
    /// <summary>
    /// The hash uses only UserName, which equal users share.
    /// </summary>
    public override int GetHashCode() => this.UserName?.GetHashCode() ?? 0;

    /// <summary>
    /// Exactly one of Password or PasswordBytes must be given, and a whitespace-only password
    /// counts as absent. Example: password "x" together with passwordBytes throws, passwordBytes
    /// without saltBytes throws, and password alone passes.
    /// </summary>
    public void ValidateForImport()
    {
        if (string.IsNullOrWhiteSpace(this.UserName))
            throw new InvalidOperationException("Missing user name property.");
        if (string.IsNullOrWhiteSpace(this.DisplayName))
            throw new InvalidOperationException("User " + this.UserName + " must include a display name property.");
        if (string.IsNullOrWhiteSpace(this.Password) && this.PasswordBytes == null)
            throw new InvalidOperationException("User " + this.UserName + " must include password or passwordBytes property");
        if (!string.IsNullOrWhiteSpace(this.Password) && this.PasswordBytes != null)
            throw new InvalidOperationException("User " + this.UserName + " can only include password or passwordBytes property, not both");
        if (this.PasswordBytes != null && this.SaltBytes == null)
            throw new InvalidOperationException("User " + this.UserName + " when importing with a passwordBytes property, saltBytes must also be set");
    }

    /// <summary>
    /// Null group arrays count as empty. Lengths must match, and each group of value1 must appear
    /// in value2, compared case-sensitively.
    /// </summary>
    internal static bool InternalEquals(UserJsonModel value1, UserJsonModel value2)
    {
        if (ReferenceEquals(value1, value2))
            return true;
        if (value1 == null | value2 == null)
            return false;

        if (value1.UserName != value2.UserName)
            return false;

        var groupCount = value1.Groups?.Length ?? 0;
        if (groupCount != (value2.Groups?.Length ?? 0))
            return false;

        if (groupCount > 0)
        {
            foreach (var r in value1.Groups)
            {
                if (!value2.Groups.Contains(r))
                    return false;
            }
        }

        return true;
    }
}
