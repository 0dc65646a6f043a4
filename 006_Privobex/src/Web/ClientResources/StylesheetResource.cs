/*
 * Describes a stylesheet file by path and renders it as a link element whose href the resource
 * manager resolves.
 */
using System;
using System.Reflection;
using System.Web.UI;

namespace Privobex.Web.ClientResources
{
    /// <summary>
    /// Represents a CSS stylesheet file.
    /// </summary>
    public sealed class StylesheetResource : ScriptFileResource
    {
        public StylesheetResource()
        {
        }

        public StylesheetResource(string resourcePath, params IClientResource[] dependencies)
        {
            this.ResourcePath = resourcePath;
            // Passing null for the params array leaves the dependency list empty.
            foreach (var d in dependencies ?? new IClientResource[0])
                this.Dependencies.Add(d);
        }

        /// <summary>
        /// Chains to the path-only constructor, so a stylesheet embedded in an assembly starts with
        /// no dependencies.
        /// </summary>
        public StylesheetResource(Assembly embeddedIn, string resourcePath)
            : this(resourcePath)
        {
            this.EmbeddedIn = embeddedIn;
        }

        protected override void Render(HtmlTextWriter writer, IClientResourceManager resourceManager)
        {
            // HtmlTextWriter attaches pending attributes to the next RenderBeginTag, so all three
            // must be added before the link tag is begun.
            writer.AddAttribute(HtmlTextWriterAttribute.Type, "text/css");
            writer.AddAttribute(HtmlTextWriterAttribute.Rel, "stylesheet");
            writer.AddAttribute(HtmlTextWriterAttribute.Href, resourceManager.ResolveResourcePath(this.ResourcePath));
            writer.RenderBeginTag(HtmlTextWriterTag.Link);
            writer.RenderEndTag();
        }
    }
}
