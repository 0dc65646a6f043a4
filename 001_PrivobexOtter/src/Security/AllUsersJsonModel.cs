/*
 * Holds the full set of users and group names as one JSON document, built either from database
 * rows or by Newtonsoft deserialization, and checks it before import. The data constructor pairs
 * each user row with its membership rows. Write and ToString serialize the whole object through a
 * single JsonSerializer. ValidateForImport must run before the arrays are relied on, because it
 * first replaces null arrays with empty ones and then rejects null entries, blank names,
 * duplicates, reserved names and unknown group references.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Privobex.Extensibility.UserDirectories;
using Privobex.Otter.Data;
using static Privobex.Otter.Data.Tables;
using Newtonsoft.Json;

namespace Privobex.Otter.Security;

public sealed class AllUsersJsonModel : IEquatable<AllUsersJsonModel>
{
    /// <summary>
    /// Built-in user names that an imported file may not reuse; import compares against them
    /// ignoring case.
    /// </summary>
    internal static IEnumerable<string> ReservedUserNames { get; } =
    [
        UserDirectory.AnonymousUser.Name,
        UserDirectory.ApiKeyUser.Name
    ];

    /// <summary>
    /// Built-in group names: imported groups may not take them, but any user may list them as
    /// memberships.
    /// </summary>
    internal static IEnumerable<string> ReservedGroupNames =
    [
        UserDirectory.EveryoneGroup.Name,
        UserDirectory.AuthenticatedGroup.Name
    ];

    /// <summary>
    /// Leaves both arrays null until a deserializer or caller sets them.
    /// </summary>
    public AllUsersJsonModel()
    {
    }
    public AllUsersJsonModel(IList<Tables.Users> users, IList<UserGroups> userGroups, IList<Groups> groups, bool hidePasswordBytes = false)
    {
        // GroupJoin matches membership rows to users by User_Name with default string equality, so
        // a user without rows still appears, with an empty group list; hidePasswordBytes passes
        // through to leave hash and salt unset.
        this.Users = users.GroupJoin(
            userGroups,
            u => u.User_Name,
            g => g.User_Name,
            (u, ugroups) => new UserJsonModel(u, ugroups, hidePasswordBytes)
        ).ToArray();

        this.Groups = groups.Select(g => g.Group_Name).ToArray() ?? [];
    }

    [JsonProperty("users")]
    public UserJsonModel[] Users { get; set; }
    [JsonProperty("groups")]
    public string[] Groups { get; set; }

    /// <summary>
    /// Compares users and groups as unordered collections; two references to the same model are
    /// equal, and a null against a non-null model is unequal.
    /// </summary>
    public static bool Equals(AllUsersJsonModel model1, AllUsersJsonModel model2)
    {
        if (ReferenceEquals(model1, model2))
            return true;
        if (model1 == null | model2 == null)
            return false;

        if (!AreEquivalent(model1.Users, model2.Users))
            return false;
        if (!AreEquivalent(model1.Groups, model2.Groups))
            return false;

        return true;
    }
    public bool Equals(AllUsersJsonModel other) => Equals(this, other);
    public override bool Equals(object obj) => this.Equals(obj as AllUsersJsonModel);
    /// <summary>
    /// Only the array lengths feed the hash, which keeps it consistent with Equals because
    /// equivalent arrays have equal lengths. Example: 3 users and 2 groups give (3 &lt;&lt; 10) | 2
    /// = 3074.
    /// </summary>
    public override int GetHashCode() => ((this.Users?.Length ?? 0) << 10) | (this.Groups?.Length ?? 0);

    public void Write(JsonTextWriter writer)
    {
        // A new default serializer is used, so the output is shaped only by the JsonProperty
        // attributes.
        var serializer = new JsonSerializer();
        serializer.Serialize(writer, this);
    }
    /// <summary>
    /// The JsonTextWriter is not disposed, so the caller's TextWriter stays open after writing.
    /// </summary>
    public void Write(TextWriter writer, bool indent)
    {
        var json = new JsonTextWriter(writer)
        {
            Formatting = indent ? Formatting.Indented : Formatting.None
        };

        this.Write(json);
    }

    public override string ToString()
    {
        using var writer = new StringWriter();
        this.Write(writer, true);
        writer.Flush();
        return writer.ToString();
    }

    /// <summary>
    /// A null array counts as empty. Every item of array1 must be found in array2 by Array.IndexOf,
    /// which uses the items' equality, and order is ignored. Example: [a,b] against [b,a] passes,
    /// while [a,b] against [a,c] fails on b.
    /// </summary>
    internal static bool AreEquivalent<T>(T[] array1, T[] array2) where T : System.IEquatable<T>
    {
        int count = array1?.Length ?? 0;
        if (count != (array2?.Length ?? 0))
            return false;

        if (count > 0)
        {
            foreach (var item in array1)
            {
                if (Array.IndexOf(array2, item) < 0)
                    return false;
            }
        }

        return true;
    }

    public void ValidateForImport()
    {
        // Null arrays become empty so the checks below can loop without null tests.
        if (this.Users == null) this.Users = [];
        if (this.Groups == null) this.Groups = [];

        ValidateUniqueNames(this.Users);
        ValidateUniqueGroupNames(this.Groups);
        // Valid memberships are the reserved groups plus this file's own groups, matched ignoring
        // case, so a user naming any other group causes a throw.
        var validNames = new HashSet<string>(ReservedGroupNames.Concat(this.Groups), StringComparer.OrdinalIgnoreCase);
        var validUserNames = new HashSet<string>(ReservedUserNames, StringComparer.OrdinalIgnoreCase);
        foreach (var user in this.Users)
        {
            // Per-user field checks run first, so a missing display name or password fails before
            // the user's groups are examined.
            user.ValidateForImport();
            if (validUserNames.Contains(user.UserName))
                throw new InvalidOperationException("Cannot import user \"" + user.UserName + "\" because it has the same name as a reserved user name");
            var invalidGroup = GetFirstInvalidName(user.Groups, validNames);
            if (invalidGroup != null)
                throw new InvalidOperationException($"Unknown group \"{invalidGroup}\" specified in user {user.UserName}.");
        }
        // A group in this file may not have a reserved group name; comparison is
        // case-insensitive.
        var invalidReserved = this.Groups.FirstOrDefault(g => ReservedGroupNames.Contains(g, StringComparer.OrdinalIgnoreCase));
        if (invalidReserved != null)
            throw new InvalidOperationException("Cannot import group \"" + invalidReserved + "\" because it has the same name as a reserved group name");
    }
    /// <summary>
    /// Rejects null entries, empty names and names repeated ignoring case, such as "Ann" and "ann".
    /// </summary>
    private static void ValidateUniqueNames(UserJsonModel[] items)
    {
        var names = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

        foreach (var item in items)
        {
            if (item == null)
                throw new InvalidOperationException("Null value in list of users.");
            if (string.IsNullOrEmpty(item.UserName))
                throw new InvalidOperationException("Missing name of user.");
            if (!names.Add(item.UserName))
                throw new InvalidOperationException("Duplicate user: " + item.UserName);
        }
    }
    private static void ValidateUniqueGroupNames(string[] items)
    {
        var names = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

        foreach (var item in items)
        {
            if (item == null)
                throw new InvalidOperationException("Null value in list of groups.");
            if (string.IsNullOrEmpty(item))
                throw new InvalidOperationException("Missing name of group.");
            if (!names.Add(item))
                throw new InvalidOperationException("Duplicate group: " + item);
        }
    }
    /// <summary>
    /// Returns the first name that is not in validNames, or null when every name is found.
    /// </summary>
    private static string GetFirstInvalidName(IEnumerable<string> names, HashSet<string> validNames)
    {
        foreach (var name in names)
        {
            if (!validNames.Contains(name)) return name;
        }

        return null;
    }
}
