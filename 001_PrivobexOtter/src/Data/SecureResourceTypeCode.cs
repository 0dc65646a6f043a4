/*
 * Converts secure resource kinds into the one-letter codes stored in this domain, and back. A kind
 * can come from a CLR type, passed to FromType, or from a SecureResourceType value, passed to
 * FromEnum; ToEnum turns a code back into that enum. Each method throws
 * ArgumentOutOfRangeException when its input matches none of the five codes.
 */
using Privobex.Extensibility.CIServers;
using Privobex.Extensibility.Git;
using Privobex.Extensibility.IssueTrackers;
using Privobex.Extensibility.SecureResources;
using Privobex.Extensions.SecureResources;

namespace Privobex.Otter.Data;

public static partial class Domains
{
    public static class SecureResourceTypeCode
    {
        public const string General = "G";
        public const string IssueTrackerProject = "I";
        public const string GitRepository = "R";
        public const string CIProject = "C";
        public const string DockerRepository = "D";

        /// <summary>
        /// Checks run top to bottom and the first match wins. SecureResource is tested last, so a
        /// type assignable to GitRepository returns "R" rather than "G".
        /// </summary>
        public static string FromType(Type typ)
        {
            if (typ.IsAssignableTo(typeof(GitRepository)))
                return GitRepository;
            else if (typ.IsAssignableTo(typeof(IssueTrackerProject)))
                return IssueTrackerProject;
            else if (typ.IsAssignableTo(typeof(CIProject)))
                return CIProject;
            else if (typ.IsAssignableTo(typeof(DockerRepository)))
                return DockerRepository;
            else if (typ.IsAssignableTo(typeof(SecureResource)))
                return General;

            // Reached only when typ can be assigned to none of the five types above.
            throw new ArgumentOutOfRangeException(nameof(typ));
        }

        public static string FromEnum(SecureResourceType type)
            => type switch
            {
                SecureResourceType.CIProject => CIProject,
                SecureResourceType.DockerRepository => DockerRepository,
                SecureResourceType.General => General,
                SecureResourceType.GitRepository => GitRepository,
                SecureResourceType.IssueTrackerProject => IssueTrackerProject,
                _ => throw new ArgumentOutOfRangeException(nameof(type))
            };

        /// <summary>
        /// Reverses FromEnum. The string match is ordinal and case-sensitive, so "r" throws.
        /// </summary>
        public static SecureResourceType ToEnum(string code)
            => code switch
            {
                CIProject => SecureResourceType.CIProject,
                DockerRepository => SecureResourceType.DockerRepository,
                General => SecureResourceType.General,
                GitRepository => SecureResourceType.GitRepository,
                IssueTrackerProject => SecureResourceType.IssueTrackerProject,
                _ => throw new ArgumentOutOfRangeException(nameof(code))
            };
    }
}
