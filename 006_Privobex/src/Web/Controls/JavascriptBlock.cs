/*
 * Control that writes its ScriptText inside a script element, both as a normal control and as a
 * simple control.
 */
using System.Web.UI;

namespace Privobex.Web.Controls
{
    [UndisclosedAttribute]
    public sealed class JavascriptBlock : Control, ISimpleControl
    {
        public JavascriptBlock()
        {
        }
        public JavascriptBlock(string scriptText)
        {
            this.ScriptText = scriptText;
        }

        public string ScriptText { get; set; }
        
        public void WriteHtml(HtmlTextWriter writer)
        {
            writer.WriteLine(@"<script type=""text/javascript"">");
            // The text is written unencoded, so it must be valid script.
            writer.WriteLine(this.ScriptText);
            writer.WriteLine("</script>");
        }

        protected override void Render(HtmlTextWriter writer)
        {
            WriteHtml(writer);
        }
    }
}
