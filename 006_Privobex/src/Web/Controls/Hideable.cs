using System.Collections.Generic;
using System.Linq;
using System.Web.UI;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Privobex.Web.Controls.SimpleHtml;

namespace Privobex.Web.Controls
{
    /// <summary>
    /// Shows or hides its content in the browser as other inputs change: the rules are written as
    /// JSON in the data-hideable attribute, with the inputs' element IDs.
    /// </summary>
    public class Hideable : Div
    {
        private readonly List<Rule> rules = new();

        public Hideable(params object[] content)
            : base(content)
        {
            this.Classes.Add("hideable");
        }

        public Hideable Add(Rule rule)
        {
            if (rule.Input is Element element)
                element.IsIdRequired = true;
            else
                rule.Input.EnsureID();
            this.rules.Add(rule);
            return this;
        }

        /// <summary>
        /// Shown while the input's value is the given one; of several such rules, any one matching shows it.
        /// </summary>
        public static Rule ShowIf(Control input, string value) => new("showif", input, value);
        /// <summary>
        /// Hidden while the input's value is the given one.
        /// </summary>
        public static Rule HideIf(Control input, string value) => new("hideif", input, value);
        /// <summary>
        /// Shown while the checkbox is checked.
        /// </summary>
        public static Rule ShowIfChecked(Control checkbox) => new("showifchecked", checkbox, null);
        /// <summary>
        /// The content's inputs are not required while the input's value is the given one.
        /// </summary>
        public static Rule NotRequiredIf(Control input, string value) => new("notrequiredif", input, value);

        protected override void WriteHtml(SlimHtmlTextWriter writer)
        {
            this.Attributes["data-hideable"] = new JArray(
                this.rules.Select(r => new JObject { ["type"] = r.Type, ["id"] = r.Input.ClientID, ["value"] = r.Value })
            ).ToString(Formatting.None);
            base.WriteHtml(writer);
        }

        public sealed class Rule
        {
            internal Rule(string type, Control input, string value)
            {
                this.Type = type;
                this.Input = input;
                this.Value = value;
            }

            internal string Type { get; }
            internal Control Input { get; }
            internal string Value { get; }
        }
    }
}
