using System;
using System.Linq;
using System.Web.UI;
using static Privobex.PrivobexLib.Util;

namespace Privobex.Web.Controls
{
    /// <summary>
    /// A script that calls a jQuery plug-in on the target element when the document is ready.
    /// </summary>
    public sealed class JQueryInvocation : ISimpleControl
    {
        private readonly Control target;
        private readonly string method;
        private readonly object[] args;

        public JQueryInvocation(Control target, string method, params object[] args)
        {
            this.target = target ?? throw new ArgumentNullException(nameof(target));
            this.method = method ?? throw new ArgumentNullException(nameof(method));
            // With null arguments the plug-in is called with none, as in
            // "$(function(){$('#x').m();});".
            this.args = args ?? Array.Empty<object>();
        }

        void ISimpleControl.WriteHtml(SlimHtmlTextWriter writer)
        {
            writer.WriteStartTag("script");
            writer.WriteAttribute("type", "text/javascript");
            // The method name is written unencoded, so it must be a plain JavaScript identifier.
            writer.Write("$(function(){$('#" + this.target.ClientID + "')." + this.method + "(");
            // Each argument is written as JSON; "a" and 3 give ("a",3).
            writer.Write(string.Join(",", this.args.Select(JavaScript.ToJson)));
            writer.Write(");});");
            writer.WriteEndTag();
        }
    }
}
