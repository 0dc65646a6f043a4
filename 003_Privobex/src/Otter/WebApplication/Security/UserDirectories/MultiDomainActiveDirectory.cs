/*
 * Finds and authenticates Active Directory users and groups across the current forest, its trusted
 * domains and one additional domain reached with stored credentials. Exact lookups parse a name
 * into a domain and an id, build an LDAP filter, search the global catalog chosen by
 * CreateSearcher, and turn the first usable hit into an ActiveDirectoryUser or
 * ActiveDirectoryGroup. Prefix searches query the forest catalog first, then each trusted domain.
 * A user object loads its direct groups when built and asks its owning directory for the full
 * nested set on the first membership miss.
 */
using System;
using System.Collections.Generic;
using System.DirectoryServices;
using System.DirectoryServices.ActiveDirectory;
using System.Linq;
using Privobex.Diagnostics;
using Privobex.Otter.Extensibility.UserDirectories;
using Privobex.Serialization;

namespace Privobex.Otter.WebApplication.Security.UserDirectories
{
    /// <summary>
    /// Creates a new <see cref="ILdapDirectory"/> instance of type "Active Directory".
    /// </summary>
    internal sealed class MultiDomainActiveDirectory : LdapDirectoryBase
    {
        /// <summary>
        /// Built on first use and reused by every later search on this instance, so trust
        /// relationships are read at most once. AdditionalDomainName is read at that moment, so a
        /// later change to it does not alter the set.
        /// </summary>
        private Lazy<HashSet<string>> trustedDomains;

        public MultiDomainActiveDirectory()
        {
            this.trustedDomains = new Lazy<HashSet<string>>(this.GetTrustedDomains);
        }

        /// <summary>
        /// Gets or sets the DNS of the additional domain.
        /// </summary>
        [Persistent]
        public string AdditionalDomainName { get; set; }

        /// <summary>
        /// Gets or sets the user name for the additional domain.
        /// </summary>
        [Persistent]
        public string AdditionalDomainUserName { get; set; }

        /// <summary>
        /// Gets or sets the password for the additional domain.
        /// </summary>
        [Persistent(Encrypted = true)]
        public string AdditionalDomainPassword { get; set; }

        public override string GetDescription() => "Active Directory with Multiple Domains";

        public override IUserDirectoryUser TryGetUser(string userName)
        {
            if (string.IsNullOrEmpty(userName))
                throw new ArgumentNullException(nameof(userName));

            return this.TryGetPrincipalInternal("user", userName, out var result) as IUserDirectoryUser;
        }

        public override IUserDirectoryGroup TryGetGroup(string groupName)
        {
            if (string.IsNullOrEmpty(groupName))
                throw new ArgumentNullException(nameof(groupName));

            return this.TryGetPrincipalInternal("group", groupName, out var result) as IUserDirectoryGroup;
        }

        /// <summary>
        /// A null category lets the search match users and groups together and decide each hit's
        /// type from objectCategory.
        /// </summary>
        public override IUserDirectoryPrincipal TryGetPrincipal(string principalName)
        {
            if (string.IsNullOrEmpty(principalName))
                throw new ArgumentNullException(nameof(principalName));

            return this.TryGetPrincipalInternal(null, principalName, out var result);
        }

        public override IUserDirectoryUser TryGetAndValidateUser(string userName, string password)
        {
            if (string.IsNullOrEmpty(userName))
                throw new ArgumentNullException(nameof(userName));
            if (string.IsNullOrEmpty(password))
                throw new ArgumentNullException(nameof(password));

            // The search result is kept for its directory path, which is bound again below using
            // the user's own credentials.
            var user = this.TryGetPrincipalInternal("user", userName, out var searchResult) as ActiveDirectoryUser;
            if (user == null || searchResult == null)
                return null;

            // The credential check is a bind to the found entry with the given password, followed
            // by a search. A result means the bind worked. Only the bare UserName is passed,
            // without the domain. A failed bind throws, and the exception is logged at debug
            // level, so the caller sees only null.
            using (var searchRoot = new DirectoryEntry(searchResult.Path, user.UserName, password))
            using (var searcher = new DirectorySearcher(searchRoot))
            {
                try
                {
                    if (searcher.FindOne() != null)
                        return user;
                }
                catch (Exception ex)
                {
                    this.LogDebug($"Searcher could not find user \"{userName}\", error was: {ex}");
                }
            }

            return null;
        }

