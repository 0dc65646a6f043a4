/*
 * A text input for simple pages that renders as an input element with no child controls and keeps
 * its value and maximum length in its attributes. A posted value is written back through SetValue,
 * validation results are stored in a data attribute for the client, and an "autocomplete" callback
 * answers with a JSON list of suggestions.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using System.Web;
using System.Web.UI;
using System.Web.UI.WebControls;
using Newtonsoft.Json;
using Privobex.Web.Controls.SimpleHtml;
using Privobex.Web.Controls.ToPrivobexLib;
using static Privobex.PrivobexLib.Util;

namespace Privobex.Web.Controls
{
    public class SimpleInput : Element, ISimplePostControl, ISimpleValidatorEx, ISimpleCallbackHandler
    {
        /// <summary>
        /// An EmptyControlCollection keeps the input from holding child controls.
        /// </summary>
        protected override ControlCollection CreateControlCollection()
        {
            return new EmptyControlCollection(this);
        }

        public SimpleInput()
            : base("input")
        {
        }
        public SimpleInput(params ElementAttribute[] attrs)
            : base("input", attrs)
        {
        }
        public SimpleInput(IEnumerable<ElementAttribute> attrs)
            : base("input", attrs)
        {
        }

        public IEnumerable<string> AutoCompleteValues
        {
            get;
            set;
        }
        /// <summary>
        /// Suggests values for the term typed so far, through the page's "autocomplete" callback.
        /// </summary>
        public Func<string, Task<IEnumerable<string>>> GetAutoCompleteValues { get; set; }
        /// <summary>
        /// Setting null removes the value attribute rather than writing an empty one.
        /// </summary>
        public string Value
        {
            get 
            {
                return this.Attributes["value"];
            }
            set
            {
                if (value == null)
                {
                    this.Attributes.Remove("value");
                }
                else
                {
                    this.Attributes["value"] = value;
                }
            }
        }

        public string FieldName { get; set; }
        public string DefaultText { get; set; }
        public bool Required { get; set; }
        public ValidationType Type { get; set; }
        public string Pattern { get; set; }
        public int? MaxLength
        {
            get
            {
                return this.Attributes["maxLength"].ParseInt();
            }
            set
            {
                if (value == null)
                    this.Attributes.Remove("maxLength");
                else
                    this.Attributes["maxLength"] = value.ToString();
            }
        }
        public Func<string, ValidationResults> ServerValidate { get; set; }
        /// <summary>
        /// Runs at render time and puts the validator, type and placeholder attributes into
        /// Attributes before the base writes them. data-callback marks the input for the
        /// autocomplete callback only when a suggestion function is set.
        /// </summary>
        protected override void AddAttributesToRender(HtmlTextWriter writer)
        {
            this.AddValidatorAttribute();
            this.Attributes.Add("type", "text");
            this.Attributes.Add("placeholder", this.DefaultText);
            if (this.GetAutoCompleteValues != null)
                this.Attributes["data-callback"] = "autocomplete";
            base.AddAttributesToRender(writer);
        }

        /// <summary>
        /// The posted value goes straight into the value attribute, so the input re-renders with
        /// it.
        /// </summary>
        void ISimplePostControl.SetValue(string value)
        {
            this.Value = value;
        }
        void ISimplePostControl.ProcessValidPost()
        {
        }

        string ISimplePostControl.Key
        {
            get { return this.Attributes["name"]; }
            set { this.Attributes["name"] = value; }
        }
        async Task ISimpleCallbackHandler.ProcessRequestAsync(HttpContext context, string eventName, string eventArgument)
        {
            if (eventName != "autocomplete")
                throw new InvalidOperationException("Expected event code autocomplete.");

            // The suggestion function, given the typed term, takes precedence over the fixed
            // AutoCompleteValues list, which is returned whole. With neither, the response is an
            // empty JSON array.
            var values = this.GetAutoCompleteValues != null ? await this.GetAutoCompleteValues(eventArgument) : this.AutoCompleteValues;
            context.Response.ContentType = "application/json";
            context.Response.Write(JsonConvert.SerializeObject(values ?? Enumerable.Empty<string>()));
        }
        ValidationResults ISimpleValidator.Validate()
        {
            var results = this.DoValidate();

            // The results are kept in data-ahvalidationresults so that they are rendered with the
            // input.
            this.Attributes["data-ahvalidationresults"] = JavaScript.ToJson(results);

            return results;
        }
    }
}
