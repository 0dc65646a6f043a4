/*
 * Builds a tabbed panel from TabbedContent items: a row of underlined tabs, then each content's
 * div, then a jQuery invocation of inedojq_TabbedContainer on this element, written right after
 * the div. The container always requires a client ID.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Privobex.Web.ClientResources;
using Privobex.Web.Controls.Layout;
using Privobex.Web.Controls.SimpleHtml;

namespace Privobex.Web.Controls
{
    public sealed class TabbedContainer : Div, IMandatoryClientIdPolicyContainer
    {
        bool ? IMandatoryClientIdPolicyContainer.IsIdRequired => true;

        public TabbedContainer(params TabbedContent[] contents)
            : this((IEnumerable<TabbedContent>)contents)
        {
            // Runs after the chained constructor has already filled the controls, so an empty
            // array is rejected only here; a null array is rejected earlier by that constructor.
            if (contents == null || contents.Length == 0)
                throw new ArgumentNullException(nameof(contents));
        }
        public TabbedContainer(IEnumerable<TabbedContent> contents)
        {
            if (contents == null)
                throw new ArgumentNullException(nameof(contents));

            // Both selections keep the input order, so the first tab pairs with the first content
            // div.
            AhControls.Add(this.Controls, new UnderlinedTabs(contents.Select(c => c.Tab)), contents.Select(c => c.Contents));
        }

        protected override IEnumerable<ClientResource> GetClientResources()
        {
            yield return new JavascriptResource(
                this.GetType().Assembly,
                "/Controls/_ToPrivobexLib/inedojq_AhTabbedContainer.js",
                PrivobexLibCR.jquery
            );
        }

        protected override void WriteHtml(SlimHtmlTextWriter writer)
        {
            base.WriteHtml(writer);
            ISimpleControl jq = new JQueryInvocation(this, "inedojq_TabbedContainer", Array.Empty<object>());
            jq.WriteHtml(writer);
        }
    }
}
