/*
 * Declares the script and stylesheet resources that pages can request, each by site path, with any
 * resources it depends on passed to its constructor. Most members are expression-bodied and build
 * a new resource object on every read, while chart_js and RestartMan_js are created once and
 * shared.
 */
using Privobex.Web.ClientResources;

namespace Privobex.Otter.WebApplication.Resources;

internal static class ClientResources
{
    /// <summary>
    /// Lists chart_js as its dependency, so the chart library is declared along with the pie chart
    /// script.
    /// </summary>
    public static ClientResource PieChart => new JavascriptResource("/Resources/PieChart/PieChart.js", chartjs.chart_js);
    public static class chartjs
    {
        public static readonly ClientResource chart_js = new JavascriptResource("/Resources/PieChart/chart.min.js");
    }

    /// <summary>
    /// Depends on the shared jqui resource and on the default theme stylesheet, which is built
    /// inline.
    /// </summary>
    public static ClientResource jstree => new JavascriptResource("/Resources/jstree-3.3.1/jstree.min.js", PrivobexLibWebCR.jqui, new StylesheetResource("/Resources/jstree-3.3.1/themes/default/style.min.css"));

    public static ClientResource RaftRowExpander => new JavascriptResource("/Resources/JQuery/RaftRowExpander.js", new StylesheetResource("/Resources/JQuery/RaftRowExpander.css"));

    public static class fine_uploader
    {
        public static ClientResource fine_uploader_gallery_css => new StylesheetResource("/Resources/Scripts/fine-uploader/fine-uploader-gallery.css");
        public static ClientResource fine_uploader_new_css => new StylesheetResource("/Resources/Scripts/fine-uploader/fine-uploader-new.css");
        public static ClientResource fine_uploader_css => new StylesheetResource("/Resources/Scripts/fine-uploader/fine-uploader.css");
        public static ClientResource require_js => new JavascriptResource("/Resources/Scripts/fine-uploader/require.js");
        public static ClientResource dnd_js => new JavascriptResource("/Resources/Scripts/fine-uploader/dnd.js");
        public static ClientResource fine_uploader_core_js => new JavascriptResource("/Resources/Scripts/fine-uploader/fine-uploader.core.js");
        public static ClientResource jquery_fine_uploader_js => new JavascriptResource("/Resources/Scripts/fine-uploader/jquery.fine-uploader.js");
        /// <summary>
        /// Of the fine-uploader members, only this script names a dependency, the new-style
        /// stylesheet; the other stylesheets here stand alone.
        /// </summary>
        public static ClientResource fine_uploader_js => new JavascriptResource("/Resources/Scripts/fine-uploader/fine-uploader.js", fine_uploader_new_css);
    }

    public static ClientResource RestartMan_js { get; } = new JavascriptResource("/resources/scripts/restartman.js");

    public static ClientResource PlanEditor => new JavascriptResource("/Resources/PlanEditor/PlanEditor.js", PrivobexLibWebCR.knockout);

    public static ClientResource OtterDpPage => new JavascriptResource("/Resources/Scripts/OtterDpPage.js", PrivobexLibCR.DP);

    public static class monaco
    {
        /// <summary>
        /// The loader script carries the OtterScript language configuration script as its
        /// dependency; the editor stylesheet is a separate member.
        /// </summary>
        public static ClientResource monacoJs => new JavascriptResource("/Resources/Monaco/vs/loader.js", new JavascriptResource("/Resources/Monaco/Monaco.OtterScriptLanguageConfig.js"));
        public static ClientResource monacoCss => new StylesheetResource("/Resources/Monaco/vs/editor/editor.main.css");
    }

    public static class Marked
    {
        public static ClientResource marked_js => new JavascriptResource("/Resources/Scripts/marked.js", new StylesheetResource("/Resources/Scripts/marked.css"));
    }
}
