namespace Privobex.Web.ClientResources
{
    /// <summary>
    /// Reading any member here also triggers PrivobexLibCR's static initialization through the
    /// DP_Component references.
    /// </summary>
    public static class PrivobexLibCR2
    {
        public static ClientResource dp_content
        {
            get { return new JavascriptResource("/resources/scripts/dp-content.js", PrivobexLibCR.DP_Component); }
        }
        public static ClientResource AH
        {
            get { return new JavascriptResource("/resources/scripts/AH.js", PrivobexLibCR.DP_Component); }
        }
        public static ClientResource inedojq_simplefilter
        {
            get { return new JavascriptResource("/resources/scripts/inedojq_simplefilter.js", PrivobexLibCR.DP_Component); }
        }
        /// <summary>
        /// Same ResourcePath and key as PrivobexLibCR.dp_formfield, but it additionally depends on
        /// inedojq_formfield.
        /// </summary>
        public static ClientResource dp_formfield = new JavascriptResource("/resources/scripts/dp-formfield.js", PrivobexLibCR.DP_Component, PrivobexLibCR.inedojq_formfield);
    }
}
