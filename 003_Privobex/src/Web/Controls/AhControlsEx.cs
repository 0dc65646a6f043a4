using System;
using System.Linq;
using System.Text;
using Privobex.Diagnostics;
using Privobex.Security;
using Privobex.Web;
using Privobex.Web.Controls.SimpleHtml;

#nullable enable

namespace Privobex.Web.Controls
{
    /// <summary>
    /// Helper methods that make using AH easier
    /// </summary>
    public static class AhControlsEx
    {
        /// <summary>
        /// Shortcut for Cells.Add(new StyledTableCell(...)) - useful when you want long strings of
        /// content inside the row. One way to improve readibility is replace:
        /// 
        ///     Cells.Add(new StyleTableCell(new IIcon(...), new Element(...)));
        /// 
        /// ... with ...
        /// 
        ///     AddCell(new IIcon(...), new Element(...))
        /// 
        /// </summary>
        public static void AddCell(
            this StyledTableRow row,
            params object?[] content
        ) => row.Cells.Add(new StyledTableCell(content));

        /// <summary>
        /// Opens the element's destination as a popup window - useful for links
        /// that are best when opened in a smaller window
        /// </summary>
        /// <typeparam name="TElement">the element type</typeparam>
        /// <param name="el">the element instance</param>
        /// <param name="closeModal">whether or not to close the calling page's modal (if it's a modal)</param>
        /// <returns>element, for chaining</returns>
        public static TElement ToPopUpLink<TElement>(this TElement el, bool closeModal = false) where TElement : Element
        {
            // Builds an onclick handler that opens this.href in a sized window instead of
            // following the link.
            var sb = new StringBuilder();

            sb.Append("window.open(");
            sb.Append("this.href");
            sb.Append(",this.target || '_blank'");
            sb.Append(",'");
            // The window size is capped at 1280x800 or 90% of the available screen, whichever is
            // smaller. A 1920-wide screen gives 1280, a 1024-wide screen gives 921.6.
            sb.Append("width=' + Math.min(1280, window.screen.availWidth * .9) +'");
            sb.Append(",height=' + Math.min(800, window.screen.availHeight * .9) + '");
            sb.Append(",toolbar=no,menubar=no");
            sb.Append(",scrollbars=no");
            sb.Append(",location=no,status=no,");
            sb.Append(",resizable=yes");
            sb.Append("'");
            sb.Append(");");

            // Inside a framed dialog, the hosting iframe is closed without refreshing the parent
            // and then removed. Otherwise the current window closes.
            if (closeModal)
            {
                sb.Append("if (parent.jQuery && parent.jQuery.fn.inedojq_frameddialog && parent.jQuery('iframe[name=\"' + window.name + '\"]').length)");
                sb.Append("parent.jQuery('iframe[name=\"' + window.name + '\"]').trigger('dialogclose',{refreshOnClose:false}).attr('src','about:blank').remove();");
                sb.Append("else{");
                sb.Append("window.close();");
                sb.Append("}; ");
            }

            // Returning false cancels the default navigation, so the href only opens in the new
            // window.
            sb.Append(" return false;");

            // The handler is appended, so any onclick script already on the element runs first.
            el.Attributes["onclick"] += sb.ToString();

            return el;
        }
    }
}
