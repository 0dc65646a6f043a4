using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using System.Web;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Privobex.Web.ClientResources;
using Privobex.Web.Controls.SimpleHtml;
using Privobex.Web.Controls.ToPrivobexLib;

namespace Privobex.Web.Controls
{
    /// <summary>
    /// A drop-down list made searchable by select2 in the browser. With GetOptionsAsync, the
    /// options are searched on the server through the page's "select2" callback.
    /// </summary>
    public class Select2 : Select, ISimplePostControl, ISimpleValidator, ISimpleCallbackHandler
    {
        public Select2()
        {
            // The select2 script finds the element by client ID, so an ID is always needed.
            this.IsIdRequired = true;
        }
        public Select2(params object[] content)
            : base(content)
        {
            this.IsIdRequired = true;
        }

        public bool AllowMultiple { get; set; }
        public bool AllowOptionCreation { get; set; }
        public bool AutoPostBack { get; set; }
        public bool Required { get; set; }
        public string PlaceHolder { get; set; }
        /// <summary>
        /// Another name for PlaceHolder; both read and write the same value.
        /// </summary>
        public string Placeholder
        {
            get => this.PlaceHolder;
            set => this.PlaceHolder = value;
        }
        public string[] SelectedValues { get; set; }
        public Func<string, AhHttpContext, IAsyncEnumerable<Option>> GetOptionsAsync { get; set; }

        void ISimplePostControl.SetValues(string[] values)
        {
            // A null post becomes an empty selection, with SelectedValue null.
            this.SelectedValues = values ?? Array.Empty<string>();
            this.SelectedValue = values?.FirstOrDefault();
        }
        ValidationResults ISimpleValidator.Validate()
        {
            // Only SelectedValue, the first posted value, is checked, even when several are
            // allowed.
            if (this.Required && string.IsNullOrEmpty(this.SelectedValue))
                return new ValidationResults(false, "A value is required.");

            return new ValidationResults(true);
        }

        async Task ISimpleCallbackHandler.ProcessRequestAsync(HttpContext context, string eventName, string eventArgument)
        {
            // Only the "select2" event is handled. Its argument is the search text passed to
            // GetOptionsAsync.
            if (eventName != "select2")
                throw new InvalidOperationException("Expected event code select2.");

            var results = new JArray();
            // With no GetOptionsAsync, the reply is {"results":[]}.
            if (this.GetOptionsAsync != null)
            {
                await foreach (var option in this.GetOptionsAsync(eventArgument, context))
                    results.Add(new JObject { ["id"] = option.Value, ["text"] = option.InnerText });
            }

            context.Response.ContentType = "application/json";
            // The reply looks like {"results":[{"id":"a","text":"A"}]}.
            context.Response.Write(new JObject { ["results"] = results }.ToString(Formatting.None));
        }

        protected override IEnumerable<ClientResource> GetClientResources() => new[] { PrivobexLibWebCR.select2 };

        protected override void WriteHtml(SlimHtmlTextWriter writer)
        {
            if (!this.Visible)
                return;

            this.EnsureID();
            // Merges SelectedValue into SelectedValues without duplicating it.
            var selected = this.SelectedValues?.ToList() ?? new List<string>();
            if (this.SelectedValue != null && !selected.Contains(this.SelectedValue))
                selected.Add(this.SelectedValue);
            // A selected value with no matching option gets one, so values created in the browser
            // still show as selected.
            foreach (var value in selected.Where(v => !this.Items.Any(o => o.Value == v)))
                this.Items.Add(new Option(value, value));
            foreach (var option in this.Items)
                option.Selected = selected.Contains(option.Value);

            // Cleared once its value is carried by the options' Selected flags.
            this.SelectedValue = null;
            this.Attributes["multiple"] = this.AllowMultiple ? "multiple" : null;
            this.Attributes["required"] = this.Required ? "required" : null;
            base.WriteHtml(writer);

            // Clearing is offered only when a value is not required. The callback is named only
            // when server search exists.
            var options = new JObject
            {
                ["placeholder"] = this.PlaceHolder,
                ["allowClear"] = !this.Required,
                ["tags"] = this.AllowOptionCreation,
                ["callback"] = this.GetOptionsAsync != null ? "select2" : null,
                ["autoPostBack"] = this.AutoPostBack
            };
            writer.WriteStartTag("script");
            writer.WriteAttribute("type", "text/javascript");
            writer.Write("$(function(){$('#" + this.ClientID + "').select2(" + options.ToString(Formatting.None) + ");});");
            writer.WriteEndTag();
        }
    }
}
