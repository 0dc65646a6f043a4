/*
 * Edits job variables as a multiline text box with one name=value pair per line; Variables parses
 * that text into a dictionary and writes a dictionary back as text.
 */
using System.Collections.Generic;
using System.Linq;
using System.Web.UI.WebControls;
using Privobex.Web.Controls;
using Privobex.Web.Controls.SimpleHtml;

#nullable enable

namespace Privobex.Otter.WebApplication.Controls.Jobs
{
    internal sealed class JobVariablesEditor : Div
    {
        private ValidatingTextBox txtVariables;

        public JobVariablesEditor()
        {
            this.txtVariables = new ValidatingTextBox { TextMode = TextBoxMode.MultiLine };
            this.Controls.Add(this.txtVariables);
        }

        public IDictionary<string, string?> Variables
        {
            // Trace: "  $Env = prod = x\r" is trimmed and split at the first '=', giving key "Env"
            // (leading $ removed) and value "prod = x". Blank lines are skipped, a line without
            // '=' gets an empty value, % and @ prefixes are kept, and a repeated key makes
            // ToDictionary throw.
            get => this.txtVariables.Text.Split('\n')
                .Where(t => !string.IsNullOrWhiteSpace(t))
                .Select(t => new { t = t.Trim() })
                .Select(a => new { a, p = a.t.Split(new[] { '=' }, 2) })
                .Select(a => new KeyValuePair<string, string?>(a.p[0].Trim().TrimStart('$'), (a.p.Length > 1 ? a.p[1] : string.Empty).Trim()))
                .ToDictionary(p => p.Key, p => p.Value);

            set
            {
                if (value == null)
                {
                    this.txtVariables.Text = "";
                    return;
                }

                // Lines are joined with CRLF; on reading, the split on '\n' plus Trim removes the
                // '\r'. Keys are written as given, with no $ added.
                this.txtVariables.Text = string.Join("\r\n", value.Select(k => k.Key + "=" + k.Value));
            }
        }

        public static LiteralHtml HelpText = new LiteralHtml("Each variable and its value should be entered on its own line, separated by an equals sign. For example:<br/><br/><b>$MyVariable1=value1<br/>$MyVariable2=value2</b><br/><br/>List and map types are supported with the correct prefix, for example: <br/><b>%Map=%(prop: val, other: val2)</b><br/><b>@List=@(item1, item2, item3)</b><br/><br/><i>For scalar values, the beginning $ is optional and may be omitted.</i>");
    }
}