        public override IEnumerable<IUserDirectoryUser> FindUsers(string searchTerm) => this.FindPrincipalsInternal("user", searchTerm).OfType<IUserDirectoryUser>();
        public override IEnumerable<IUserDirectoryGroup> FindGroups(string searchTerm) => this.FindPrincipalsInternal("group", searchTerm).OfType<IUserDirectoryGroup>();
        public override IEnumerable<IUserDirectoryPrincipal> FindPrincipals(string searchTerm) => this.FindPrincipalsInternal(null, searchTerm);

        public override IUserDirectoryUser TryParseLogonUser(string logonUser)
        {
            if (string.IsNullOrEmpty(logonUser))
                throw new ArgumentNullException(nameof(logonUser));

            this.LogDebug("Attempting to parse LOGON_USER...");

            // A name that does not parse leads straight to the final debug message and null, with
            // no directory search.
            var id = DomainId.Parse(logonUser);
            if (id != null)
            {
                this.LogDebug("Attempting to get user: " + id);
                var user = this.TryGetUser(id.ToString());

                // Fallback when the parsed domain finds no user: look through the forest's domains
                // for one whose first DNS label equals that domain.
                if (user == null)
                {
                    this.LogDebug($"User was not found in domain \"{id.Domain}\", searching other domains...");

                    Forest forest = null;
                    try
                    {
                        forest = Forest.GetCurrentForest();
                        this.LogDebug("Current forest is: " + forest.Name);

                        // Example: with id.Domain "sales" and forest domains "sales.example.com",
                        // "hr.example.com" and "sales", only "sales.example.com" is kept.
                        // Single-label names are skipped, and the label comparison ignores case.
                        var otherDomains = forest.Domains
                            .Cast<Domain>()
                            .Select(d => new { Name = d.Name.Split('.'), Domain = d })
                            .Where(a => a.Name.Length > 1 && string.Equals(a.Name[0], id.Domain, StringComparison.OrdinalIgnoreCase))
                            .Select(a => a.Domain)
                            .ToList();

                        this.LogDebug("Other domains in forest:");
                        foreach (var domain in otherDomains)
                        {
                            this.LogDebug(" - " + domain.Name);
                        }

                        // Only an unambiguous match is retried, as id.Id@fqdn, and that result is
                        // returned even when null. Zero or several matches fall through to null.
                        if (otherDomains.Count == 1)
                        {
                            return this.TryGetUser(id.Id + "@" + otherDomains[0].Name);
                        }
                        else
                        {
                            this.LogDebug("Match count was not 1.");
                        }
                    }
                    finally
                    {
                        // The forest is disposed on every path out of the try, including the early
                        // return above.
                        if (forest != null)
                            forest.Dispose();
                    }
                }
                else
                {
                    this.LogDebug("User found: " + user.Name);
                    return user;
                }
            }

            this.LogDebug("Could not parse LOGON_USER.");
            return null;
        }

        public override IEnumerable<IUserDirectoryUser> GetGroupMembers(string groupName)
        {
            return Enumerable.Empty<ActiveDirectoryUser>();
        }

