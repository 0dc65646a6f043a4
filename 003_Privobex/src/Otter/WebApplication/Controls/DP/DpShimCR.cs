/*
 * Declares the DP client-side JavaScript resources, each a JavascriptResource with a name and the
 * resources it depends on, built through res. DP.js depends on PrivobexLibWebCR.jqui and
 * knockout_mapping, and DP.Component.js depends on DP.js. Each widget script depends on
 * DP.Component.js plus any library it needs; filebrowser.js depends only on jstree.
 */
using System;
using System.Threading;
using Privobex.Agents;
using Privobex.Diagnostics;
using Privobex.Web;
using Privobex.Web.ClientResources;
using Privobex.Web.Controls;
using Privobex.Otter.WebApplication.Resources;
using Newtonsoft.Json.Linq;

namespace Privobex.Otter.WebApplication.Controls.DP
{
    public static class DpShimCR
    {
        /// <summary>
        /// Static field initializers run in textual order, and this field must come first, because
        /// the initializer below reads DP and so forces DPLazy.Value while the type is being
        /// initialized.
        /// </summary>
        private static readonly Lazy<ClientResource> DPLazy = res(
            "DP/DP.js",
            Privobex.Web.ClientResources.PrivobexLibWebCR.jqui,
            Privobex.Web.ClientResources.PrivobexLibWebCR.knockout_mapping
        );
        public static ClientResource DP => DPLazy.Value;

        /// <summary>
        /// Passing DP evaluates it immediately, so DP.js is created when this field is initialized,
        /// not when DP_Component is first read.
        /// </summary>
        private static readonly Lazy<ClientResource> DP_ComponentLazy = res(
            "DP/DP.Component.js",
            DP
        );
        public static ClientResource DP_Component => DP_ComponentLazy.Value;

        // file: DP/dp-tagtextbox.js
        private static Lazy<ClientResource> dp_tagtextboxLazy => res(
            "DP/dp-tagtextbox.js",
            DP_Component, Privobex.Web.ClientResources.PrivobexLibWebCR.select2 );
        /// <summary>
        /// The Lazy above is an expression-bodied property, so each read of dp_tagtextbox creates a
        /// new Lazy and a new JavascriptResource; the same holds for the other widget resources
        /// below.
        /// </summary>
        public static ClientResource dp_tagtextbox => dp_tagtextboxLazy.Value;

        // file: DP/dp-filter.js
        private static Lazy<ClientResource> dp_filterLazy => res(
            "DP/dp-filter.js",
            DP_Component );
        public static ClientResource dp_filter => dp_filterLazy.Value;

        // file: DP/dp-statusimg.js
        private static Lazy<ClientResource> dp_statusimgLazy => res(
            "DP/dp-statusimg.js",
            DP_Component );
        public static ClientResource dp_statusimg => dp_statusimgLazy.Value;

        // file: DP/dp-validationsummary.js
        private static Lazy<ClientResource> dp_validationsummaryLazy => res(
            "DP/dp-validationsummary.js",
            DP_Component );
        public static ClientResource dp_validationsummary => dp_validationsummaryLazy.Value;

        // file: DP/dp-timepicker.js
        private static Lazy<ClientResource> dp_timepickerLazy => res(
            "DP/dp-timepicker.js",
            Privobex.Web.ClientResources.PrivobexLibWebCR.jquery_timepicker, DP_Component );
        public static ClientResource dp_timepicker => dp_timepickerLazy.Value;

        // file: DP/dp-formfield.js
        private static Lazy<ClientResource> dp_formfieldLazy => res(
            "DP/dp-formfield.js",
            DP_Component, Privobex.Web.ClientResources.PrivobexLibWebCR.inedojq_formfield );
        public static ClientResource dp_formfield => dp_formfieldLazy.Value;

        // file: DP/dp-content.js
        private static Lazy<ClientResource> dp_contentLazy => res(
            "DP/dp-content.js",
            DP_Component );
        public static ClientResource dp_content => dp_contentLazy.Value;

        // file: DP/dp-otterscripteditor.js
        private static Lazy<ClientResource> dp_otterscripteditorLazy => res(
            "DP/dp-otterscripteditor.js",
            Privobex.Web.ClientResources.PrivobexLibWebCR.ace, DP_Component, Privobex.Web.ClientResources.PrivobexLibWebCR.ah_kodragdrop, Privobex.Web.ClientResources.PrivobexLibWebCR.ah_koautocomplete );
        public static ClientResource dp_otterscripteditor => dp_otterscripteditorLazy.Value;

        // file: DP/filebrowser.js
        private static Lazy<ClientResource> filebrowserLazy => res(
            "DP/filebrowser.js",
            Privobex.Otter.WebApplication.Resources.ClientResources.jstree );
        public static ClientResource filebrowser => filebrowserLazy.Value;
              

        /// Creates a LazyInitializer for a JS resource
        private static Lazy<ClientResource> res(
            string name,
            params ClientResource[] dependencies )
        {
            // With PublicationOnly, several threads may each run the factory, but only the first
            // result is stored, and a failing factory is retried on the next access.
            return new Lazy<ClientResource>( () => new JavascriptResource( name, dependencies ), LazyThreadSafetyMode.PublicationOnly );
        }
    }
}
