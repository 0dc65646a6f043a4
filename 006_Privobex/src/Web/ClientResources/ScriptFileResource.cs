/*
 * Base for file resources whose identity is just ResourcePath, which serves as the key, the
 * ToString text and the basis of Equals and GetHashCode. Dependencies come from a mutable list.
 * Subclasses supply only the markup, through the protected Render that the explicit
 * IClientResource.Render forwards to.
 */
using System.Collections.Generic;
using System.Linq;
using System.Security.Cryptography;
using System.Web.UI;

namespace Privobex.Web.ClientResources
{
    /// <summary>
    /// Base class for all client resources that refer to files, such as script and stylesheet files.
    /// </summary>
    public abstract class ScriptFileResource : ClientResource, IClientResource
    {
        public IList<IClientResource> Dependencies { get; }
            = new List<IClientResource>();

        protected ScriptFileResource()
        {
        }

        public string ResourcePath
        {
            get => this.RelativePath;
            set => this.RelativePath = value;
        }

        protected abstract void Render(HtmlTextWriter writer, IClientResourceManager resourceManager);

        public override string ToString()
        {
            return this.ResourcePath;
        }
        public override int GetHashCode()
        {
            // A null path hashes like "", which stays consistent with Equals because two null
            // paths compare equal.
            return (this.ResourcePath ?? "").GetHashCode();
        }
        public override bool Equals(object obj)
        {
            // Only the path is compared, not the subclass or the dependencies, so a stylesheet and
            // a script with one path are equal.
            var resource = obj as ScriptFileResource;
            if (resource == null)
                return false;
            return this.ResourcePath == resource.ResourcePath;
        }
        string IClientResource.GetKey(IClientResourceManager resourceManager)
        {
            return this.ResourcePath;
        }
        IEnumerable<IClientResource> IClientResource.GetDependencies(IClientResourceManager resourceManager)
        {
            // Returns a read-only copy, so callers can't change the list and later additions don't
            // alter an earlier result.
            return this.Dependencies.ToList().AsReadOnly();
        }
        void IClientResource.Render(HtmlTextWriter writer, IClientResourceManager resourceManager)
        {
            this.Render(writer, resourceManager);
        }
    }
}
