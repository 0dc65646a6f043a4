/*
 * Renders a read-only Monaco diff view of two strings inside a wrapper div. The div also holds a
 * checkbox that switches between inline and side-by-side display. Child controls are added while
 * rendering so the base Div writes them. The script that follows creates both models and the diff
 * editor, and wires the checkbox. It also installs a window resize handler that sets the wrapper
 * height and re-lays out the editor.
 */
using System.Collections.Generic;
using System.Web;
using Privobex.Extensions;
using static Privobex.Otter.WebApplication.Resources.ClientResources;
using Privobex.Web;
using Privobex.Web.ClientResources;
using Privobex.Web.Controls;
using Privobex.Web.Controls.SimpleHtml;

namespace Privobex.Otter.WebApplication.Controls
{
    public class MonacoDiffEditor : Div
    {
        public bool DarkMode { get; set; }
        public string OriginalText { get; set; }
        public string ModifiedText { get; set; }
        public bool SideBySide { get; set; } = true;
        public System.Web.UI.WebControls.Unit? Height { get; set; }

        public MonacoDiffEditor(string originalText, string modifiedText)
        {
            this.OriginalText = originalText;
            this.ModifiedText = modifiedText;

            // Height starts at 0, which selects the window-relative height calculation below
            // unless a positive height is assigned.
            this.Height = 0;

            this.IsIdRequired = true;
            this.Classes.Add("monaco-diff-wrapper");
        }

        protected override IEnumerable<ClientResource> GetClientResources()
        {
            yield return monaco.monacoCss;
            yield return monaco.monacoJs;
            yield return this.GetSideBySideStyleSheetResource();
        }

        protected override void WriteHtml(SlimHtmlTextWriter writer)
        {
            // Checked means inline, so it starts as the inverse of SideBySide; its id is the same
            // "cb" + ID + "-inline" that the script's jQuery selector uses.
            this.Controls.Add(new AhCheckboxInput("Show diff inline")
            {
                Checked = !this.SideBySide,
                ID = "cb" + this.ID + "-inline"
            });

            this.Controls.Add(new Div() { ID = this.ID + "-editor", Class = "diff-editor" });
            base.WriteHtml(writer);

            writer.Write(@"<script type=""text/javascript"">");
            writer.Write(@"$(function(){");
            // The texts are escaped with JavaScriptStringEncode so quotes and line breaks cannot
            // end the single-quoted literals. SideBySide becomes the JavaScript literal true or
            // false via ToString().ToLower().
            writer.Write($@"
    require.config({{paths: {{ vs: '/Resources/Monaco/vs' }} }});
    require(['vs/editor/editor.main'], function () {{
        
        var originalModel = monaco.editor.createModel('{HttpUtility.JavaScriptStringEncode(this.OriginalText ?? string.Empty)}');
        var modifiedModel = monaco.editor.createModel('{HttpUtility.JavaScriptStringEncode(this.ModifiedText ?? string.Empty)}');

        var diffEditor = monaco.editor.createDiffEditor(document.getElementById('{this.ID}-editor'), {{ automaticLayout: true, theme: '{(this.DarkMode ? "vs-dark" : "vs")}',renderSideBySide: {this.SideBySide.ToString().ToLower()}, readOnly: true }});
        diffEditor.setModel({{original: originalModel, modified: modifiedModel}});

        $('#cb{this.ID}-inline').change(function(){{
            diffEditor.updateOptions({{renderSideBySide: !$(this).is(':checked')}});
        }});

        window.onresize = function () {{");

            // A positive Height fixes the wrapper height. Otherwise it is the window height minus
            // the notification, navigation and banner bars minus 11, e.g. 900 − 0 − 50 − 40 − 11 =
            // 799.
            if ((this.Height?.Value ?? 0) > 0)
                writer.Write($"$('#{this.ID}').height({this.Height?.Value ?? 0})");
            else
                writer.Write(@"$('#" + this.ID + "').height($(window).height() - $('#notification-bar-wrapper').height() - $('#navigation-bar').height() - $('#banner-wrapper').height() - 11);");

            // Triggering resize once runs the handler immediately, so the editor gets sized on
            // load and not only after the first resize.
            writer.Write(@"
            diffEditor.layout();
        };
        $(window).resize();
    });");
            writer.Write(@"});");
            writer.Write(@"</script>");
        }
    }
}
