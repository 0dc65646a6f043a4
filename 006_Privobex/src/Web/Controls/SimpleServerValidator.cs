using System;

namespace Privobex.Web.Controls
{
    /// <summary>
    /// Runs a check on the server when the page is posted, and shows its message where it is
    /// placed when the check fails.
    /// </summary>
    public class SimpleServerValidator : Element, ISimpleValidator
    {
        private readonly Func<ValidationResults> validate;
        private ValidationResults? results;

        public SimpleServerValidator(Func<ValidationResults> validate)
            : base("span")
        {
            this.validate = validate ?? throw new ArgumentNullException(nameof(validate));
            this.Class = "validation-error";
        }

        ValidationResults ISimpleValidator.Validate() => (this.results = this.validate()).Value;

        protected override void WriteHtml(SlimHtmlTextWriter writer)
        {
            if (this.results?.IsValid != false)
                return;

            this.InnerText = this.results.Value.Message;
            base.WriteHtml(writer);
        }
    }
}
