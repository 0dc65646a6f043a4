using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using static Privobex.PrivobexLib.Util;

namespace Privobex.Web.Controls
{
    /// <summary>
    /// A text input whose value is posted back and validated on the server: required, maximum
    /// length, type and pattern first, then ServerValidate.
    /// </summary>
    public class AhTextInput : Element, ISimplePostControl, ISimpleValidatorEx
    {
        public AhTextInput()
            : base("input")
        {
        }

        public string Value
        {
            get => this.Attributes["value"];
            set => this.Attributes["value"] = value;
        }
        public string Placeholder
        {
            get => this.Attributes["placeholder"];
            set => this.Attributes["placeholder"] = value;
        }
        public bool Required { get; set; }
        public string Pattern { get; set; }
        public int? MaxLength { get; set; }
        public ValidationType Type { get; set; }
        public bool ReadOnly { get; set; }
        public bool Disabled { get; set; }
        /// <summary>
        /// The width in pixels.
        /// </summary>
        public int? Width { get; set; }
        public bool AllowBrowserAutoComplete { get; set; } = true;
        public IEnumerable<string> AutoCompleteValues { get; set; }
        /// <summary>
        /// Gives the suggestions for the current value when the input is written.
        /// </summary>
        public Func<string, AhHttpContext, IAsyncEnumerable<string>> GetAutoCompleteValues { get; set; }
        public Func<string, ValidationResults> ServerValidate { get; set; }
        /// <summary>
        /// Runs ServerValidate on an empty value too; otherwise an empty value that is not
        /// required is valid.
        /// </summary>
        public bool ServerValidateIfNullOrEmpty { get; set; }

        string ISimplePostControl.Key
        {
            get => this.Attributes["name"];
            set => this.Attributes["name"] = value;
        }
        string ISimpleValidatorEx.FieldName { get; set; }
        string ISimpleValidatorEx.DefaultText
        {
            get => this.Placeholder;
            set => this.Placeholder = value;
        }

        public static class Widths
        {
            public const int _75 = 75;
        }

        private protected virtual string InputType => "text";

        public AhTextInput SetStyle(string style)
        {
            this.Style = style;
            return this;
        }

        /// <summary>
        /// A disabled input takes no part in the post, as browsers do not send disabled fields.
        /// </summary>
        bool ISimplePostControl.IsParticipatingInPost => !this.Disabled;
        void ISimplePostControl.SetValue(string value) => this.Value = value;
        /// <summary>
        /// Blocks on the async validation.
        /// </summary>
        ValidationResults ISimpleValidator.Validate() => ((ISimpleValidator)this).ValidateAsync().GetAwaiter().GetResult();
        async Task<ValidationResults> ISimpleValidator.ValidateAsync()
        {
            var results = await this.ValidateAsync();
            // The results go out with the input as JSON in this attribute when it is written.
            this.Attributes["inedojq-validationresults"] = JavaScript.ToJson(results);
            return results;
        }

        protected virtual Task<ValidationResults> ValidateAsync()
        {
            // An empty value that is not required, with the flag set, goes to ServerValidate alone
            // and skips DoValidate. Every other case goes to DoValidate.
            if (string.IsNullOrEmpty(this.Value) && !this.Required && this.ServerValidateIfNullOrEmpty && this.ServerValidate != null)
                return Task.FromResult(this.ServerValidate(this.Value));

            return Task.FromResult(this.DoValidate());
        }

        private List<string> autoCompleteValues;

        protected override async Task BeforeWriteHtmlAsync()
        {
            // Fixed AutoCompleteValues win over the callback. The callback runs here, given the
            // current value, because WriteHtml cannot await.
            if (this.AutoCompleteValues == null && this.GetAutoCompleteValues != null)
                this.autoCompleteValues = await this.GetAutoCompleteValues(this.Value, AhHttpContext.Current).ToListAsync();

            await base.BeforeWriteHtmlAsync();
        }

        protected override void WriteHtml(SlimHtmlTextWriter writer)
        {
            if (!this.Visible)
                return;

            this.Attributes["type"] = this.InputType;
            this.AddValidatorAttribute();
            if (this.Required)
                this.Attributes["required"] = "required";
            // A null, zero or negative MaxLength writes no maxlength attribute.
            if (this.MaxLength > 0)
                this.Attributes["maxlength"] = this.MaxLength.ToString();
            if (this.ReadOnly)
                this.Attributes["readonly"] = "readonly";
            if (this.Disabled)
                this.Attributes["disabled"] = "disabled";
            if (!this.AllowBrowserAutoComplete)
                this.Attributes["autocomplete"] = "off";
            // Width 75 with Style "color: red;" gives "width: 75px;color: red;".
            if (this.Width != null)
                this.Style = $"width: {this.Width}px;" + this.Style;

            var suggestions = this.AutoCompleteValues ?? this.autoCompleteValues;
            if (suggestions == null)
            {
                base.WriteHtml(writer);
                return;
            }

            // The datalist is tied to the input by id: a ClientID of "name" gives
            // list="name_list".
            this.IsIdRequired = true;
            this.EnsureID();
            this.Attributes["list"] = this.ClientID + "_list";
            base.WriteHtml(writer);

            writer.WriteStartTag("datalist");
            writer.WriteAttribute("id", this.ClientID + "_list");
            // Duplicate suggestions are written once; an empty list still writes an empty
            // datalist.
            foreach (var value in suggestions.Distinct())
            {
                writer.WriteStartTag("option");
                writer.WriteAttribute("value", value);
                writer.WriteEndTag();
            }
            writer.WriteEndTag();
        }
    }
}
