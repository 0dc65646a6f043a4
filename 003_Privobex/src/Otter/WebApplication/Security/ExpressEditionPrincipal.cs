/*
 * Represents the single express-edition user: an identity with no roles, fixed names and no email.
 * IsMemberOfGroup grants every group. Both Equals overloads compare only the Name property,
 * ExpressUser, not the identity name Express User.
 */
using System.Security.Principal;
using Privobex.Extensibility.UserDirectories;
using Privobex.Serialization;

namespace Privobex.Otter.WebApplication.Security
{
    internal sealed class ExpressEditionPrincipal : GenericPrincipal, IUserDirectoryUser
    {
        public ExpressEditionPrincipal()
            : base(new GenericIdentity("Express User"), new string[0])
        {
        }

        public string DisplayName => "Express Edition User";
        public string EmailAddress => null;
        public string Name => "ExpressUser";

        public bool Equals(IUserDirectoryUser other)
        {
            return this.Name == other.Name;
        }
        public bool Equals(IUserDirectoryPrincipal other)
        {
            return this.Name == other.Name;
        }
        public bool IsMemberOfGroup(string groupName)
        {
            return true;
        }
    }
}
