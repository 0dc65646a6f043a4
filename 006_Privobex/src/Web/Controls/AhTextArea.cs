using System.Threading.Tasks;

namespace Privobex.Web.Controls
{
    /// <summary>
    /// A multi-line text input, validated like AhTextInput.
    /// </summary>
    public class AhTextArea : Element, ISimplePostControl, ISimpleValidatorEx
    {
        public AhTextArea()
            : base("textarea")
        {
        }

        /// <summary>
        /// Unlike AhTextInput, the value is not an attribute; it is written as the element's text.
        /// </summary>
        public string Value { get; set; }
        public string Placeholder
        {
            get => this.Attributes["placeholder"];
            set => this.Attributes["placeholder"] = value;
        }
        public bool Required { get; set; }
        public string Pattern { get; set; }
        public bool ReadOnly { get; set; }
        public int? Rows { get; set; }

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
        ValidationType ISimpleValidatorEx.Type { get; set; }
        int? ISimpleValidatorEx.MaxLength { get; set; }
        System.Func<string, ValidationResults> ISimpleValidatorEx.ServerValidate { get; set; }

        void ISimplePostControl.SetValue(string value) => this.Value = value;
        /// <summary>
        /// Validation goes straight to DoValidate: there is no ServerValidateIfNullOrEmpty path and
        /// no results attribute, unlike AhTextInput.
        /// </summary>
        ValidationResults ISimpleValidator.Validate() => this.DoValidate();

        protected override void WriteHtml(SlimHtmlTextWriter writer)
        {
            // A hidden area writes nothing, and no attributes are added to it.
            if (!this.Visible)
                return;

            this.AddValidatorAttribute();
            if (this.Required)
                this.Attributes["required"] = "required";
            if (this.ReadOnly)
                this.Attributes["readonly"] = "readonly";
            // Without Rows the rows attribute is set to null.
            this.Attributes["rows"] = this.Rows?.ToString();
            base.WriteHtml(writer);
        }
        /// <summary>
        /// Encoding keeps markup in the value as text, so it cannot close the textarea.
        /// </summary>
        protected override void WriteInnerHtml(SlimHtmlTextWriter writer) => writer.WriteEncodedText(this.Value);
    }
}
