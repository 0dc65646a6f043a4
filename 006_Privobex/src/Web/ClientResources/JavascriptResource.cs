/*
 * Describes a script file by path and renders it as a script tag whose src the resource manager
 * resolves and then HTML-attribute-encodes.
 */
using System.Reflection;
using System.Security.Cryptography;
using System.Web;
using System.Web.UI;

namespace Privobex.Web.ClientResources
{
    /// <summary>
    /// Represents a JavaScript file.
    /// </summary>
    public sealed class JavascriptResource : ScriptFileResource
    {
        public JavascriptResource()
        {
        }

        public JavascriptResource(string resourcePath, params IClientResource[] dependencies)
        {
            this.ResourcePath = resourcePath;
            // A caller who explicitly passes null for the params array gets no dependencies
            // instead of an exception.
            foreach (var d in dependencies ?? new IClientResource[0])
                this.Dependencies.Add(d);
        }

        public JavascriptResource(Assembly embeddedIn, string resourcePath, params IClientResource[] dependencies)
            : this(resourcePath, dependencies)
        {
            // Runs after the chained constructor has set the path and dependencies, so only the
            // assembly is added here.
            this.EmbeddedIn = embeddedIn;
        }

        public string CharSet { get; set; }

        /// <summary>
        /// Target-typed new picks the path-only constructor, so the result has no dependencies.
        /// </summary>
        public static JavascriptResource Create(string resourcePath) => new(resourcePath);

        protected override void Render(HtmlTextWriter writer, IClientResourceManager resourceManager)
        {
            writer.Write(@"<script type=""text/javascript"" src=""{0}""", HttpUtility.HtmlAttributeEncode(resourceManager.ResolveResourcePath(this.ResourcePath)));
            // The charset attribute is written only when CharSet is set. PrivobexLibCR.ace sets it
            // to utf-8, which adds charset="utf-8" after src.
            if (!string.IsNullOrEmpty(this.CharSet))
                writer.Write(" charset=\"{0}\"", HttpUtility.HtmlAttributeEncode(this.CharSet));
            writer.WriteLine("></script>");
        }
    }
}
