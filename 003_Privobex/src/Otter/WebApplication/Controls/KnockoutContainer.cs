/*
 * Renders a Knockout-bound block for a component type: the type's embedded HTML resource goes
 * inside a div, and an inline script on document ready either calls a named entry point or binds a
 * new view model to that div. The component's embedded script (the type's resource path plus
 * ".js") is loaded along with jQuery, Knockout and any extra dependencies. Both rendering paths
 * pass the same JSON argument, taken from GetInputArguments if it is set, otherwise from
 * InputArguments. The div's id is what the script looks up, so the container always requires an
 * ID.
 */
using System;
using System.Collections.Generic;
using System.IO;
using static Privobex.PrivobexLib;
using static Privobex.Otter.WebApplication.Resources.ClientResources;
using Privobex.Web;
using Privobex.Web.ClientResources;
using Privobex.Web.Controls;
using Privobex.Web.Controls.SimpleHtml;
using Privobex.Web.PageFree;
using static Privobex.PrivobexLib.Util;
using System.Web;

namespace Privobex.Otter.WebApplication.Controls
{
    internal class KnockoutContainer : Element, IMandatoryClientIdPolicyContainer
    {
        private Type componentType;

        /// <summary>
        /// A null page gives a null type, so the chained constructor throws ArgumentNullException.
        /// </summary>
        public KnockoutContainer(SimplePageBase page)
            : this(page?.GetType())
        {
        }
        /// <summary>
        /// Extra client resources, yielded after jQuery and Knockout and before the component's own
        /// script.
        /// </summary>
        public ICollection<ClientResource> AdditionalDependencies { get; } = new List<ClientResource>();
        public KnockoutContainer(Type componentType) : base("uninclused")
        {
            if (componentType == null)
                throw new ArgumentNullException(nameof(componentType));

            this.componentType = componentType;
            // Default view model constructor name used when no EntryPoint is set, e.g. a type
            // named ServersPage gives "ServersPageViewModel".
            this.ViewModelName = componentType.Name + "ViewModel";
            this.IsIdRequired = true;
        }

        public string EntryPoint { get; set; }

        public string ViewModelName { get; set; }

        /// <summary>
        /// Allows inserting of a json object into the container's script.
        /// </summary>
        public object InputArguments { get; set; }

        /// <summary>
        /// Allows the data to be inserted into the container's script to be 
        /// defined later.
        /// </summary>
        public Func<KnockoutContainer, object> GetInputArguments { get; set; }

        bool? IMandatoryClientIdPolicyContainer.IsIdRequired => true;

        protected override IEnumerable<ClientResource> GetClientResources()
        {
            yield return PrivobexLibWebCR.jquery;
            yield return PrivobexLibWebCR.knockout;

            foreach( var alternateResource in this.AdditionalDependencies )
            {
                yield return alternateResource;
            }

            var scriptPath = this.componentType.GetResourcePath();
            yield return new JavascriptResource(scriptPath + ".js");
        }
        /// <summary>
        /// A hidden container writes nothing, not even the script, so no binding runs for it.
        /// </summary>
        protected override void WriteHtml(SlimHtmlTextWriter writer)
        {
            if (!this.Visible)
                return;

            writer.WriteStartTag("div");
            writer.WriteAttribute("id", this.ID);

            // The markup comes from an embedded resource in the component type's assembly, at the
            // same path as the script but with ".html".
            var cr = new ClientResource(this.componentType.Assembly, this.componentType.GetResourcePath() + ".html");
            using (var source = cr.Open(Page.ClientResourceManager))
            using (var reader = new StreamReader(source, PrivobexLib.UTF8Encoding))
                reader.CopyTo(writer);

            writer.WriteEndTag();

            writer.Write(@"<script type=""text/javascript"">");
            writer.Write(@"$(function(){");
            // EntryPoint wins over ViewModelName; when both are empty the script block holds an
            // empty ready handler.
            if (!string.IsNullOrEmpty(this.EntryPoint))
            {
                writer.Write(this.EntryPoint);
                writer.Write('(');
                JavaScript.WriteJson(writer, this.GetInputArguments != null ? this.GetInputArguments(this) : this.InputArguments);
                writer.Write(");");
            }
            else if (!string.IsNullOrEmpty(this.ViewModelName))
            {
                writer.Write("ko.applyBindings(new " + this.ViewModelName + "(");
                JavaScript.WriteJson(writer, this.GetInputArguments != null ? this.GetInputArguments(this) : this.InputArguments);
                // The id is JSON-string encoded with quotes, so the binding is scoped to this div
                // rather than the whole page.
                writer.Write("), document.getElementById(" + HttpUtility.JavaScriptStringEncode(ID, true) + "));");
            }
            writer.Write(@"});");
            writer.Write(@"</script>");
        }
    }
}
