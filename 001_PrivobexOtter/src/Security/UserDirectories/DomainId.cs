using System.DirectoryServices;

namespace Privobex.Otter.Security.UserDirectories;

public sealed class DomainId(string? domain, string? id) : IEquatable<DomainId>
{
    public string? Domain { get; } = domain;
    /// <summary>
    /// Id must be non-empty or construction throws, while Domain may be null.
    /// </summary>
    public string Id { get; } = !string.IsNullOrEmpty(id) ? id : throw new ArgumentNullException(nameof(id));

    public static DomainId? GetFromSearchResult(SearchResult result)
    {
        string? id = null;
        string? domain = null;

        var userPrincipalName = LdapDirectoryBase.GetSearchResultPropertyValue(result, "userPrincipalName");
        if (!string.IsNullOrWhiteSpace(userPrincipalName))
        {
            // Splits at the first '@' only; empty pieces are dropped, so a leading '@' leaves one
            // piece, which is taken as the id with no domain.
            var split = userPrincipalName.Split(['@'], 2, StringSplitOptions.RemoveEmptyEntries);
            if (split.Length > 0)
            {
                id = split[0];
                if (split.Length > 1)
                    domain = split[1];
            }
        }

        // Falls back to sAMAccountName, then to name, when the principal name gave no id.
        if (string.IsNullOrWhiteSpace(id))
        {
            id = LdapDirectoryBase.GetSearchResultPropertyValue(result, "sAMAccountName");
            if (string.IsNullOrWhiteSpace(id))
                id = LdapDirectoryBase.GetSearchResultPropertyValue(result, "name");
        }

        // Joins the DC components of the path, so a path ending "OU=x,DC=corp,DC=local" gives
        // "corp.local".
        if (string.IsNullOrWhiteSpace(domain))
        {
            // get from path (includes CN,OU,DC, etc)
            domain = string.Join(".",
                result.Path.Split(',')
                    .Where(p => p.StartsWith("DC=", StringComparison.OrdinalIgnoreCase))
                    .Select(p => p.Substring("DC=".Length))
            );
        }

        if (string.IsNullOrWhiteSpace(id) || string.IsNullOrWhiteSpace(domain))
            return null;

        return new DomainId(domain, id);
    }

    /// <summary>
    /// Unlike GetFromSearchResult, this ignores userPrincipalName and always takes the domain from
    /// the path.
    /// </summary>
    public static DomainId? GetFromSearchResultEx(SearchResult result)
    {
        string? id = LdapDirectoryBase.GetSearchResultPropertyValue(result, "sAMAccountName");
        if (string.IsNullOrWhiteSpace(id))
        {
            id = LdapDirectoryBase.GetSearchResultPropertyValue(result, "name");
        }

        // get from path (includes CN,OU,DC, etc)
        string domain = string.Join(".",
            result.Path.Split(',')
                .Where(p => p.StartsWith("DC=", StringComparison.OrdinalIgnoreCase))
                .Select(p => p.Substring("DC=".Length))
            );

        if (string.IsNullOrWhiteSpace(id) || string.IsNullOrWhiteSpace(domain))
            return null;

        return new DomainId(domain, id);
    }

    /// <summary>
    /// '@' is tried first: "a@b" gives Id a and Domain b, while "b\a" gives Domain b and Id a; a
    /// string with neither separator, or with an empty side, gives null.
    /// </summary>
    public static DomainId? Parse(string principalName)
    {
        // split up domain\user and user@domain
        var split = principalName.Split(['@'], 2, StringSplitOptions.RemoveEmptyEntries);
        if (split.Length == 2)
            return new DomainId(split[1], split[0]);
        
        split = principalName.Split(['\\'], 2, StringSplitOptions.RemoveEmptyEntries);
        if (split.Length == 2)
            return new DomainId(split[0], split[1]);

        return null;
    }
    public bool Equals(DomainId? other)
    {
        // The same reference counts as equal without comparing strings.
        if (this == other)
            return true;

        if (other == null)
            return false;

        return
            string.Equals(this.Domain, other.Domain, StringComparison.OrdinalIgnoreCase) &&
            string.Equals(this.Id, other.Id, StringComparison.OrdinalIgnoreCase);
    }
    public override bool Equals(object? obj) => this.Equals(obj as DomainId);
    public override int GetHashCode() => StringComparer.OrdinalIgnoreCase.GetHashCode(this.Domain) ^ StringComparer.OrdinalIgnoreCase.GetHashCode(this.Id);
    public override string ToString() => this.Id + '@' + this.Domain;
}
