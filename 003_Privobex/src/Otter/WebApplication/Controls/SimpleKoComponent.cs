/*
 * Base for server-side controls that render a Knockout component. Rendering writes a div whose
 * data-bind names the component and its JSON parameters, then a script that applies bindings to
 * that div by ID. Its client resources add an inline script that registers the component. That
 * script uses the subclass's view model function and a template from GetComponentTemplate or an
 * embedded .html file, with the view model .js file as its dependency.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Web;
using Privobex.Web;
using Privobex.Web.ClientResources;
using Privobex.Web.Controls;

namespace Privobex.Otter.WebApplication.Controls
{
	public abstract class SimpleKoComponent : ISimpleControl, ISimpleClientResourceConsumer, IMandatoryClientIdPolicyContainer
	{
		protected SimpleKoComponent(string controlName)
		{
			if (string.IsNullOrWhiteSpace(controlName))
				throw new ArgumentNullException(nameof(controlName));

			this.ControlName = controlName;
		}
		public string ID { get; set; }
		public string ControlName { get; }
		public bool Visible { get; set; } = true;

		/// <summary>
		/// An ID is always required because the binding script looks the div up by it.
		/// </summary>
		bool? IMandatoryClientIdPolicyContainer.IsIdRequired => true;
		protected abstract string GetViewModelFunction { get; }
		protected virtual JavascriptResource ViewModelResource
		{
			get
			{
				var type = this.GetType();
				// By default the view model is the embedded .js file at the type's resource path,
				// depending on knockout.
				return new JavascriptResource(type.Assembly, type.GetResourcePath() + ".js", new[] { PrivobexLibWebCR.knockout });
			}
		}
		protected abstract object GetComponentParameters();

		public virtual IEnumerable<ClientResource> GetClientResources()
		{
			// An invisible component contributes no resources; a null from
			// GetAdditionalClientResources counts as none.
			return this.Visible ? new[] { this.GetResource() }.Concat(this.GetAdditionalClientResources() ?? Enumerable.Empty<ClientResource>()) : Enumerable.Empty<ClientResource>();
		}
		public virtual void WriteHtml(SlimHtmlTextWriter writer)
		{
			if (!this.Visible)
				return;

			writer.WriteStartTag("div");
			writer.WriteAttribute("id", this.ID);
			var info = new
			{
				name = this.ControlName,
				@params = this.GetComponentParameters()
			};
			// The JSON object carries name and params, the two keys Knockout's component binding
			// reads.
			writer.WriteAttribute("data-bind", "component: " + PrivobexLib.Util.JavaScript.ToJson(info));
			writer.WriteEndTag();

			writer.WriteStartTag("script");
			writer.WriteAttribute("type", "text/javascript");
			writer.Write("ko.applyBindings({}, document.getElementById(\"");
			writer.Write(HttpUtility.JavaScriptStringEncode(this.ID));
			writer.Write("\"));");
			writer.WriteEndTag();
		}

		protected virtual IEnumerable<ClientResource> GetAdditionalClientResources() => Enumerable.Empty<ClientResource>();
		protected virtual ISimpleControl GetComponentTemplate() => null;
		protected virtual string GetComponentTemplateHtml()
		{
			var injectedHtml = this.GetComponentTemplate();
			if (injectedHtml != null)
			{
				using (var stringWriter = new StringWriter())
				{
					using (var writer = new SlimHtmlTextWriter(stringWriter))
					{
						injectedHtml.WriteHtml(writer);
					}
					return stringWriter.ToString();
				}
			}

			// Reached only when GetComponentTemplate returns null; the embedded .html file at the
			// type's resource path is then read as UTF-8.
			var type = this.GetType();
			var templateResource = new KnockoutTemplateResource(type.Assembly, type.GetResourcePath() + ".html");

			using (var stream = templateResource.Open(ClientResourceManager.Current))
			using (var reader = new StreamReader(stream, PrivobexLib.UTF8Encoding))
			{
				return reader.ReadToEnd();
			}
		}
		private InlineJavascriptResource GetResource()
		{
			var sb = new System.Text.StringBuilder();
			sb.Append("ko.components.register(\"");
			sb.Append(HttpUtility.JavaScriptStringEncode(this.ControlName));
			sb.Append("\",{viewModel:{createViewModel:");
			// Inserted unencoded, so it must be a JavaScript expression that evaluates to
			// Knockout's createViewModel function.
			sb.Append(this.GetViewModelFunction);
			sb.Append("},template:\"");
			sb.Append(HttpUtility.JavaScriptStringEncode(this.GetComponentTemplateHtml()));
			sb.Append("\"});");

			return new InlineJavascriptResource(this.GetType().Assembly, "simple-ko/" + this.ControlName, sb.ToString(), new[] { this.ViewModelResource });
		}
	}
}
