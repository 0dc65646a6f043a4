/*
 * Script control that calls one jQuery method on a target control once the DOM is ready, passing
 * MethodArgs serialized as JSON.
 */
using static Privobex.PrivobexLib.Util;
using System;
using System.Web.UI;

namespace Privobex.Web.Controls
{
    [UndisclosedAttribute]
    public sealed class JQueryMethodWithArgs : Control, ISimpleControl
    {
        public JQueryMethodWithArgs()
        {
        }
        
        public Control Target { get; set; }
        public string JQueryMethod { get; set; }
        public object MethodArgs { get; set; }

        protected override void Render(HtmlTextWriter writer)
        {
            // Renders nothing when there is no target or method name.
            if (Target == null || string.IsNullOrEmpty(JQueryMethod))
                return;

            writer.AddAttribute(HtmlTextWriterAttribute.Type, "text/javascript");
            writer.RenderBeginTag(HtmlTextWriterTag.Script);
            writer.Write("$(function(){$('#");
            writer.Write(this.Target.ClientID);
            writer.Write("').");
            writer.Write(this.JQueryMethod);
            writer.Write('(');
            // Null args give a call with no arguments: for target dp1 and method datepicker, this
            // writes $(function(){$('#dp1').datepicker();});.
            if (this.MethodArgs != null)
                JavaScript.WriteJson(writer, this.MethodArgs);
            writer.WriteLine(");});");
            writer.RenderEndTag();
        }

        /// <summary>
        /// The simple-control path renders the same script as the normal control path.
        /// </summary>
        void ISimpleControl.WriteHtml(HtmlTextWriter writer)
        {
            this.Render(writer);
        }
    }
}
