using System;
using System.DirectoryServices;
using System.Linq;

namespace Privobex.Otter.WebApplication.Security.UserDirectories
{
    internal sealed class DomainId : IEquatable<DomainId>
    {
        /// <summary>
        /// The id is required. The domain is not checked here, but the factory methods below never
        /// produce an empty one.
        /// </summary>
        public DomainId(string domain, string id)
        {
            if (string.IsNullOrEmpty(id))
                throw new ArgumentNullException(nameof(id));

            this.Domain = domain;
            this.Id = id;
        }

        public string Domain { get; }
        public string Id { get; }

        public static DomainId GetFromSearchResult(SearchResult result)
        {
            string id = null;
            string domain = null;
            var principalName = LdapDirectoryBase.GetSearchResultPropertyValue(result, "userPrincipalName");
            if (!string.IsNullOrWhiteSpace(principalName))
            {
                var split = principalName.Split(new[] { '@' }, 2, StringSplitOptions.RemoveEmptyEntries);
                if (split.Length > 0)
                {
                    id = split[0];
                    if (split.Length > 1)
                        domain = split[1];
                }
            }
            if (string.IsNullOrWhiteSpace(id))
            {
                id = LdapDirectoryBase.GetSearchResultPropertyValue(result, "sAMAccountName");
                if (string.IsNullOrWhiteSpace(id))
                    id = LdapDirectoryBase.GetSearchResultPropertyValue(result, "name");
            }
            if (string.IsNullOrWhiteSpace(domain))
                domain = string.Join(".", result.Path.Split(',').Where(p => p.StartsWith("DC=", StringComparison.OrdinalIgnoreCase)).Select(p => p.Substring(3)));

            if (string.IsNullOrWhiteSpace(id) || string.IsNullOrWhiteSpace(domain))
                return null;

            return new DomainId(domain, id);
        }
        /// <summary>
        /// Ignores userPrincipalName, so the domain always comes from the path's DC components and
        /// the id from sAMAccountName or name.
        /// </summary>
        public static DomainId GetFromSearchResultEx(SearchResult result)
        {
            var id = LdapDirectoryBase.GetSearchResultPropertyValue(result, "sAMAccountName");
            if (string.IsNullOrWhiteSpace(id))
                id = LdapDirectoryBase.GetSearchResultPropertyValue(result, "name");
            var domain = string.Join(".", result.Path.Split(',').Where(p => p.StartsWith("DC=", StringComparison.OrdinalIgnoreCase)).Select(p => p.Substring(3)));

            if (string.IsNullOrWhiteSpace(id) || string.IsNullOrWhiteSpace(domain))
                return null;

            return new DomainId(domain, id);
        }
        /// <summary>
        /// The '@' form is tried first, so "a@b" gives id "a" and domain "b"; otherwise "B\a" gives
        /// domain "B" and id "a". Text with neither separator, or with an empty side, returns null.
        /// </summary>
        public static DomainId Parse(string principalName)
        {
            var parts = principalName.Split(new[] { '@' }, 2, StringSplitOptions.RemoveEmptyEntries);
            if (parts.Length == 2)
                return new DomainId(parts[1], parts[0]);

            parts = principalName.Split(new[] { '\\' }, 2, StringSplitOptions.RemoveEmptyEntries);
            if (parts.Length == 2)
                return new DomainId(parts[0], parts[1]);

            return null;
        }

        public bool Equals(DomainId other)
        {
            if (ReferenceEquals(this, other))
                return true;

            if (other == null)
                return false;

            return string.Equals(this.Domain, other.Domain, StringComparison.OrdinalIgnoreCase)
                && string.Equals(this.Id, other.Id, StringComparison.OrdinalIgnoreCase);
        }

        public override bool Equals(object obj) => this.Equals(obj as DomainId);
        /// <summary>
        /// Hashes with the same case-insensitive comparer as Equals, so values that compare equal
        /// get equal hashes.
        /// </summary>
        public override int GetHashCode() => StringComparer.OrdinalIgnoreCase.GetHashCode(this.Domain) ^ StringComparer.OrdinalIgnoreCase.GetHashCode(this.Id);
        public override string ToString() => this.Id + "@" + this.Domain;
    }
}
