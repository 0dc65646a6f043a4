/*
 * Groups client resources under one key without markup of its own. GetKey returns the given name,
 * GetDependencies returns the given resources, and Render writes nothing.
 */
using System;
using System.Collections.Generic;
using System.Web.UI;

namespace Privobex.Web.ClientResources
{
    public sealed class AggregateResource : IClientResource
    {
        private IEnumerable<IClientResource> dependencies;
        private string keyName;

        public AggregateResource(string keyName, params IClientResource[] dependencies)
            : this(keyName, (IEnumerable<IClientResource>)dependencies)
        {
        }
        public AggregateResource(string keyName, IEnumerable<IClientResource> dependencies)
        {
            if (keyName == null)
                throw new ArgumentNullException("keyName");
            if (dependencies == null)
                throw new ArgumentNullException("dependencies");

            this.keyName = keyName;
            // The sequence is kept by reference, not copied, so later changes to a mutable
            // collection passed in show up in GetDependencies. An empty sequence is allowed; only
            // null is rejected.
            this.dependencies = dependencies;
        }

        IEnumerable<IClientResource> IClientResource.GetDependencies(IClientResourceManager resourceManager)
        {
            return this.dependencies;
        }
        string IClientResource.GetKey(IClientResourceManager resourceManager)
        {
            return this.keyName;
        }
        void IClientResource.Render(HtmlTextWriter writer, IClientResourceManager resourceManager)
        {
        }
    }
}
