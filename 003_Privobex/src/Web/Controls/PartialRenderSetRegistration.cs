/*
 * Emits a script that, once the page is ready, registers the client IDs of the given elements with
 * AhWeb as one partial-render set.
 */
using System;
using System.Linq;
using Newtonsoft.Json;

namespace Privobex.Web.Controls
{
    public sealed class PartialRenderSetRegistration : Element
    {
        private readonly Element[] elements;

        public PartialRenderSetRegistration(params Element[] elements)
            : base("script")
        {
            this.elements = elements ?? throw new ArgumentNullException("elements");
            // Forces each element to render an ID so the registered list can name it; for example,
            // IDs "x" and "y" give ["x","y"].
            foreach (var e in this.elements)
                e.IsIdRequired = true;
        }

        protected override void WriteHtml(SlimHtmlTextWriter writer)
        {
            writer.Write("<script type=\"text/javascript\">$(function(){");
            writer.Write("AhWeb.RegisterPartialRenderSet(" + JsonConvert.SerializeObject(this.elements.Select(t => t.ID)) + ");");
            writer.WriteLine("});</script>");
        }
    }
}
