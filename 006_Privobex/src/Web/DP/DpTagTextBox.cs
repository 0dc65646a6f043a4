using System.Collections.Generic;
using System.Web;
using Privobex.Web.ClientResources;
using Privobex.Web.Controls;

namespace Privobex.Web.DP
{
    public sealed class DpTagTextBox : DpComponent
    {
        public DpTagTextBox() : base("dp-tagtextbox")
        {
        }

        public DpTagTextBox(params KoBindAttribute[] additionalBinds) : base("dp-tagtextbox", additionalBinds)
        {
        }

        public bool AllowTagCreation { get; set; }
        public string DefaultText { get; set; }
        /// <summary>
        /// Binds the viewmodel's property containing the selected tags, or is a JavaScript array literal of the selected tags
        /// </summary>
        public KoBindingExpression<IEnumerable<string>> SelectedTags { get; set; }
        /// <summary>
        /// Binds the viewmodel's property containing the specified tags, or is a JavaScript array literal of the specified tags
        /// </summary>
        public IEnumerable<string> Tags { get; set; }

        protected override void AddRequiredClientResources(IClientResourceHost host)
        {
            host.IncludeClientResource(PrivobexLibCR.dp_tagtextbox);
        }
        /// <summary>
        /// DefaultText is always written as a quoted literal, and null becomes "". Tags is
        /// serialized as a JSON array, while a null Tags leaves the value blank.
        /// </summary>
        protected override Dictionary<string, string> GetParameters()
        {
            return new Dictionary<string, string>
            {
                { "AllowTagCreation", KoBindingExpression.Format(AllowTagCreation) },
                { "DefaultText", HttpUtility.JavaScriptStringEncode(this.DefaultText, true) },
                { "Tags", KoBindingExpression.Format(Tags) },
                { "SelectedTags", SelectedTags }
            };
        }
    }
}
