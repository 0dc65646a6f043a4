namespace Privobex.Web.ClientResources;

/// <summary>
/// The scripts and stylesheets of the web framework, served under /resources.
/// </summary>
public static class PrivobexLibWebCR
{
    /// <summary>
    /// Properties initialize in the order written, so each resource must come below those it
    /// depends on; a reference to one not yet made would be null.
    /// </summary>
    public static ClientResource jquery { get; } = Create("/resources/jQuery/jquery-1.11.3.min.js");
    /// <summary>
    /// The stylesheet is a dependency so its link is written before the script; it has no property
    /// of its own.
    /// </summary>
    public static ClientResource jqui { get; } = Create("/resources/JQuery/jquery-ui-1.11.4/jquery-ui.min.js", jquery, Create("/resources/JQuery/jquery-ui-1.11.4/jquery-ui.css"));
    public static ClientResource select2 { get; } = Create("/resources/jQuery/select2/select2.min.js", jquery, Create("/resources/jQuery/select2/select2.css"));
    public static ClientResource jquery_timepicker { get; } = Create("/resources/jQuery/jquery.timepicker/1.2.7/jquery.timepicker.min.js", jquery, Create("/resources/jQuery/jquery.timepicker/1.2.7/jquery.timepicker.css"));
    public static ClientResource ace { get; } = Create("/resources/ace/ace.js");
    public static ClientResource knockout { get; } = Create("/resources/knockout/knockout-3.3.0.min.js");
    public static ClientResource knockout_mapping { get; } = Create("/resources/scripts/knockout.mapping-2.4.1.js", knockout);
    public static ClientResource knockout_modal { get; } = Create("/resources/scripts/knockout-modal.js", knockout, jquery);
    public static ClientResource ah_kodragdrop { get; } = Create("/resources/scripts/ah_kodragdrop.js", knockout, jqui);
    public static ClientResource ah_koautocomplete { get; } = Create("/resources/scripts/ah_koautocomplete.js", knockout, jqui);
    public static ClientResource inedojq_actionhyperlink { get; } = Create("/resources/jQuery/inedojq/inedojq_actionhyperlink.js", jquery);
    public static ClientResource inedojq_codeeditor { get; } = Create("/resources/jQuery/inedojq/inedojq_codeeditor.js", jquery, ace);
    public static ClientResource inedojq_formfield { get; } = Create("/resources/jQuery/inedojq/inedojq_formfield.js", jquery, jqui);
    public static ClientResource inedojq_initmodal { get; } = Create("/resources/jQuery/inedojq/inedojq_initmodal.js", jquery);
    /// <summary>
    /// jquery is written once, even though several of these dependencies also depend on it.
    /// </summary>
    public static ClientResource PrivobexLibWebSimplePage { get; } = Create("/resources/scripts/PrivobexLibWebSimplePage.js", jquery, jqui, inedojq_formfield);
    public static ClientResource NonmodalStyle { get; } = Create("/resources/stylesheets/PrivobexLibWeb-nonmodal.css");
    public static ClientResource ModalStyle { get; } = Create("/resources/stylesheets/PrivobexLibWeb-modal.css");
    /// <summary>
    /// The dark mode stylesheets do not pull in the base ones; a page that needs both includes
    /// both.
    /// </summary>
    public static ClientResource DarkModeStyle { get; } = Create("/resources/stylesheets/PrivobexLibWeb-nonmodal.darkmode.css");
    public static ClientResource Modal_DarkModeStyle { get; } = Create("/resources/stylesheets/PrivobexLibWeb-modal.darkmode.css");

    /// <summary>
    /// All are embedded in this assembly, matched by path regardless of case, so "jQuery" and
    /// "JQuery" folders both fit. Without a match, the mapped file is read.
    /// </summary>
    private static ClientResource Create(string path, params ClientResource[] dependencies) => new(typeof(PrivobexLibWebCR).Assembly, path, dependencies);
}