        /// <summary>
        /// Runs an exact-match search in the global catalog picked for the parsed domain. It
        /// returns the first result whose identity DomainId can extract, skipping results without
        /// one. The out SearchResult belongs to the returned principal, and it is null whenever
        /// null is returned.
        /// </summary>
        private IUserDirectoryPrincipal TryGetPrincipalInternal(string category, string principalName, out SearchResult searchResult)
        {
            var id = DomainId.Parse(principalName);
            if (id != null)
            {
                string filter;
                if (string.IsNullOrEmpty(category))
                    filter = "(|(objectCategory=user)(objectCategory=group))";
                else
                    filter = "(objectCategory=" + category + ")";

                // A hit must match on userPrincipalName for the full id, or on sAMAccountName or
                // name for the bare id. Every value goes through Escape before it enters the
                // filter.
                filter = $"(&{filter}(|(userPrincipalName={Escape(id.ToString())})(sAMAccountName={Escape(id.Id)})(name={Escape(id.Id)})))";

                // When a category was requested, each hit's type follows that category directly.
                // Only the mixed search reads objectCategory.
                bool allowUser = string.Equals(category, "user", StringComparison.OrdinalIgnoreCase);
                bool allowGroup = string.Equals(category, "group", StringComparison.OrdinalIgnoreCase);

                using (var searcher = this.CreateSearcher(id.Domain))
                {
                    searcher.Filter = filter;
                    // The result collection is disposed even when a principal is returned from
                    // inside the loop.
                    using (var results = searcher.FindAll())
                    foreach (SearchResult result in results)
                    {
                        var foundId = DomainId.GetFromSearchResult(result);
                        if (foundId != null)
                        {
                            searchResult = result;

                            bool foundIsUser;
                            if (allowUser || allowGroup)
                            {
                                foundIsUser = allowUser;
                            }
                            else
                            {
                                var objectCategory = GetSearchResultPropertyValue(result, "objectCategory");
                                if (objectCategory == null)
                                    continue;

                                // A hit whose objectCategory contains "CN=Person" is treated as a
                                // user. Anything else is treated as a group.
                                foundIsUser = objectCategory.IndexOf("CN=Person", StringComparison.OrdinalIgnoreCase) >= 0;
                            }

                            // When the directory's identity differs from the parsed request, the
                            // object is built from the requested id instead. Its names and
                            // equality then follow the caller's spelling, while a user still reads
                            // its display name and mail from the result.
                            if (foundId.Equals(id))
                            {
                                if (foundIsUser)
                                    return new ActiveDirectoryUser(foundId, result, this);
                                else
                                    return new ActiveDirectoryGroup(foundId, this);
                            }
                            else
                            {
                                if (foundIsUser)
                                    return new ActiveDirectoryUser(id, result, this);
                                else
                                    return new ActiveDirectoryGroup(id, this);
                            }
                        }
                    }
                }
            }

            searchResult = null;
            return null;
        }

