/*
 * Answers user and group queries against one LDAP or Active Directory tree. It builds LDAP filter
 * strings from the configurable attribute names and filter bases, then runs them through
 * DirectorySearcher. Public lookups escape their input with Escape and pass it to
 * CreateUserSearcher or CreateGroupSearcher, which AND it with a filter base and share
 * CreateSearcher's root, sort and loaded attributes. Hits are turned into LdapUser or
 * BasicGroupInfo. Each LdapUser starts with its direct memberof groups and, on its first
 * membership miss, climbs parent groups through GetParentGroupsOfUser and GetParentGroupsOfGroup,
 * while GetGroupMembers walks the other way, from a group down to its users.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.DirectoryServices;
using System.Linq;
using System.Security.Principal;
using Privobex.Extensibility.UserDirectories;
using Privobex.Serialization;

namespace Privobex.Otter.Security.UserDirectories;

/// <summary>
/// Active Directory implementation of <see cref="UserDirectory"/>.
/// </summary>
[DisplayName("V1: LDAP or Single Domain Active Directory (Legacy)")]
[Description("Otter will use the user and group information of a single domain or a generic LDAP directory.")]
public sealed class LdapDirectory : LdapDirectoryBase
{
    /// <summary>
    /// Gets or sets the root path of the directory.
    /// </summary>
    [Persistent]
    public string SearchRootPath { get; set; }
    /// <summary>
    /// Gets or sets the LDAP attribute name of the property holding the user name. Defaults to sAMAccountName.
    /// </summary>
    [Persistent]
    public string UserNamePropertyName { get; set; } = "sAMAccountName";
    /// <summary>
    /// Gets or sets the LDAP attribute name of the property holding the group name. Defaults to name.
    /// </summary>
    [Persistent]
    public string GroupNamePropertyName { get; set; } = "name";
    /// <summary>
    /// Gets or sets the LDAP attribute name of the property holding the user's full name. Defaults to displayName.
    /// </summary>
    [Persistent]
    public string DisplayNamePropertyName { get; set; } = "displayName";
    /// <summary>
    /// Gets or sets the LDAP attribute name of the property holding the user's email address. Defaults to mail.
    /// </summary>
    [Persistent]
    public string EmailAddressPropertyName { get; set; } = "mail";
    /// <summary>
    /// Gets or sets the LDAP attribute name of the property holding the list of groups a user belongs to. Defaults to memberof.
    /// </summary>
    [Persistent]
    public string GroupNamesPropertyName { get; set; } = "memberof";
    /// <summary>
    /// Base filter string used when searching for users.
    /// </summary>
    [Persistent]
    public string UsersFilterBase { get; set; } = "(objectCategory=user)";
    /// <summary>
    /// Base filter string used when searching for groups.
    /// </summary>
    [Persistent]
    public string GroupsFilterBase { get; set; } = "(objectCategory=group)";

    /// <inheritdoc />
    public override Documentation.RichDescription GetDescription()
    {
        return new Documentation.RichDescription(new Documentation.UnprocessedText("V1: LDAP Provider (Legacy)"));
    }
    /// <inheritdoc />
    public override IUserDirectoryUser TryGetUser(string userName)
    {
        // Empty names throw ArgumentNullException just as null does, whereas FindUsers returns an
        // empty sequence for an empty term.
        if (string.IsNullOrEmpty(userName))
            throw new ArgumentNullException(nameof(userName));

        // Escaping makes a name such as "a*b" become "a\2ab", so it matches literally instead of
        // acting as a wildcard; CreateUserSearcher then ANDs the clause with UsersFilterBase.
        using (var searcher = this.CreateUserSearcher("(" + this.UserNamePropertyName + "=" + LdapDirectoryBase.Escape(userName) + ")"))
        {
            // FindOne takes the first hit, so if several entries share the name only one of them
            // is returned.
            var result = searcher.FindOne();
            if (result == null)
                return null;

            return this.CreateUserFromSearchResult(result);
        }
    }
    /// <inheritdoc />
    public override IUserDirectoryUser TryGetAndValidateUser(string userName, string password)
    {
        if (string.IsNullOrEmpty(userName))
            throw new ArgumentNullException(nameof(userName));

        var escapedUserName = LdapDirectoryBase.Escape(userName);

        // Binds with the caller's credentials, so the search itself acts as the password check;
        // the user name is passed unescaped to the bind and escaped only inside the filter.
        using (var entry = new DirectoryEntry(AH.NullIf(this.SearchRootPath, string.Empty), userName, password))
        using (var searcher = new DirectorySearcher(entry, this.UserNamePropertyName + "=" + escapedUserName))
        {
            try
            {
                var result = searcher.FindOne();
                if (result == null)
                    return null;

                return this.CreateUserFromSearchResult(result);
            }
            catch (DirectoryServicesCOMException)
            {
                return null;
            }
        }
    }
    /// <inheritdoc />
    public override IUserDirectoryGroup TryGetGroup(string groupName)
    {
        if (string.IsNullOrEmpty(groupName))
            throw new ArgumentNullException(nameof(groupName));

        groupName = LdapDirectoryBase.Escape(groupName);
        // For "Admins" this gives "(CN=Admins)", matching on the common name rather than on
        // GroupNamePropertyName.
        var ldapWhere = string.Format("(CN={0})", groupName);

        using (var searcher = this.CreateGroupSearcher(ldapWhere))
        {
            if (!string.IsNullOrEmpty(this.SearchRootPath))
            {
                searcher.SearchRoot = new DirectoryEntry(this.SearchRootPath);
            }

            // Replaces the combined filter from CreateGroupSearcher with the CN clause ANDed with
            // the group filter base, so only groups match.
            searcher.Filter = string.Format("(&{0}{1})", ldapWhere, this.GroupsFilterBase);

            var result = searcher.FindOne();

            // The group's name is read from UserNamePropertyName, so a hit lacking that attribute
            // is treated as not found.
            if (result == null || result.Properties[this.UserNamePropertyName].Count == 0)
                return null;

            return new BasicGroupInfo(result.Properties[this.UserNamePropertyName][0].ToString());
        }
    }
    /// <inheritdoc />
    public override IEnumerable<IUserDirectoryUser> FindUsers(string searchTerm)
    {
        if (string.IsNullOrEmpty(searchTerm))
            return Enumerable.Empty<IUserDirectoryUser>();

        // escape special characters
        searchTerm = LdapDirectoryBase.Escape(searchTerm);
        // Builds a prefix match on the user name first; the next two steps wrap it in ORs. For
        // "jo" with defaults the result is
        // "|(mail=jo*)(|(displayName=jo*)(sAMAccountName=jo*))".
        var ldapWhere = string.Format("{0}={1}*", this.UserNamePropertyName, searchTerm);
        // search any user whose name or e-mail address matches string
        ldapWhere = string.Format(@"|({0}={1}*)({2})", this.DisplayNamePropertyName, searchTerm, ldapWhere);
        ldapWhere = string.Format(@"|({0}={1}*)({2})", this.EmailAddressPropertyName, searchTerm, ldapWhere);

        var users = new List<LdapUser>();
        // CreateUserSearcher puts the OR expression inside parentheses and ANDs it with
        // UsersFilterBase.
        using (var searcher = this.CreateUserSearcher(ldapWhere))
        {
            // All matches are copied into the list before the result collection is disposed, so
            // the returned sequence does not depend on the searcher.
            using var results = searcher.FindAll();
            foreach (SearchResult result in results)
            {
                users.Add(this.CreateUserFromSearchResult(result));
            }
        }

        return users;
    }
    /// <inheritdoc />
    public override IEnumerable<IUserDirectoryGroup> FindGroups(string searchTerm)
    {
        // Whitespace-only terms return nothing here, whereas FindUsers rejects only null or empty
        // terms.
        if (string.IsNullOrWhiteSpace(searchTerm))
            return Enumerable.Empty<IUserDirectoryGroup>();

        searchTerm = LdapDirectoryBase.Escape(searchTerm);
        // A prefix match on the common name: "adm" gives "(CN=adm*)", which CreateGroupSearcher
        // then ANDs with GroupsFilterBase.
        var ldapWhere = string.Format("(CN={0}*)", searchTerm);

        var groups = new List<BasicGroupInfo>();

        using (var searcher = this.CreateGroupSearcher(ldapWhere))
        {
            using var results = searcher.FindAll();
            foreach (SearchResult result in results)
            {
                // Hits lacking UserNamePropertyName are skipped rather than returned with an empty
                // name.
                if (result.Properties[this.UserNamePropertyName].Count > 0)
                {
                    groups.Add(new BasicGroupInfo(result.Properties[this.UserNamePropertyName][0].ToString()));
                }
            }
        }

        return groups;
    }
    /// <inheritdoc />
    public override IUserDirectoryUser TryParseLogonUser(string logonUser)
    {
        if (string.IsNullOrEmpty(logonUser))
            throw new ArgumentNullException(nameof(logonUser));

        var domainUser = DomainId.Parse(logonUser);
        // Only a successfully parsed value is looked up, by its Id, through TryGetUser; otherwise
        // the result is null.
        if (domainUser != null)
        {
            return this.TryGetUser(domainUser.Id);
        }

        return null;
    }

    /// <inheritdoc />
    public override IEnumerable<IUserDirectoryUser> GetGroupMembers(string groupName)
    {
        if (string.IsNullOrEmpty(groupName))
            throw new ArgumentNullException(nameof(groupName));

        return this.GetGroupMembersInternal(groupName);
    }

    /// <summary>
    /// Walks depth-first from the named account. Each popped name is resolved to a user or a group;
    /// groups push their members and users are collected, so nested groups contribute their users
    /// and the groups themselves never appear in the result.
    /// </summary>
    private IEnumerable<IUserDirectoryUser> GetGroupMembersInternal(string samAccountName)
    {
        var discoveredGroupMembers = new List<IUserDirectoryUser>();
        var discoveryStack = new Stack<string>();
        // Ignores case, so "JDoe" and "jdoe" count as one user.
        var discoveredUsers = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        // Groups already expanded, so a group that contains itself, directly or through nesting,
        // or is reached twice is expanded only once.
        var discoveredGroups = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

        discoveryStack.Push(samAccountName);
        // Counts popped entries; the 10000th pop throws, which bounds the work on very large or
        // cyclic trees.
        int safetyInt = 10000;
        while (discoveryStack.Count > 0)
        {
            if (--safetyInt == 0)
            {
                throw new InvalidOperationException("10000 users and groups were iterated attempting to get LDAP group members.");
            }

            var current = discoveryStack.Pop();

            if (string.IsNullOrEmpty(current))
                continue;

            // through LDAP, get the type (user/group) for the specified SamName
            using (var searcher = new DirectorySearcher("(&(|(objectCategory=user)(objectCategory=group))(samAccountName=" + Escape(current) + "))"))
            {
                // This searcher does not come from CreateSearcher, so SearchRootPath and the
                // configured attribute names and filter bases do not apply; it always matches
                // samAccountName among users and groups.
                var result = searcher.FindOne();
                if (result == null)
                    continue;

                // if group, iterate group members by pushing members onto the stack for later processing 
                // if user, add user to list of members, accounting for case where member represents multiple groups

                if (result.Properties["objectclass"].Contains("group"))
                {
                    if (discoveredGroups.Contains(current))
                        continue;

                    // A group without a member attribute is skipped before being recorded in
                    // discoveredGroups, so it is looked up again each time it is reached.
                    if (!result.Properties.Contains("member"))
                        continue;

                    discoveredGroups.Add(current);

                    foreach (var member in result.Properties["member"])
                    {
                        // use DirectoryEntry vs use Searcher for perormance
                        using (var dirEntry = new DirectoryEntry("LDAP://" + member.ToString()))
                        {
                            if (dirEntry.Properties.Contains("samaccountname"))
                            {
                                var samName = dirEntry.Properties["samaccountname"].Value.ToString();
                                // The stack pops the most recently pushed name first, so nested
                                // groups are explored depth-first.
                                discoveryStack.Push(samName);
                            }
                        }
                    }
                }
                else
                {
                    // HashSet.Add returns false for a repeat, so a user reached through several
                    // groups appears once.
                    if (!discoveredUsers.Add(current))
                        continue;

                    discoveredGroupMembers.Add(this.CreateUserFromSearchResult(result));
                }
            }
        }

        // The projection hands callers a sequence rather than the List instance itself.
        return discoveredGroupMembers.Select(u => u);
    }

    /// <summary>
    /// Finds the user by UserNamePropertyName, adds each of its memberof groups to groupList and,
    /// when recurse is true, climbs from each newly added group; groupList is the accumulator
    /// shared by the whole recursion.
    /// </summary>
    private void GetParentGroupsOfUser(string userName, HashSet<string> groupList, bool recurse)
    {
        string escapedUserName = Escape(userName);
        using (var searcher = this.CreateUserSearcher(string.Format("({0}={1})", this.UserNamePropertyName, escapedUserName)))
        {
            var result = searcher.FindOne();
            if (result == null)
                return;

            foreach (var group in ExtractGroups(result))
            {
                // Add returns false for a group already seen, which stops recursion there and
                // keeps cyclic nesting from looping forever.
                if (groupList.Add(group) && recurse)
                {
                    this.GetParentGroupsOfGroup(group, groupList, true);
                }
            }
        }
    }
    /// <summary>
    /// Like GetParentGroupsOfUser, but the entry is found by GroupNamePropertyName among groups;
    /// the name passed in is the CN taken by ExtractGroups, so the two must agree for the climb to
    /// continue.
    /// </summary>
    private void GetParentGroupsOfGroup(string userName, HashSet<string> groupList, bool recurse)
    {
        string escapedUserName = Escape(userName);
        using (var searcher = this.CreateGroupSearcher(string.Format("({0}={1})", this.GroupNamePropertyName, escapedUserName)))
        {
            var result = searcher.FindOne();
            if (result == null)
                return;

            foreach (var group in ExtractGroups(result))
            {
                if (groupList.Add(group) && recurse)
                {
                    this.GetParentGroupsOfGroup(group, groupList, true);
                }
            }
        }
    }

    private DirectorySearcher CreateSearcher()
    {
        // Sorts by "name" ascending and loads only the four configured attributes. ExtractGroups
        // reads the literal "memberof" attribute, so group lists appear only while
        // GroupNamesPropertyName names that attribute.
        var searcher = new DirectorySearcher
        {
            Sort = new SortOption("name", SortDirection.Ascending),
            PropertiesToLoad = { this.UserNamePropertyName, this.DisplayNamePropertyName, this.EmailAddressPropertyName, this.GroupNamesPropertyName }
        };

        if (!string.IsNullOrWhiteSpace(this.SearchRootPath))
        {
            searcher.SearchRoot = new DirectoryEntry(this.SearchRootPath);
        }

        return searcher;
    }
    private DirectorySearcher CreateUserSearcher(string filter = null)
    {
        if (string.IsNullOrEmpty(filter))
        {
            filter = this.UsersFilterBase;
        }
        else
        {
            // A non-empty filter is ANDed with UsersFilterBase; an empty or null one is replaced
            // by the base alone.
            filter = string.Format("(&({0})({1}))", filter, this.UsersFilterBase);
        }

        var searcher = this.CreateSearcher();
        searcher.Filter = filter;

        return searcher;
    }
    private DirectorySearcher CreateGroupSearcher(string filter = null)
    {
        if (string.IsNullOrEmpty(filter))
        {
            filter = this.UsersFilterBase;
        }
        else
        {
            // A non-empty filter is ANDed with GroupsFilterBase.
            filter = string.Format("(&({0})({1}))", filter, this.GroupsFilterBase);
        }

        var searcher = this.CreateSearcher();
        searcher.Filter = filter;

        return searcher;
    }
    private LdapUser CreateUserFromSearchResult(SearchResult sr)
    {
        // Missing attributes become empty strings through GetSearchResultPropertyValue; the user
        // gets its direct groups and a reference to this directory for later expansion.
        return new LdapUser(
            GetSearchResultPropertyValue(sr, this.UserNamePropertyName),
            GetSearchResultPropertyValue(sr, this.DisplayNamePropertyName),
            GetSearchResultPropertyValue(sr, this.EmailAddressPropertyName),
            ExtractGroups(sr),
            this
        );
    }

    /// <summary>
    /// Starts with the user's direct memberof groups and widens them once, on demand, to every
    /// ancestor group.
    /// </summary>
    private sealed class LdapUser : BasicUserInfo
    {
        private HashSet<string> groups;
        /// <summary>
        /// Set after the first expansion, so each user object queries the directory for ancestors
        /// at most once.
        /// </summary>
        private bool expanded;
        private LdapDirectory directory;

        public LdapUser(string name, string displayName, string emailAddress, HashSet<string> groups, LdapDirectory directory)
            : base(name, displayName, emailAddress)
        {
            this.groups = groups;
            this.directory = directory;
        }

        public override bool IsMemberOfGroup(string groupName)
        {
            if (this.groups.Contains(groupName))
                return true;

            // After expansion a miss returns false without another query.
            if (!this.expanded)
            {
                var allGroups = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

                // Re-finds the user by this.Name, the UserNamePropertyName value read when the
                // object was created, before climbing.
                this.directory.GetParentGroupsOfUser(this.Name, allGroups, true);

                // The expanded set replaces the direct one and still includes the direct groups,
                // because GetParentGroupsOfUser adds them before recursing.
                this.groups = allGroups;
                this.expanded = true;

                return allGroups.Contains(groupName);
            }

            return false;
        }
    }
}
