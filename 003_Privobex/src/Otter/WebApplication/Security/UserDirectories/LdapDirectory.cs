/*
 * Looks up users and groups in an LDAP directory through System.DirectoryServices, using persisted
 * attribute names and base filters that can be configured. Most lookups build their searcher
 * through CreateUserSearcher or CreateGroupSearcher, which AND the caller's filter with a base
 * filter and apply CreateSearcher's shared settings. Matches become LdapUser objects via
 * CreateUserFromSearchResult, which records the user's direct groups from memberof. LdapUser
 * expands these to nested groups on its first failed membership check, through
 * GetParentGroupsOfUser and GetParentGroupsOfGroup. Listing a group's members walks the membership
 * graph with a stack and visited sets, and caller text goes through the base class's Escape before
 * it enters any filter.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.DirectoryServices;
using Privobex.Otter.Extensibility.UserDirectories;
using Privobex.Serialization;

namespace Privobex.Otter.WebApplication.Security.UserDirectories
{
    internal sealed class LdapDirectory : LdapDirectoryBase
    {
        /// <summary>
        /// When empty or whitespace, CreateSearcher leaves SearchRoot unset and searches run
        /// against the searcher's default root.
        /// </summary>
        [Persistent]
        public string SearchRootPath { get; set; }
        [Persistent]
        public string UserNamePropertyName { get; set; }
        [Persistent]
        public string GroupNamePropertyName { get; set; }
        [Persistent]
        public string DisplayNamePropertyName { get; set; }
        [Persistent]
        public string EmailAddressPropertyName { get; set; }
        [Persistent]
        public string GroupNamesPropertyName { get; set; }
        [Persistent]
        public string UsersFilterBase { get; set; }
        [Persistent]
        public string GroupsFilterBase { get; set; }

        /// <summary>
        /// The defaults are Active Directory attribute names and object categories; persisted
        /// values replace them.
        /// </summary>
        public LdapDirectory()
        {
            this.UserNamePropertyName = "sAMAccountName";
            this.GroupNamePropertyName = "name";
            this.DisplayNamePropertyName = "displayName";
            this.EmailAddressPropertyName = "mail";
            this.GroupNamesPropertyName = "memberof";
            this.UsersFilterBase = "(objectCategory=user)";
            this.GroupsFilterBase = "(objectCategory=group)";
        }

        public override string GetDescription()
        {
            return "LDAP";
        }

        /// <summary>
        /// For "jdoe", CreateUserSearcher receives "(sAMAccountName=jdoe)" and searches
        /// "(&amp;((sAMAccountName=jdoe))((objectCategory=user)))"; returns null when nothing
        /// matches.
        /// </summary>
        public override IUserDirectoryUser TryGetUser(string userName)
        {
            if (string.IsNullOrEmpty(userName))
                throw new ArgumentNullException("userName");

            using (var ds = CreateUserSearcher("(" + this.UserNamePropertyName + "=" + Escape(userName) + ")"))
            {
                var result = ds.FindOne();
                if (result == null)
                    return null;

                return this.CreateUserFromSearchResult(result);
            }
        }

        /// <summary>
        /// Binds with the caller's credentials, so the search itself checks the password; a
        /// DirectoryServicesCOMException, which a failed bind raises, returns null like an unknown
        /// user. This searcher does not go through CreateUserSearcher, so UsersFilterBase, the sort
        /// and the property list are not applied.
        /// </summary>
        public override IUserDirectoryUser TryGetAndValidateUser(string userName, string password)
        {
            if (string.IsNullOrEmpty(userName))
                throw new ArgumentNullException("userName");

            userName = Escape(userName);

            using (var de = new DirectoryEntry(AH.NullIf(this.SearchRootPath, string.Empty), userName, password))
            using (var searcher = new DirectorySearcher(de, this.UserNamePropertyName + "=" + userName))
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

        public override IUserDirectoryGroup TryGetGroup(string groupName)
        {
            if (string.IsNullOrEmpty(groupName))
                throw new ArgumentNullException("groupName");

            groupName = Escape(groupName);

            var filter = string.Format("(CN={0})", groupName);

            using (var ds = this.CreateGroupSearcher(filter))
            {
                if (!string.IsNullOrEmpty(this.SearchRootPath))
                    ds.SearchRoot = new DirectoryEntry(this.SearchRootPath);

                // Replaces the filter CreateGroupSearcher set, so the search runs
                // "(&(CN=name)(objectCategory=group))" with the default settings.
                ds.Filter = string.Format("(&{0}{1})", filter, this.GroupsFilterBase);

                var result = ds.FindOne();
                // The returned group name is read from the UserNamePropertyName attribute; a group
                // without that attribute yields null.
                if (result == null || result.Properties[this.UserNamePropertyName].Count == 0)
                    return null;

                return new BasicGroupInfo(result.Properties[this.UserNamePropertyName][0].ToString());
            }
        }

        public override IEnumerable<IUserDirectoryUser> FindUsers(string searchTerm)
        {
            if (string.IsNullOrEmpty(searchTerm))
                return Enumerable.Empty<IUserDirectoryUser>();

            // Escaping first turns any '*' in the term into "\2a", so only the '*' added below
            // acts as a wildcard and every match is a prefix match.
            searchTerm = Escape(searchTerm);

            var filter = string.Format("({0}={1}*)", this.UserNamePropertyName, searchTerm);
            filter = string.Format("|({0}={1}*)({2})", this.DisplayNamePropertyName, searchTerm, filter);
            // For "ab" the filter is now "|(mail=ab*)(|(displayName=ab*)((sAMAccountName=ab*)))";
            // CreateUserSearcher wraps it as "(&(...)((objectCategory=user)))", matching any of
            // the three attributes.
            filter = string.Format("|({0}={1}*)({2})", this.EmailAddressPropertyName, searchTerm, filter);

            var users = new List<LdapUser>();

            // All results are copied into the list before the searcher is disposed, so the
            // returned sequence does not depend on the searcher.
            using (var ds = this.CreateUserSearcher(filter))
            foreach (SearchResult result in ds.FindAll())
            {
                users.Add(this.CreateUserFromSearchResult(result));
            }

            return users;
        }

        public override IEnumerable<IUserDirectoryGroup> FindGroups(string searchTerm)
        {
            // Whitespace-only terms return nothing here, whereas FindUsers searches with them.
            if (string.IsNullOrWhiteSpace(searchTerm))
                return Enumerable.Empty<IUserDirectoryGroup>();

            searchTerm = Escape(searchTerm);

            var filter = string.Format("(CN={0}*)", searchTerm);

            var groups = new List<BasicGroupInfo>();

            using (var ds = this.CreateGroupSearcher(filter))
            foreach (SearchResult result in ds.FindAll())
            {
                // Groups without the UserNamePropertyName attribute are left out.
                if (result.Properties[this.UserNamePropertyName].Count > 0)
                {
                    groups.Add(new BasicGroupInfo(result.Properties[this.UserNamePropertyName][0].ToString()));
                }
            }

            return groups;
        }
        public override IUserDirectoryUser TryParseLogonUser(string logonUser)
        {
            if (string.IsNullOrEmpty(logonUser))
                throw new ArgumentNullException("logonUser");

            // Passes the Id from DomainId.Parse to TryGetUser; the domain part plays no role in
            // the lookup.
            var parsed = DomainId.Parse(logonUser);
            if (parsed != null)
                return this.TryGetUser(parsed.Id);
            
            return null;
        }
        
        public override IEnumerable<IUserDirectoryUser> GetGroupMembers(string groupName)
        {
            if (string.IsNullOrEmpty(groupName))
                throw new ArgumentNullException("groupName");

            return this.GetGroupMembersInternal(groupName);
        }

        /// <summary>
        /// Depth-first walk: each popped name is looked up, a group pushes its members' account
        /// names and a user is added to the result. The groups set keeps a group from being
        /// expanded twice, so nested or cyclic groups terminate, and users1 keeps each user to one
        /// entry. The safety counter throws on the 10000th popped name.
        /// </summary>
        private IEnumerable<IUserDirectoryUser> GetGroupMembersInternal(string samAccountName)
        {
            var users = new List<IUserDirectoryUser>();

            var stack = new Stack<string>();
            var users1 = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            var groups = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

            stack.Push(samAccountName);

            int safety = 10000;

            while (stack.Count > 0)
            {
                if (--safety == 0)
                    throw new InvalidOperationException("10000 users and groups were iterated attempting to get LDAP group members.");

                var currentSamAccountName = stack.Pop();
                if (string.IsNullOrEmpty(currentSamAccountName))
                    continue;

                // The searcher has no SearchRoot or property list, so it uses the default root and
                // loads every attribute, and the filter names samAccountName directly rather than
                // UserNamePropertyName.
                var filter = string.Format("(&(|(objectCategory=user)(objectCategory=group))(samAccountName={0}))", Escape(currentSamAccountName));

                using (var ds = new DirectorySearcher(filter))
                {
                    var result = ds.FindOne();
                    if (result == null)
                        continue;

                    if (result.Properties["objectclass"].Contains("group"))
                    {
                        // Marked only after confirming it has members, so a group with no member
                        // attribute is looked up again each time it is reached.
                        if (groups.Contains(currentSamAccountName))
                            continue;

                        if (!result.Properties.Contains("member"))
                            continue;

                        groups.Add(currentSamAccountName);

                        foreach (var memberDN in result.Properties["member"])
                        {
                            using (var memberEntry = new DirectoryEntry("LDAP://" + memberDN))
                            {
                                if (memberEntry.Properties.Contains("samaccountname"))
                                {
                                    var memberSamAccountName = memberEntry.Properties["samaccountname"].Value.ToString();
                                    stack.Push(memberSamAccountName);
                                }
                            }
                        }
                    }
                    else
                    {
                        if (users1.Add(currentSamAccountName))
                            users.Add(this.CreateUserFromSearchResult(result));
                    }
                }
            }

            // Returns a projection over the list, so callers cannot cast the result back to the
            // list.
            return users.Select(u => u);
        }

        /// <summary>
        /// Fills groupList with the user's groups; recursion happens only for groups not already in
        /// the set, so each group is expanded once and cyclic membership ends.
        /// </summary>
        private void GetParentGroupsOfUser(string userName, HashSet<string> groupList, bool recurse)
        {
            var escapedUserName = Escape(userName);

            using (var searcher = this.CreateUserSearcher(string.Format("({0}={1})", this.UserNamePropertyName, escapedUserName)))
            {
                var result = searcher.FindOne();
                if (result == null)
                    return;

                var groups = this.ExtractGroups(result);

                foreach (var group in groups)
                {
                    // '&' rather than '&&' makes Add run even when recurse is false, so the direct
                    // groups are always recorded.
                    if (groupList.Add(group) & recurse)
                    {
                        this.GetParentGroupsOfGroup(group, groupList, true);
                    }
                }
            }
        }

        /// <summary>
        /// The userName parameter holds a group name, matched against GroupNamePropertyName within
        /// GroupsFilterBase.
        /// </summary>
        private void GetParentGroupsOfGroup(string userName, HashSet<string> groupList, bool recurse)
        {
            var escapedUserName = Escape(userName);

            using (var searcher = this.CreateGroupSearcher(string.Format("({0}={1})", this.GroupNamePropertyName, escapedUserName)))
            {
                var result = searcher.FindOne();
                if (result == null)
                    return;

                var groups = this.ExtractGroups(result);

                foreach (var group in groups)
                {
                    if (groupList.Add(group) & recurse)
                    {
                        this.GetParentGroupsOfGroup(group, groupList, true);
                    }
                }
            }
        }

        /// <summary>
        /// Results are sorted by name ascending and load only these four attributes, so any other
        /// attribute is absent from the SearchResult.
        /// </summary>
        private DirectorySearcher CreateSearcher()
        {
            var ds = new DirectorySearcher()
            {
                Sort = new SortOption("name", SortDirection.Ascending),
                PropertiesToLoad =
                {
                    this.UserNamePropertyName,
                    this.DisplayNamePropertyName,
                    this.EmailAddressPropertyName,
                    this.GroupNamesPropertyName
                }
            };
            if (!string.IsNullOrWhiteSpace(this.SearchRootPath))
            {
                ds.SearchRoot = new DirectoryEntry(this.SearchRootPath);
            }
            return ds;
        }

        private DirectorySearcher CreateUserSearcher(string filter = null)
        {
            // Callers pass filters already in parentheses, so they are wrapped again, e.g.
            // "(&((mail=a*))((objectCategory=user)))".
            if (string.IsNullOrEmpty(filter))
                filter = this.UsersFilterBase;
            else
                filter = string.Format("(&({0})({1}))", filter, this.UsersFilterBase);

            var ds = this.CreateSearcher();
            ds.Filter = filter;
            return ds;
        }

        private DirectorySearcher CreateGroupSearcher(string filter = null)
        {
            if (string.IsNullOrEmpty(filter))
                filter = this.UsersFilterBase;
            else
                filter = string.Format("(&({0})({1}))", filter, this.GroupsFilterBase);

            var ds = this.CreateSearcher();
            ds.Filter = filter;
            return ds;
        }

        private LdapUser CreateUserFromSearchResult(SearchResult sr)
        {
            // Missing attributes become empty strings; the groups are the direct memberof groups
            // only, and the directory is kept so the user can expand them later.
            return new LdapUser(
                GetSearchResultPropertyValue(sr, this.UserNamePropertyName),
                GetSearchResultPropertyValue(sr, this.DisplayNamePropertyName),
                GetSearchResultPropertyValue(sr, this.EmailAddressPropertyName),
                this.ExtractGroups(sr),
                this
            );
        }

        /// <summary>
        /// The group set begins as the direct groups from the search result and is replaced at most
        /// once by the full set of nested groups.
        /// </summary>
        private sealed class LdapUser : BasicUserInfo
        {
            private HashSet<string> groups;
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

                // On the first miss the directory is queried again for the user's groups and all
                // their ancestors, and that set replaces the direct groups. After expansion, a
                // miss returns false with no further query, so changes in the directory are not
                // seen by this object.
                if (!this.expanded)
                {
                    var groupsTmp = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
                    this.directory.GetParentGroupsOfUser(this.Name, groupsTmp, true);
                    this.groups = groupsTmp;
                    this.expanded = true;
                    return groupsTmp.Contains(groupName);
                }
                else
                    return false;
            }
        }
    }
}