        /// <summary>
        /// This is a lazy iterator: no directory call happens until the caller enumerates, and each
        /// searcher stays open while it does. Results come first from the forest-wide catalog, then
        /// from each trusted domain, and the passes are not merged. Exceptions from any domain are
        /// not caught here and reach the caller partway through enumeration.
        /// </summary>
        private IEnumerable<IUserDirectoryPrincipal> FindPrincipalsInternal(string category, string searchTerm)
        {
            // An empty term yields an empty sequence instead of matching everything.
            if (string.IsNullOrEmpty(searchTerm))
                yield break;

            string filter;
            if (string.IsNullOrEmpty(category))
                filter = "(|(objectCategory=user)(objectCategory=group))";
            else
                filter = "(objectCategory=" + category + ")";

            // The trailing * is added after Escape, so it stays a wildcard and each clause becomes
            // a prefix match. For the term "jo", a principal matches if its userPrincipalName,
            // sAMAccountName, name or displayName begins with "jo".
            filter = $"(&{filter}(|(userPrincipalName={Escape(searchTerm)}*)(sAMAccountName={Escape(searchTerm)}*)(name={Escape(searchTerm)}*)(displayName={Escape(searchTerm)}*)))";

            bool isUser = string.Equals(category, "user", StringComparison.OrdinalIgnoreCase);
            bool isGroup = string.Equals(category, "group", StringComparison.OrdinalIgnoreCase);

            using (var searcher = this.CreateSearcher())
            {
                searcher.Filter = filter;
                using (var results = searcher.FindAll())

                foreach (SearchResult result in results)
                {
                    var resultId = DomainId.GetFromSearchResultEx(result);
                    if (resultId != null)
                    {
                        bool resultIsUser;
                        if (isUser || isGroup)
                        {
                            resultIsUser = isUser;
                        }
                        else
                        {
                            var objectCategory = GetSearchResultPropertyValue(result, "objectCategory");
                            if (objectCategory == null)
                                continue;

                            resultIsUser = objectCategory.IndexOf("CN=Person", StringComparison.OrdinalIgnoreCase) >= 0;
                        }

                        if (resultIsUser)
                            yield return new ActiveDirectoryUser(resultId, result, this);
                        else
                            yield return new ActiveDirectoryGroup(resultId, this);
                    }
                }
            }

            // Reading Value builds the trusted-domain set on the first enumeration that gets this
            // far. Each domain gets its own searcher, and the one for AdditionalDomainName uses
            // the stored credentials.
            foreach (string domain in this.trustedDomains.Value)
            {
                using (var searcher = this.CreateSearcher(domain))
                {
                    searcher.Filter = filter;
                    using (var results = searcher.FindAll())

                    foreach (SearchResult result in results)
                    {
                        var resultId = DomainId.GetFromSearchResultEx(result);
                        if (resultId != null)
                        {
                            bool resultIsUser;
                            if (isUser || isGroup)
                            {
                                resultIsUser = isUser;
                            }
                            else
                            {
                                var objectCategory = GetSearchResultPropertyValue(result, "objectCategory");
                                if (objectCategory == null)
                                    continue;

                                resultIsUser = objectCategory.IndexOf("CN=Person", StringComparison.OrdinalIgnoreCase) >= 0;
                            }

                            if (resultIsUser)
                                yield return new ActiveDirectoryUser(resultId, result, this);
                            else
                                yield return new ActiveDirectoryGroup(resultId, this);
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Adds one principal's groups to groupList and, with recurse set, walks upward through
        /// groups of groups. Recursion follows only groups that Add newly inserted, so cycles and
        /// shared parents are visited once. Any exception is logged as a warning and swallowed,
        /// leaving the groups collected so far.
        /// </summary>
        private void GetParentGroups(DomainId domainId, HashSet<DomainId> groupList, bool recurse)
        {
            var filter = $"(&(|(objectCategory=user)(objectCategory=group))(|(userPrincipalName={Escape(domainId.ToString())})(sAMAccountName={Escape(domainId.Id)})(name={Escape(domainId.Id)})))";

            try
            {
                using (DirectorySearcher searcher = this.CreateSearcher(domainId))
                {
                    searcher.Filter = filter;
                    SearchResult result = searcher.FindOne();
                    if (result == null)
                        return;

                    foreach (string group in ExtractGroups(result))
                    {
                        // Each extracted group is keyed with the principal's domain, which is also
                        // the domain searched when recursing on that group.
                        var groupId = new DomainId(domainId.Domain, group);
                        if (groupList.Add(groupId) && recurse)
                            this.GetParentGroups(groupId, groupList, true);
                    }
                }
            }
            catch (Exception ex)
            {
                this.LogWarning("Failed to get active directory groups: " + ex.Message);
            }
        }

        /// <summary>
        /// Picks the global catalog to search. With no domain it uses the current forest's. With a
        /// domain that resolves to AdditionalDomainName it uses that domain with the stored
        /// credentials. Otherwise it uses a catalog addressed by the domain name itself or by its
        /// resolved DNS name.
        /// </summary>
        private DirectorySearcher CreateSearcher(string domain = null)
        {
            if (string.IsNullOrEmpty(domain))
            {
                return new DirectorySearcher(new DirectoryEntry($"GC://{Forest.GetCurrentForest().Name}"));
            }

            // GetDomainFullName returns its input on failure, so a name that cannot be resolved is
            // compared as given, ignoring case.
            if (string.Equals(this.GetDomainFullName(domain), this.AdditionalDomainName, StringComparison.OrdinalIgnoreCase))
            {
                return new DirectorySearcher(new DirectoryEntry($"GC://{this.AdditionalDomainName}", this.AdditionalDomainUserName, this.AdditionalDomainPassword));
            }

            // Get Domain FQDN from NETBIOS name and create searcher.
            var domainFqdn = this.GetNetbiosDomainName(domain);
            // A non-empty NetBIOS result means a crossRef has this name as its dnsRoot, so the
            // name is used unchanged. Otherwise the name is treated as a NetBIOS name and mapped
            // to its dnsRoot, falling back to the raw value when no partition matches.
            if (!string.IsNullOrEmpty(domainFqdn))
                domainFqdn = domain;
            else
            {
                domainFqdn = this.GetFqdnFromNetBiosName(domain);
                if (string.IsNullOrEmpty(domainFqdn))
                    domainFqdn = domain;
            }
            return new DirectorySearcher(new DirectoryEntry($"GC://{domainFqdn}"));
        }

        /// <summary>
        /// Resolves a NetBIOS name through the crossRef entries under the forest's Partitions
        /// container. It returns the matching dnsRoot, or an empty string when none matches.
        /// Example: a crossRef with nETBIOSName "SALES" and dnsRoot "sales.example.com" turns
        /// "SALES" into "sales.example.com".
        /// </summary>
        private string GetFqdnFromNetBiosName(string netBiosName)
        {
            var retVal = string.Empty;

            DirectoryEntry rootDSE = new DirectoryEntry($"LDAP://{Forest.GetCurrentForest().Name}/RootDSE");
            var configurationNamingContext = rootDSE.Properties["configurationNamingContext"][0].ToString();

            DirectorySearcher searcher = new DirectorySearcher(new DirectoryEntry($"LDAP://cn=Partitions,{configurationNamingContext}"))
            {
                SearchScope = SearchScope.OneLevel,
                PropertiesToLoad = { "dnsRoot" },
                Filter = $"(&(objectcategory=Crossref)(nETBIOSName={Escape(netBiosName)}))"
            };
            SearchResult res = searcher.FindOne();
            if (res != null)
            {
                retVal = res.Properties["dnsRoot"][0].ToString();
            }
            return retVal;
        }

        /// <summary>
        /// Reverse lookup: finds the crossRef whose dnsRoot equals the given name and returns its
        /// NetBIOS name, or an empty string. It binds to that name's own RootDSE, so an unreachable
        /// name shows up as an exception from the property read, not as an empty result.
        /// </summary>
        private string GetNetbiosDomainName(string dnsDomainName)
        {
            var retVal = string.Empty;

            DirectoryEntry rootDSE = new DirectoryEntry($"LDAP://{dnsDomainName}/RootDSE");
            var configurationNamingContext = rootDSE.Properties["configurationNamingContext"][0].ToString();

            DirectorySearcher searcher = new DirectorySearcher(new DirectoryEntry($"LDAP://cn=Partitions,{configurationNamingContext}"))
            {
                SearchScope = SearchScope.OneLevel,
                PropertiesToLoad = { "netbiosname" },
                Filter = $"(&(objectcategory=Crossref)(dnsRoot={Escape(dnsDomainName)})(netBIOSName=*))"
            };
            SearchResult res = searcher.FindOne();
            if (res != null)
            {
                retVal = res.Properties["netbiosname"][0].ToString();
            }
            return retVal;
        }

        /// <summary>
        /// Resolves a friendly or short domain name to the domain's DNS name, connecting with the
        /// additional domain's credentials on every call. Any failure is logged and the input is
        /// returned unchanged.
        /// </summary>
        private string GetDomainFullName(string friendlyName)
        {
            DirectoryContext dirContext = null;

            try
            {
                dirContext = new DirectoryContext(DirectoryContextType.Domain, friendlyName,
                    this.AdditionalDomainUserName, this.AdditionalDomainPassword);
                var domain = Domain.GetDomain(dirContext);

                return domain.Name;
            }
            catch (Exception ex)
            {
                this.LogWarning("Failed getting FQDN from friendly name: " + ex.Message);
                return friendlyName;
            }
        }

        private DirectorySearcher CreateSearcher(DomainId scope)
        {
            return this.CreateSearcher(scope?.Domain);
        }

        /// <summary>
        /// Collects the target names of forest trust relationships that are not outbound-only, plus
        /// AdditionalDomainName when set, in a case-insensitive set. Failures are logged and return
        /// whatever was gathered. An exception raised before the additional domain is added also
        /// leaves that domain out.
        /// </summary>
        public HashSet<string> GetTrustedDomains()
        {
            var retVal = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            try
            {
                using (var forest = Forest.GetCurrentForest())
                {
                    this.LogDebug("Current forest is: " + forest.Name);
                    var relationships = forest.GetAllTrustRelationships();
                    foreach (TrustRelationshipInformation trust in relationships)
                    {
                        this.LogDebug($"Trust relationship found, source: {trust.SourceName}, target: {trust.TargetName}, type: {trust.TrustType}, direction: {trust.TrustDirection} ");
                        if (trust.TrustDirection != TrustDirection.Outbound)
                            retVal.Add(trust.TargetName);
                        else
                            this.LogDebug("Trust direction was Outbound, ignoring.");
                    }

                    if (relationships.Count == 0)
                    {
                        this.LogDebug("No trust relationships found.");
                    }
                }

                if (!string.IsNullOrWhiteSpace(this.AdditionalDomainName))
                {
                    retVal.Add(this.AdditionalDomainName);
                }
            }
            catch (Exception ex)
            {
                this.LogWarning(ex.ToString());
            }

            return retVal;
        }

        private sealed class ActiveDirectoryUser : IUserDirectoryUser, IEquatable<ActiveDirectoryUser>
        {
            private bool expanded = false;
            private MultiDomainActiveDirectory directory;
            /// <summary>
            /// Holds only direct groups at first. After the first membership miss it is replaced by
            /// the full nested set, and expanded records that the replacement happened.
            /// </summary>
            private HashSet<DomainId> groups = new HashSet<DomainId>();

            public ActiveDirectoryUser(DomainId domainId, SearchResult result, MultiDomainActiveDirectory directory)
            {
                this.UserName = domainId.Id;
                this.Domain = domainId.Domain;
                this.DisplayName = AH.NullIf(GetSearchResultPropertyValue(result, "displayName"), string.Empty) ?? this.UserName;
                this.EmailAddress = GetSearchResultPropertyValue(result, "mail");
                // Every user built from a search result runs one more directory lookup here, for
                // its direct groups.
                directory.GetParentGroups(domainId, this.groups, false);
                this.directory = directory;
            }

            public string UserName { get; private set; }
            public string Domain { get; private set; }
            public string PrincipalName => this.UserName + "@" + this.Domain;
            public string SAMAccountName => this.Domain + "\\" + this.UserName;
            string IUserDirectoryPrincipal.Name => this.PrincipalName;
            public string EmailAddress { get; private set; }
            public string DisplayName { get; private set; }

            /// <summary>
            /// Example: a user in domain CORP asks for "Admins", and parsing yields nothing, so the
            /// id becomes (CORP, Admins). A hit in the direct groups returns at once. The first
            /// miss reloads all nested groups and answers from them, and any later miss returns
            /// false without querying.
            /// </summary>
            public bool IsMemberOfGroup(string groupName)
            {
                var id = DomainId.Parse(groupName);

                // if the group name has no domain, default to the user's domain
                if (id == null)
                {
                    id = new DomainId(this.Domain, groupName);
                }

                if (this.groups.Contains(id))
                    return true;

                if (!this.expanded)
                {
                    var groups = new HashSet<DomainId>();
                    // The expansion fills a fresh set that is then swapped in. Expanded is set
                    // even if the lookup logged an error, so a failed expansion is not retried.
                    this.directory.GetParentGroups(new DomainId(this.Domain, this.UserName), groups, true);
                    this.groups = groups;
                    this.expanded = true;

                    return groups.Contains(id);
                }

                // already expanded and didn't find the group
                return false;
            }

            /// <summary>
            /// Two users are equal when domain and user name match, ignoring case. A group never
            /// equals a user, because the cast to ActiveDirectoryUser yields null.
            /// </summary>
            public bool Equals(ActiveDirectoryUser other)
            {
                if (ReferenceEquals(this, other))
                    return true;
                if (other == null)
                    return false;
                return string.Equals(this.Domain, other.Domain, StringComparison.OrdinalIgnoreCase) && string.Equals(this.UserName, other.UserName, StringComparison.OrdinalIgnoreCase);
            }
            public bool Equals(IUserDirectoryUser other) => this.Equals(other as ActiveDirectoryUser);
            public bool Equals(IUserDirectoryPrincipal other) => this.Equals(other as ActiveDirectoryUser);
            public override bool Equals(object obj) => this.Equals(obj as ActiveDirectoryUser);
            /// <summary>
            /// Hashes with the same case-insensitive comparer as Equals, so equal users hash alike;
            /// for example, "CORP"/"Alice" and "corp"/"alice" give the same hash.
            /// </summary>
            public override int GetHashCode() => StringComparer.OrdinalIgnoreCase.GetHashCode(this.Domain) ^ StringComparer.OrdinalIgnoreCase.GetHashCode(this.UserName);
            public override string ToString() => this.PrincipalName;
        }

        private sealed class ActiveDirectoryGroup : IUserDirectoryGroup, IEquatable<ActiveDirectoryGroup>
        {
            private MultiDomainActiveDirectory directory;

            public ActiveDirectoryGroup(DomainId domainId, MultiDomainActiveDirectory directory)
            {
                this.GroupName = domainId.Id;
                this.Domain = domainId.Domain;
                this.directory = directory;
            }

            public string GroupName { get; private set; }
            public string Domain { get; private set; }
            /// <summary>
            /// Name is formatted as group@domain, while ToString and DisplayName return only the
            /// group name.
            /// </summary>
            string IUserDirectoryPrincipal.Name => this.GroupName + "@" + this.Domain;
            string IUserDirectoryPrincipal.DisplayName => this.GroupName;

            public bool Equals(ActiveDirectoryGroup other)
            {
                if (ReferenceEquals(this, other))
                    return true;
                if (other == null)
                    return false;
                return string.Equals(this.Domain, other.Domain, StringComparison.OrdinalIgnoreCase) && string.Equals(this.GroupName, other.GroupName, StringComparison.OrdinalIgnoreCase);
            }
            public bool Equals(IUserDirectoryGroup other) => this.Equals(other as ActiveDirectoryGroup);
            public bool Equals(IUserDirectoryPrincipal other) => this.Equals(other as ActiveDirectoryGroup);
            public override bool Equals(object obj) => this.Equals(obj as ActiveDirectoryGroup);
            /// <summary>
            /// Uses the same case-insensitive hashing as the user type, keeping it consistent with
            /// this type's Equals.
            /// </summary>
            public override int GetHashCode() => StringComparer.OrdinalIgnoreCase.GetHashCode(this.Domain) ^ StringComparer.OrdinalIgnoreCase.GetHashCode(this.GroupName);
            public override string ToString() => this.GroupName;
        }
    }
}
