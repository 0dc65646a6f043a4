/*
 * Renders a div that holds a tab control followed by a button, adds a wrapper class at render time
 * and requests a side-by-side stylesheet as its only client resource.
 */
using System.Collections.Generic;
using Privobex.Web.ClientResources;
using Privobex.Web.Controls;
using Privobex.Web.Controls.SimpleHtml;
using Privobex.Web;

namespace Privobex.Web.Controls.Layout
{
    public class TabsAndButtonContainer : Div
    {
        public TabsAndButtonContainer(Element tabs, Element button)
        {
            this.Controls.Add(tabs);
            this.Controls.Add(button);
        }
        /// <summary>
        /// Adds the controls in the same order as the Element overload, for tabs that are page
        /// controls rather than elements.
        /// </summary>
        public TabsAndButtonContainer(SimplePageControl tabs, Element button)
        {
            this.Controls.Add(tabs);
            this.Controls.Add(button);
        }

        protected override void WriteHtml(SlimHtmlTextWriter writer)
        {
            // Added just before the base writes the div, so the class appears on this div's own
            // tag.
            this.Classes.Add("tabs-and-button-wrapper");
            
            base.WriteHtml(writer);
        }

        protected override IEnumerable<ClientResource> GetClientResources()
        {
            yield return this.GetSideBySideStyleSheetResource();
        }
    }
}
