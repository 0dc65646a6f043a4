/*
 * Catalogues the shared script and stylesheet resources as a dependency graph, where each member
 * names a path plus the resources it needs. For example, DP_Component needs DP, which needs jqui
 * and knockout_mapping, which needs knockout. Properties build a fresh instance on every read,
 * while the fields at the end are built once during static initialization. Both kinds compare
 * equal by path through ScriptFileResource, so repeated references to one resource collapse to one
 * key.
 */
namespace Privobex.Web.ClientResources
{
    public static class PrivobexLibCR
    {
        public static ClientResource inedojq_frameddialog
        {
            get { return new JavascriptResource("jQuery/inedojq/inedojq_frameddialog.js", jquery, jqui); }
        }
        public static ClientResource inedojq_defaulter
        {
            get { return new JavascriptResource("jQuery/inedojq/inedojq_defaulter.js", jquery); }
        }
        public static ClientResource inedojq_comboselect
        {
            get { return new JavascriptResource("jQuery/inedojq/inedojq_comboselect.js", jquery, select2); }
        }
        public static ClientResource inedojq_actionhyperlink
        {
            get { return new JavascriptResource("jQuery/inedojq/inedojq_actionhyperlink.js", jquery); }
        }
        public static ClientResource inedojq_codeeditor
        {
            get { return new JavascriptResource("jQuery/inedojq/inedojq_codeeditor.js", jquery, ace); }
        }
        public static ClientResource inedojq_formfield
        {
            get { return new JavascriptResource("jQuery/inedojq/inedojq_formfield.js", jquery, jqui); }
        }
        public static ClientResource inedojq_initmodal
        {
            get { return new JavascriptResource("jQuery/inedojq/inedojq_initmodal.js", jquery); }
        }
        public static ClientResource jquery
        {
            // Many resources here list this directly. Because equality and key go by path, every
            // fresh copy shares the key "jQuery/jquery-1.11.3.min.js".
            get { return new JavascriptResource("jQuery/jquery-1.11.3.min.js"); }
        }
        public static ClientResource AH
        {
            // Shares the key /resources/scripts/AH.js with PrivobexLibCR2.AH, which depends on
            // DP_Component instead of jquery.
            get { return new JavascriptResource("/resources/scripts/AH.js", jquery); }
        }
        public static ClientResource AhHideable
        {
            get { return new JavascriptResource("/resources/scripts/AhHideable.js", jquery); }
        }
        public static ClientResource jquery_timepicker
        {
            // A dependency list may mix kinds, so the stylesheet sits in the same list as the
            // script it accompanies.
            get { return new JavascriptResource("jQuery/jquery.timepicker/1.2.7/jquery.timepicker.min.js", jquery, new StylesheetResource("jQuery/jquery.timepicker/1.2.7/jquery.timepicker.css")); }
        }
        public static ClientResource jquery_cookie
        {
            get { return new JavascriptResource("jQuery/jquery.cookie/1.3.1/jquery.cookie.js", jquery); }
        }
        public static ClientResource jqui
        {
            get
            {
                // Keys and Equals compare paths with case-sensitive ==, so "JQuery/..." here and
                // "jQuery/..." elsewhere are distinct strings.
                return new JavascriptResource("JQuery/jquery-ui-1.11.4/jquery-ui.min.js",
                    jquery,
                    new StylesheetResource("JQuery/jquery-ui-1.11.4/jquery-ui.css"),
                    new StylesheetResource("JQuery/jquery-ui-1.11.4/jquery-ui.structure.css"),
                    new StylesheetResource("JQuery/jquery-ui-1.11.4/jquery-ui.theme.css"),
                    new StylesheetResource("JQuery/jquery-ui-1.11.4/jquery-ui.hacks.css")
                );
            }
        }
        public static ClientResource select2
        {
            get { return new JavascriptResource("jQuery/select2/select2.min.js", jquery, new StylesheetResource("jQuery/select2/select2.css")); }
        }
        public static ClientResource ace
        {
            // Has no dependencies of its own; CharSet adds charset="utf-8" to its script tag.
            get { return new JavascriptResource("ace/ace.js") { CharSet = "utf-8" }; }
        }
        public static ClientResource knockout
        {
            get { return new JavascriptResource("knockout/knockout-3.3.0.min.js"); }
        }
        public static ClientResource knockout_modal
        {
            get { return new JavascriptResource("/resources/scripts/knockout-modal.js", knockout, inedojq_frameddialog); }
        }
        public static ClientResource DP_Component
        {
            get { return new JavascriptResource("/resources/scripts/DP.Component.js", DP); }
        }
        public static ClientResource DP
        {
            // Reads the knockout_mapping field, so it relies on that field having been initialized
            // before DP is first read.
            get { return new JavascriptResource("/resources/scripts/DP.js", jqui, knockout_mapping); }
        }
        public static ClientResource dp_tagtextbox
        {
            get { return new JavascriptResource("/resources/scripts/dp-tagtextbox.js", DP_Component, select2); }

        }
        public static ClientResource dp_statusimg
        {
            get { return new JavascriptResource("/resources/scripts/dp-statusimg.js", DP_Component); }
        }
        public static ClientResource dp_validationsummary
        {
            get { return new JavascriptResource("/resources/scripts/dp-validationsummary.js", DP_Component); }
        }
        /// <summary>
        /// Static field initializers run in textual order, and dp_formfield and the fields after it
        /// read DP through DP_Component. Keeping knockout_mapping above them is what keeps DP from
        /// receiving a null dependency. The explicit array fills the params parameter directly.
        /// </summary>
        public static ClientResource knockout_mapping = new JavascriptResource("/resources/scripts/knockout.mapping-2.4.1.js", new[] { knockout });
        /// <summary>
        /// PrivobexLibCR2 defines another dp_formfield with the same path and an extra
        /// inedojq_formfield dependency. Both share one key.
        /// </summary>
        public static ClientResource dp_formfield = new JavascriptResource("/resources/scripts/dp-formfield.js", DP_Component);
        public static ClientResource dp_filter = new JavascriptResource("/resources/scripts/dp-filter.js", DP_Component);
        /// <summary>
        /// Each of these fields is one shared instance, so adding to its Dependencies list affects
        /// every user of the field.
        /// </summary>
        public static ClientResource dp_otterscripteditor = new JavascriptResource("/resources/scripts/dp-otterscripteditor.js", ace, DP_Component);
        public static ClientResource dp_timepicker = new JavascriptResource("/resources/scripts/dp-timepicker.js", jquery_timepicker, DP_Component);

    }
}
