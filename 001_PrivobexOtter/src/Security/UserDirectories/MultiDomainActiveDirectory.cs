/*
 * Resolves users and groups for sign-in and authorization against Active Directory: the current
 * forest's global catalog, domains with inbound or two-way trusts, and one optional extra domain
 * reached with stored credentials. Exact-name lookups go through TryGetPrincipalInternal against a
 * single domain. Prefix searches go through FindPrincipalsInternal, which queries the forest
 * catalog first and then each trusted domain. CreateSearcher picks the catalog endpoint and
 * credentials for each query, converting NetBIOS names to DNS names where it can. Users load their
 * direct groups when built and expand to nested groups on the first membership miss.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.DirectoryServices;
using System.DirectoryServices.ActiveDirectory;
using System.Globalization;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Privobex.Documentation;
using Privobex.Extensibility.UserDirectories;
using Privobex.Serialization;

namespace Privobex.Otter.Security.UserDirectories;

using Diagnostics = Privobex.Diagnostics;

[DisplayName("V2: Active Directory Domain Forest (Legacy)")]
[Description("Otter will use the global catalog for the current forest, and also all domains which have an inbound trust. "
    + "If you only have one domain, the LDAP directory should be used instead.")]
public sealed class MultiDomainActiveDirectory : LdapDirectoryBase
{
    /// <summary>
    /// Built on first use by the trusted-domain loop in FindPrincipalsInternal and kept for the
    /// life of this instance, so trusts added afterwards are not picked up.
    /// </summary>
    private readonly Lazy<HashSet<string>> trustedDomains;
    public MultiDomainActiveDirectory()
    {
        this.trustedDomains = new Lazy<HashSet<string>>(this.GetTrustedDomains);
    }

    [Persistent]
    public string? AdditionalDomainName { get; set; }
    [Persistent]
    public string? AdditionalDomainUserName { get; set; }
    [Persistent(Encrypted = true)]
    public string? AdditionalDomainPassword { get; set; }

    public override RichDescription GetDescription() => new(new UnprocessedText("V2: Active Directory with Multiple Domains (Legacy)"));

    public override IUserDirectoryUser? TryGetUser(string userName)
    {
        if (string.IsNullOrEmpty(userName))
            throw new ArgumentNullException(nameof(userName));

        return this.TryGetPrincipalInternal("user", userName, out _) as IUserDirectoryUser;
    }
    public override IUserDirectoryGroup? TryGetGroup(string groupName)
    {
        if (string.IsNullOrEmpty(groupName))
            throw new ArgumentNullException(nameof(groupName));

        return this.TryGetPrincipalInternal("group", groupName, out _) as IUserDirectoryGroup;
    }

    public override IUserDirectoryUser? TryGetAndValidateUser(string userName, string password)
    {
        if (string.IsNullOrEmpty(userName))
            throw new ArgumentNullException(nameof(userName));
        if (string.IsNullOrEmpty(password))
            throw new ArgumentNullException(nameof(password));

        // Validation needs the directory path of the found entry, so a lookup that yields a group
        // or no search result returns null before any bind is tried.
        if (this.TryGetPrincipalInternal("user", userName, out var searchResult) is not ActiveDirectoryUser user || searchResult == null)
            return null;

        // Binds to the user's own entry with the supplied password; a search that succeeds under
        // those credentials is what counts as a valid password.
        using (var de = new DirectoryEntry(searchResult.Path, user.UserName, password))
        using (var searcher = new DirectorySearcher(de))
        {
            try
            {
                if (searcher.FindOne() != null)
                    return user;
            }
            catch (Exception ex)
            {
                // A failed bind surfaces here as an exception and is logged only at debug level,
                // so a wrong password just returns null.
                Diagnostics.LogSink.LogDebug(this, $"Searcher could not find user \"{userName}\", error was: {ex}");
            }
        }
        return null;
    }
    public override IEnumerable<IUserDirectoryUser> FindUsers(string searchTerm)
        => this.FindPrincipalsInternal("user", searchTerm).OfType<IUserDirectoryUser>();
    public override IEnumerable<IUserDirectoryGroup> FindGroups(string searchTerm)
        => this.FindPrincipalsInternal("group", searchTerm).OfType<IUserDirectoryGroup>();
    /// <summary>
    /// A null category makes the filter match both users and groups, and each result's
    /// objectCategory then decides which wrapper it gets.
    /// </summary>
    public override IEnumerable<IUserDirectoryPrincipal> FindPrincipals(string searchTerm)
        => this.FindPrincipalsInternal(null, searchTerm);

    public override IUserDirectoryUser? TryParseLogonUser(string logonUser)
    {
        if (string.IsNullOrEmpty(logonUser))
            throw new ArgumentNullException(nameof(logonUser));

        Diagnostics.LogSink.LogDebug(this, "Attempting to parse LOGON_USER...");

        // Anything Parse returns null for falls through to the failure log at the end and returns
        // null.
        var domainId = DomainId.Parse(logonUser);
        if (domainId != null)
        {
            Diagnostics.LogSink.LogDebug(this, "Attempting to get user: " + domainId.ToString());
            var user = this.TryGetUser(domainId.ToString());
            if (user == null)
            {
                Diagnostics.LogSink.LogDebug(this, "User was not found in domain \"" + domainId.Domain + "\", searching other domains...");

                using (var forest = Forest.GetCurrentForest())
                {
                    Diagnostics.LogSink.LogDebug(this, "Current forest is: " + forest.Name);

                    // Fallback for a short domain name: keep forest domains with at least two DNS
                    // labels whose first label equals the parsed domain. For example, Domain
                    // "corp" matches corp.x.y but not x.y, and not a single-label corp.
                    var possibleDomains = forest.Domains.Cast<Domain>()
                        .Select(d => new
                        {
                            Domain = d,
                            NameParts = d.Name.Split('.')
                        })
                        // only subtrees of current domain (first level is shared account domain)
                        .Where(a => a.NameParts.Length > 1 && string.Equals(a.NameParts[0], domainId.Domain, StringComparison.OrdinalIgnoreCase))
                        .Select(a => a.Domain)
                        .ToList();

                    Diagnostics.LogSink.LogDebug(this, "Other domains in forest:");
                    foreach (var d in possibleDomains)
                    {
                        Diagnostics.LogSink.LogDebug(this, " - " + d.Name);
                    }

                    // Only an unambiguous match is retried, as id@fqdn; zero or several candidates
                    // leave the user unresolved.
                    if (possibleDomains.Count == 1)
                    {
                        return this.TryGetUser(domainId.Id + "@" + possibleDomains[0].Name);
                    }
                    else
                    {
                        Diagnostics.LogSink.LogDebug(this, "Match count was not 1.");
                    }
                }
            }
            else
            {
                Diagnostics.LogSink.LogDebug(this, "User found: " + user.Name);
                return user;
            }
        }
        Diagnostics.LogSink.LogDebug(this, "Could not parse LOGON_USER.");
        return null;
    }
    /// <summary>
    /// This directory returns an empty sequence for every group.
    /// </summary>
    public override IEnumerable<IUserDirectoryUser> GetGroupMembers(string groupName) => [];

    /// <summary>
    /// Exact-match lookup in the domain named by principalName, matching userPrincipalName,
    /// sAMAccountName or name. It returns the first result that DomainId can read and passes back
    /// that SearchResult for callers that need the entry path.
    /// </summary>
    private IUserDirectoryPrincipal? TryGetPrincipalInternal(string? category, string principalName, out SearchResult? searchResult)
    {
        var domainId = DomainId.Parse(principalName);
        if (domainId != null)
        {
            string categoryClause = string.IsNullOrEmpty(category) ? "(|(objectCategory=user)(objectCategory=group))" : $"(objectCategory={category})";
            string filter = $"(&{categoryClause}(|(userPrincipalName={Escape(domainId.ToString())})(sAMAccountName={Escape(domainId.Id)})(name={Escape(domainId.Id)})))";

            var isUser = string.Equals(category, "user", StringComparison.OrdinalIgnoreCase);
            var isGroup = string.Equals(category, "group", StringComparison.OrdinalIgnoreCase);

            using (var s = this.CreateSearcher(domainId.Domain))
            {
                s.Filter = filter;

                using var results = s.FindAll();
                foreach (SearchResult result in results)
                {
                    var found = DomainId.GetFromSearchResult(result);
                    if (found != null)
                    {
                        // searchResult is set before the category check; if the loop ends without
                        // returning, it is reset to null below.
                        searchResult = result;

                        bool userType;
                        if (isUser || isGroup)
                        {
                            userType = isUser;
                        }
                        else
                        {
                            var objectCategory = GetSearchResultPropertyValue(result, "objectCategory");
                            if (objectCategory == null)
                                continue;
                            // With no requested category the type comes from objectCategory: a
                            // value containing CN=Person becomes a user, anything else becomes a
                            // group, and a result with no objectCategory is skipped.
                            userType = objectCategory.Contains("CN=Person", StringComparison.OrdinalIgnoreCase);
                        }

                        // When the identity read from the result differs from the requested one,
                        // the wrapper keeps the name the caller asked for.
                        if (found.Equals(domainId))
                        {
                            if (userType)
                                return new ActiveDirectoryUser(found, result, this);
                            else
                                return new ActiveDirectoryGroup(found, this);
                        }
                        else
                        {
                            if (userType)
                                return new ActiveDirectoryUser(domainId, result, this);
                            else
                                return new ActiveDirectoryGroup(domainId, this);
                        }
                    }
                }
            }
        }
        searchResult = null;
        return null;
    }
    /// <summary>
    /// Lazy iterator: no search runs until enumeration starts, and stopping early skips the
    /// remaining domains. An empty term yields nothing instead of matching everything.
    /// </summary>
    private IEnumerable<IUserDirectoryPrincipal> FindPrincipalsInternal(string? category, string? searchTerm)
    {
        if (string.IsNullOrEmpty(searchTerm))
            yield break;

        string categoryClause = string.IsNullOrEmpty(category) ? "(|(objectCategory=user)(objectCategory=group))" : $"(objectCategory={category})";
        // Each attribute is prefix-matched by a trailing *, so searchTerm "jo" matches a
        // userPrincipalName, sAMAccountName, name or displayName beginning with jo.
        var filter = string.Format("(&{0}(|(userPrincipalName={1}*)(sAMAccountName={1}*)(name={1}*)(displayName={1}*)))", categoryClause, Escape(searchTerm));

        var isUser = string.Equals(category, "user", StringComparison.OrdinalIgnoreCase);
        var isGroup = string.Equals(category, "group", StringComparison.OrdinalIgnoreCase);

        // First pass uses the forest-wide global catalog. The per-domain passes follow, and a
        // principal found in both is yielded from each.
        using (var global = this.CreateSearcher())
        {
            global.Filter = filter;

            using var globalResults = global.FindAll();
            foreach (SearchResult result in globalResults)
            {
                var domainId = DomainId.GetFromSearchResultEx(result);
                if (domainId != null)
                {
                    bool userType;
                    if (isUser || isGroup)
                    {
                        userType = isUser;
                    }
                    else
                    {
                        var objectCategory = GetSearchResultPropertyValue(result, "objectCategory");
                        if (objectCategory == null)
                            continue;
                        userType = objectCategory.Contains("CN=Person", StringComparison.OrdinalIgnoreCase);
                    }
                    if (userType)
                        yield return new ActiveDirectoryUser(domainId, result, this);
                    else
                        yield return new ActiveDirectoryGroup(domainId, this);
                }
            }
        }
        // Second pass covers each trusted domain plus AdditionalDomainName, each through its own
        // searcher so that CreateSearcher can apply the stored credentials.
        foreach (var domain in this.trustedDomains.Value)
        {
            using (var local = this.CreateSearcher(domain))
            {
                local.Filter = filter;

                using var localResults = local.FindAll();
                foreach (SearchResult result in localResults)
                {
                    var domainId = DomainId.GetFromSearchResultEx(result);
                    if (domainId != null)
                    {
                        bool userType;
                        if (isUser || isGroup)
                        {
                            userType = isUser;
                        }
                        else
                        {
                            var objectCategory = GetSearchResultPropertyValue(result, "objectCategory");
                            if (objectCategory == null)
                                continue;
                            userType = objectCategory.Contains("CN=Person", StringComparison.OrdinalIgnoreCase);
                        }
                        if (userType)
                            yield return new ActiveDirectoryUser(domainId, result, this);
                        else
                            yield return new ActiveDirectoryGroup(domainId, this);
                    }
                }
            }
        }
    }
    /// <summary>
    /// Adds to groupList the groups that ExtractGroups reads from domainId's directory entry. With
    /// recurse set, it repeats for each newly added group; HashSet.Add returning false stops it
    /// from revisiting a group, which also ends membership cycles.
    /// </summary>
    private void GetParentGroups(DomainId domainId, HashSet<DomainId> groupList, bool recurse)
    {
        string filter =
            $"(&(|(objectCategory=user)(objectCategory=group))(|(userPrincipalName={Escape(domainId.ToString())})(sAMAccountName={Escape(domainId.Id)})(name={Escape(domainId.Id)})))";

        try
        {
            using (var de = this.CreateSearcher(domainId))
            {
                de.Filter = filter;

                SearchResult searchResult = de.FindOne();
                if (searchResult == null)
                    return;

                foreach (var g in ExtractGroups(searchResult))
                {
                    // Parent groups are recorded under the child's domain.
                    var parent = new DomainId(domainId.Domain, g);
                    if (groupList.Add(parent) && recurse)
                    {
                        this.GetParentGroups(parent, groupList, true);
                    }
                }
            }
        }
        catch (Exception ex)
        {
            // Failures are logged and swallowed, leaving whatever groups were collected before the
            // failure in groupList.
            Diagnostics.LogSink.LogWarning(this, "Failed to get active directory groups: " + ex.Message);
            return;
        }
    }
    /// <summary>
    /// Chooses the global catalog endpoint. With no domain it uses the whole forest; for the
    /// configured extra domain it uses the stored user and password; otherwise it uses the domain
    /// name normalized to DNS form.
    /// </summary>
    private DirectorySearcher CreateSearcher(string? domain = null)
    {
        if (string.IsNullOrEmpty(domain))
            return new DirectorySearcher(new DirectoryEntry("GC://" + Forest.GetCurrentForest().Name));

        // GetDomainFullName resolves through a domain controller and falls back to its input, so
        // either a short or a full name that resolves to AdditionalDomainName selects the stored
        // credentials.
        if (string.Equals(this.GetDomainFullName(domain), this.AdditionalDomainName, StringComparison.OrdinalIgnoreCase))
            return new DirectorySearcher(new DirectoryEntry("GC://" + this.AdditionalDomainName, this.AdditionalDomainUserName, this.AdditionalDomainPassword));

        // A successful NetBIOS lookup means domain is already a DNS name, so it is kept. Otherwise
        // domain is treated as a NetBIOS name and mapped to its DNS root, or used unchanged if
        // that mapping finds nothing.
        var properDomain = GetNetbiosDomainName(domain);
        if (!string.IsNullOrEmpty(properDomain))
        {
            properDomain = domain;
        }
        else
        {
            properDomain = GetFqdnFromNetBiosName(domain);
            if (string.IsNullOrEmpty(properDomain))
                properDomain = domain;
        }

        return new DirectorySearcher(new DirectoryEntry("GC://" + properDomain));
    }
    /// <summary>
    /// Reads the configuration naming context from the forest root DSE, then searches one level
    /// under the Partitions container for the crossRef with a matching NetBIOS name. It returns
    /// that entry's dnsRoot, or an empty string when nothing matches.
    /// </summary>
    private static string GetFqdnFromNetBiosName(string netBiosName)
    {
        var properDomain = string.Empty;
        var rootDse = new DirectoryEntry(string.Format(CultureInfo.InvariantCulture, "LDAP://{0}/RootDSE", Forest.GetCurrentForest().Name));
        var configNamingContext = rootDse.Properties["configurationNamingContext"][0].ToString();

        var searcher = new DirectorySearcher(new DirectoryEntry("LDAP://cn=Partitions," + configNamingContext))
        {
            SearchScope = SearchScope.OneLevel,
            PropertiesToLoad =
            {
                "dnsRoot"
            },
            Filter = string.Format(
                CultureInfo.InvariantCulture,
                "(&(objectcategory=Crossref)(nETBIOSName={0}))",
                Escape(netBiosName))
        };
        var results = searcher.FindOne();
        if (results != null)
        {
            properDomain = results.Properties["dnsRoot"][0].ToString();
        }

        return properDomain!;
    }
    /// <summary>
    /// Binds to the root DSE of the given DNS name and returns the NetBIOS name of the crossRef
    /// whose dnsRoot matches, or an empty string. CreateSearcher only tests this result for
    /// emptiness.
    /// </summary>
    private static string GetNetbiosDomainName(string dnsDomainName)
    {
        string netbios = string.Empty;

        var rootDse = new DirectoryEntry(string.Format(CultureInfo.InvariantCulture, "LDAP://{0}/RootDSE", dnsDomainName));

        var configNamingContext = rootDse.Properties["configurationNamingContext"][0].ToString();

        var domainName = new DirectoryEntry("LDAP://cn=Partitions," + configNamingContext);
        var searcher = new DirectorySearcher(domainName)
        {
            SearchScope = SearchScope.OneLevel,
            PropertiesToLoad =
            {
                "netbiosname"
            },
            Filter = string.Format(
                CultureInfo.InvariantCulture,
                "(&(objectcategory=Crossref)(dnsRoot={0})(netBIOSName=*))",
                Escape(dnsDomainName))
        };
        var results = searcher.FindOne();
        if (results != null)
        {
            netbios = results.Properties["netbiosname"][0].ToString();
        }
        return netbios!;
    }
    /// <summary>
    /// Asks a domain controller for the full DNS name, using the extra domain's credentials
    /// whatever domain is passed. On failure it logs a warning and returns the input unchanged.
    /// </summary>
    private string? GetDomainFullName(string friendlyName)
    {
        try
        {
            DirectoryContext context = new DirectoryContext(DirectoryContextType.Domain, friendlyName, this.AdditionalDomainUserName, this.AdditionalDomainPassword);
            Domain domain = Domain.GetDomain(context);
            return domain.Name;
        }
        catch (Exception ex)
        {
            Diagnostics.LogSink.LogWarning(this, "Failed getting FQDN from friendly name: " + ex.Message);
            return friendlyName;
        }
    }
    private DirectorySearcher CreateSearcher(DomainId? scope)
        => this.CreateSearcher(scope?.Domain);

    /// <summary>
    /// Collects the target name of every forest trust whose direction is not outbound-only, plus
    /// AdditionalDomainName when it is set. Errors are logged and the set built so far is returned,
    /// so a failure can yield an empty or partial list.
    /// </summary>
    public HashSet<string> GetTrustedDomains()
    {
        // Case-insensitive, so a domain reported by two trusts is searched only once.
        var trustedDomains = new HashSet<string>(StringComparer.OrdinalIgnoreCase)
        {
        };
        try
        {
            using (Forest currentForest = Forest.GetCurrentForest())
            {
                Diagnostics.LogSink.LogDebug(this, "Current forest is: " + currentForest.Name);

                var trusts = currentForest.GetAllTrustRelationships();
                foreach (TrustRelationshipInformation item in trusts)
                {
                    Diagnostics.LogSink.LogDebug(this, $"Trust relationship found, source: {item.SourceName}, target: {item.TargetName}, type: {item.TrustType}, direction: {item.TrustDirection} ");

                    if (item.TrustDirection != TrustDirection.Outbound)
                        trustedDomains.Add(item.TargetName);
                    else
                        Diagnostics.LogSink.LogDebug(this, "Trust direction was Outbound, ignoring.");
                }
                if (trusts.Count == 0)
                    Diagnostics.LogSink.LogDebug(this, "No trust relationships found.");
            }

            if (!string.IsNullOrWhiteSpace(this.AdditionalDomainName))
                trustedDomains.Add(this.AdditionalDomainName);
        }
        catch (Exception ex)
        {
            Diagnostics.LogSink.LogWarning(this, ex.ToString());
        }
        return trustedDomains;
    }

    /// <summary>
    /// User wrapper: identity comes from the DomainId, display name and mail come from the search
    /// result, and group membership comes from GetParentGroups.
    /// </summary>
    private sealed class ActiveDirectoryUser : IUserDirectoryUser, IEquatable<ActiveDirectoryUser>
    {
        private bool expanded;
        private readonly MultiDomainActiveDirectory directory;
        /// <summary>
        /// Holds only direct groups at first; replaced by the full nested set after the first
        /// membership miss.
        /// </summary>
        private HashSet<DomainId> groups = [];

        public ActiveDirectoryUser(DomainId domainId, SearchResult result, MultiDomainActiveDirectory directory)
        {
            this.UserName = domainId.Id;
            this.Domain = domainId.Domain;
            // An empty displayName counts as missing and falls back to the user name.
            this.DisplayName = AH.NullIf(GetSearchResultPropertyValue(result, "displayName"), string.Empty) ?? this.UserName;
            this.EmailAddress = GetSearchResultPropertyValue(result, "mail");

            // Queries the directory for direct groups each time a user is built, which includes
            // every user yielded by a search.
            directory.GetParentGroups(domainId, groups, false);
            this.directory = directory;
        }

        public string UserName { get; }
        public string Domain { get; }
        public string PrincipalName => this.UserName + '@' + this.Domain;
        public string SAMAccountName => this.Domain + '\\' + this.UserName;
        string IUserDirectoryPrincipal.Name => this.PrincipalName;
        public string? EmailAddress { get; }
        public string? DisplayName { get; }

        public bool IsMemberOfGroup(string groupName)
        {
            var domainId = DomainId.Parse(groupName);
            // A bare group name with no domain is assumed to belong to the user's own domain.
            domainId ??= new DomainId(this.Domain, groupName);

            if (this.groups.Contains(domainId))
                return true;

            // Expands only once: the recursive walk replaces the direct set, and after that a miss
            // returns false without another query.
            if (!this.expanded)
            {
                var list = new HashSet<DomainId>();
                this.directory.GetParentGroups(new DomainId(this.Domain, this.UserName), list, true);
                this.groups = list;
                this.expanded = true;
                return list.Contains(domainId);
            }
            return false;
        }
        /// <summary>
        /// Runs synchronously and wraps the result.
        /// </summary>
        public ValueTask<bool> IsMemberOfGroupAsync(string groupName, CancellationToken cancellationToken = default)
            => ValueTask.FromResult(this.IsMemberOfGroup(groupName));

        public bool Equals(ActiveDirectoryUser? other)
        {
            if (ReferenceEquals(this, other)) return true;
            if (other is null) return false;
            return string.Equals(this.Domain, other.Domain, StringComparison.OrdinalIgnoreCase)
                && string.Equals(this.UserName, other.UserName, StringComparison.OrdinalIgnoreCase);
        }
        public bool Equals(IUserDirectoryUser? other) => this.Equals(other as ActiveDirectoryUser);
        public bool Equals(IUserDirectoryPrincipal? other) => this.Equals(other as ActiveDirectoryUser);
        public override bool Equals(object? obj) => this.Equals(obj as ActiveDirectoryUser);
        /// <summary>
        /// Hash and equality both ignore case, treating Domain and UserName the same way.
        /// </summary>
        public override int GetHashCode() => StringComparer.OrdinalIgnoreCase.GetHashCode(this.Domain) ^ StringComparer.OrdinalIgnoreCase.GetHashCode(this.UserName);
        public override string ToString() => this.PrincipalName;
    }
    /// <summary>
    /// Group wrapper that holds only the name and domain and makes no further directory calls.
    /// </summary>
    private sealed class ActiveDirectoryGroup : IUserDirectoryGroup, IEquatable<ActiveDirectoryGroup>
    {
        private readonly MultiDomainActiveDirectory directory;
        public ActiveDirectoryGroup(DomainId domainId, MultiDomainActiveDirectory directory)
        {
            this.GroupName = domainId.Id;
            this.Domain = domainId.Domain;
            this.directory = directory;
        }

        public string GroupName { get; }
        public string Domain { get; }
        string IUserDirectoryPrincipal.Name => this.GroupName + '@' + this.Domain;
        string IUserDirectoryPrincipal.DisplayName => this.GroupName;

        /// <summary>
        /// Groups cannot be asked about their own membership; both this method and the async form
        /// throw NotSupportedException.
        /// </summary>
        public bool IsMemberOfGroup(string groupName) => throw new NotSupportedException();
        public ValueTask<bool> IsMemberOfGroupAsync(string groupName, CancellationToken cancellationToken = default)
            => ValueTask.FromResult(this.IsMemberOfGroup(groupName));

        public bool Equals(ActiveDirectoryGroup? other)
        {
            if (ReferenceEquals(this, other)) return true;
            if (other is null) return false;
            return string.Equals(this.Domain, other.Domain, StringComparison.OrdinalIgnoreCase)
                && string.Equals(this.GroupName, other.GroupName, StringComparison.OrdinalIgnoreCase);
        }
        public bool Equals(IUserDirectoryGroup? other) => this.Equals(other as ActiveDirectoryGroup);
        public bool Equals(IUserDirectoryPrincipal? other) => this.Equals(other as ActiveDirectoryGroup);
        public override bool Equals(object? obj) => this.Equals(obj as ActiveDirectoryGroup);
        public override int GetHashCode() => StringComparer.OrdinalIgnoreCase.GetHashCode(this.Domain) ^ StringComparer.OrdinalIgnoreCase.GetHashCode(this.GroupName);
        /// <summary>
        /// ToString omits the domain, unlike the Name exposed through the principal interface.
        /// </summary>
        public override string ToString() => this.GroupName;
    }
}
