using System.Web.UI;

namespace Privobex.Web.Controls
{
    /// <summary>
    /// A control that writes its own HTML. Implementers write either form; each form, when not
    /// implemented, forwards to the other.
    /// </summary>
    public interface ISimpleControl
    {
        void WriteHtml(SlimHtmlTextWriter writer) => this.WriteHtml(writer as HtmlTextWriter ?? new HtmlTextWriter(writer));
        void WriteHtml(HtmlTextWriter writer) => this.WriteHtml((SlimHtmlTextWriter)writer);
    }
}
