/*
 * Typed DP page: a GET renders the full page through the faux master page, and a POST answers the
 * client's JSON requests. ProcessRequest first records the post URL and context and fills HTTP
 * arguments, then calls Initialize before dispatching on the request type. A post either processes
 * data, with an optional redirect or close-modal header, or runs one property's server validator.
 * For rendering, the main content control gets client resources and automatic ids and is wrapped
 * in the dp-root div; when CloseModalOptions is set, the close-modal page replaces everything.
 */
using System;
using System.IO;
using System.Web;
using System.Web.UI;
using Privobex.Web.ClientResources;
using Privobex.Web.Controls;
using Privobex.Web.HttpArgs;
using Privobex.Web.PageFree;
using static Privobex.PrivobexLib.Util;
using Newtonsoft.Json;

namespace Privobex.Web.DP
{
    public abstract partial class DpPageBase<TDataIn, TDataOut> : DpPageBase
        where TDataIn : class, new()
        where TDataOut : class, new()
    {
        /// <summary>
        /// Set by Initialize and never cleared; ProcessRequest checks it after calling Initialize.
        /// </summary>
        private bool initialized;
        private string overriddenTitle;

        protected DpPageBase()
        {
        }

        protected abstract FauxMasterPage FauxMasterPage { get; }
        protected abstract string GetBaseResourcePath();
        protected abstract ISimpleControl CreateMainContentControl();

        public string PostUrl { get; set; }
        public string RedirectUrl { get; set; }
        /// <summary>
        /// An explicitly set title wins. Otherwise the PageTitleAttribute on the runtime type is
        /// used, and without one the title is null. Setting null restores the attribute's title.
        /// </summary>
        protected string Title
        {
            get
            {
                var value = this.overriddenTitle;
                if (value == null)
                {
                    var attrib = this.GetType().GetCustomAttribute<PageTitleAttribute>();
                    if (attrib == null)
                        return null;

                    value = attrib.Title;
                }
                return value;
            }
            set => this.overriddenTitle = value;
        }

        public virtual int? RefreshInterval => null;

        public virtual TDataOut ProcessData(TDataIn data)
        {
            return this.CreateInitialData();
        }

        public virtual TDataOut CreateInitialData()
        {
            return SlimActivator.CreateInstance<TDataOut>();
        }

        protected sealed override void ProcessRequest(HttpContext context)
        {
            // Posts go back to the same path and query string the page was requested with.
            this.PostUrl = context.Request.Url.PathAndQuery;
            this.Context = context;

            // Arguments are filled before Initialize so that Initialize runs with them already
            // set.
            HttpArgumentProvider.InitializeArguments(this, this.Context);

            this.Initialize();

            if (!this.initialized)
                throw new InvalidOperationException("DpPageBase was not initialized; when overriding Initialize(), make sure to call base.Initialize()");

            if (string.Equals(context.Request.RequestType, "GET", StringComparison.OrdinalIgnoreCase))
            {
                this.IncludePageClientResources();
                // Buffering lets Clear discard partly rendered HTML when rendering throws; the
                // exception is then rethrown.
                context.Response.BufferOutput = true;
                context.Response.ContentType = "text/html";

                try
                {
                    this.RenderPage(new HtmlTextWriter(context.Response.Output));
                }
                catch
                {
                    context.Response.Clear();
                    throw;
                }
            }
            else if (string.Equals(context.Request.RequestType, "POST", StringComparison.OrdinalIgnoreCase))
            {
                this.ProcessPostRequest();
            }
            else
            {
                throw new InvalidOperationException("Invalid request type.");
            }
        }
        private void ProcessPostRequest()
        {
            var context = this.Context;

            // The header names the post kind: "default" processes data and "validate" runs one
            // server validator. Any other value, or a missing header, throws.
            var requestType = context.Request.Headers["x-inedodp-ptype"];
            if (requestType == null)
                throw new InvalidOperationException("x-inedodp-ptype is missing");

            var serializer = JsonSerializer.CreateDefault();

            var dataIn = default(TDataIn);
            // The body is read as JSON into TDataIn. A JSON null body leaves dataIn null, and
            // ProcessData receives it as is.
            dataIn = (TDataIn)serializer.Deserialize(new StreamReader(context.Request.InputStream), typeof(TDataIn));

            if (requestType == "default")
            {
                var dataOut = this.ProcessData(dataIn);
                // A redirect takes precedence: when RedirectUrl is set, the close-modal header is
                // not sent even if CloseModalOptions is also set. The JSON data is written in
                // every case.
                if (!string.IsNullOrEmpty(this.RedirectUrl))
                {
                    context.Response.AddHeader("x-inedodp-redirect", this.RedirectUrl);
                }
                else if (this.CloseModalOptions != null)
                {
                    context.Response.AddHeader("x-inedodp-closemodal", JavaScript.ToJson(this.CloseModalOptions));
                }
                context.Response.ContentType = "application/json";
                serializer.Serialize(context.Response.Output, dataOut);
            }
            else if (requestType == "validate")
            {
                // Only a property on TDataOut that carries a DpValidateAttribute with a
                // ServerValidatorType can be validated; each missing piece throws its own error.
                var propertyName = context.Request.Headers["x-inedodp-vprop"];
                if (string.IsNullOrEmpty(propertyName))
                    throw new InvalidOperationException("x-inedodp-vprop is missing.");

                // The property is looked up on TDataOut; its value is read from the property of the
                // same name on TDataIn, or is null when that property or the input data is missing.
                var property = typeof(TDataOut).GetProperty(propertyName);
                if (property == null)
                    throw new InvalidOperationException("Unknown x-inedodp-vprop for type: " + propertyName);

                var validateAttribute = property.GetCustomAttribute<DpValidateAttribute>();
                if (validateAttribute == null)
                    throw new InvalidOperationException("Invalid x-inedodp-vprop for type: " + propertyName);

                if (validateAttribute.ServerValidatorType == null)
                    throw new InvalidOperationException("Bad attribute on x-inedodp-vprop for type: " + propertyName);

                // The validator type needs a public parameterless constructor and must implement
                // IDpServerValidator, or creation or the cast throws.
                var validator = (IDpServerValidator)Activator.CreateInstance(validateAttribute.ServerValidatorType);
                var inProperty = typeof(TDataIn).GetProperty(propertyName);
                var value = dataIn != null && inProperty != null ? inProperty.GetValue(dataIn, null) : null;
                var results = validator.Validate(propertyName, value, dataIn);

                context.Response.ContentType = "application/json";
                serializer.Serialize(context.Response.Output, results);
            }
            else
            {
                throw new InvalidOperationException("Unknown x-inedodp-ptype header: " + requestType);
            }
        }
        /// <summary>
        /// Gives generated ids to controls under the main content that need one and have none. For
        /// example, a control at index 2 whose parent got "dp0" becomes "dp0_dp2", and a top-level
        /// control at index 1 becomes "dp1". Existing ids are kept and still prefix their
        /// children's ids.
        /// </summary>
        protected virtual void SetControlIds(Element mainContentControl)
        {
            // automatically give controls ids
            Action<ControlCollection, bool?, string> setIds = null;
            setIds = (col, policy, parentId) =>
            {
                for (int i = 0; i < col.Count; i++)
                {
                    var ctrl = col[i];

                    var ctrlPolicy = (ctrl as IMandatoryClientIdPolicyContainer)?.IsIdRequired;

                    // A control without its own policy inherits the current one. A control's own
                    // setting passes to its children only, not to the siblings that follow it.
                    var childPolicy = ctrlPolicy ?? policy;

                    if (childPolicy == true && string.IsNullOrEmpty(ctrl.ID))
                    {
                        // With no parent id, ID stays empty and += starts it from "dp" plus the
                        // index.
                        if (!string.IsNullOrEmpty(parentId))
                            ctrl.ID = parentId + "_";

                        ctrl.ID += "dp" + i;
                    }
                    setIds.Invoke(ctrl.Controls, childPolicy, ctrl.ID);
                }
            };
            // Starts with policy false, so top-level controls get ids only if their own policy
            // requires one.
            setIds(mainContentControl.Controls, false, null);
        }
        protected virtual void Initialize()
        {
            this.initialized = true;
        }
        protected virtual void RenderPage(HtmlTextWriter writer)
        {
            // With close-modal options set, only the close-window page is rendered and the main
            // content control is never created.
            if (this.CloseModalOptions != null)
            {
                this.RenderCloseWindow(writer, this.CloseModalOptions);
                return;
            }

            var mainContent = this.CreateMainContentControl();

            // Only an Element gets client resources and automatic ids; any other ISimpleControl is
            // written as is.
            if (mainContent is Element element)
            {
                element.SetClientResources(this);
                this.SetControlIds(element);
            }

            // The content sits in a div with id dp-root, which is the root element id that
            // GetDpContextInvocation passes to the client.
            var mainContentAction = new Action<HtmlTextWriter>(w =>
            {
                w.WriteLine("<div id=\"dp-root\">");
                w.Indent++;
                mainContent.WriteHtml(w);
                w.Indent--;
                w.WriteLine("</div>");
            });

            var additionalHeadContent = new Action<HtmlTextWriter>(this.RenderAdditionalHeadContent);

            // The anonymous object supplies the title, head content and main content to the master
            // page, together with any extra replacements from
            // GetAdditionalFauxMasterPageReplacements, which is null by default.
            this.FauxMasterPage.Render(writer, new { PageTitle = this.Title, HeadContent = additionalHeadContent, MainContent = mainContentAction }, this.GetAdditionalFauxMasterPageReplacements());
        }
        protected virtual StylesheetResource GetStylesheetResource()
            => new StylesheetResource(this.GetBaseResourcePath().ToLower() + ".css");
        protected virtual JavascriptResource GetJavascriptResource()
            => new JavascriptResource(this.GetBaseResourcePath().ToLower() + ".js");
        protected virtual object GetAdditionalFauxMasterPageReplacements()
        {
            return null;
        }
        protected virtual void RenderAdditionalHeadContent(HtmlTextWriter writer)
        {
        }
        protected virtual DpContextInvocation GetDpContextInvocation()
        {
            var modelInfo = DpModelInfo.Get(typeof(TDataOut));

            return new DpContextInvocation
            {
                Binder = this.GetType().Name,
                Computeds = modelInfo.Computeds,
                Data = this.CreateInitialData(),
                PostUrl = this.PostUrl,
                RefreshInterval = this.RefreshInterval,
                RootElementId = "dp-root",
                Validators = modelInfo.Validators
            };
        }
        protected virtual void RenderCloseWindow(HtmlTextWriter writer, CloseModalOptions options)
        {
            // Values are given in JavaScript form: the redirect URL as a quoted, encoded string or
            // the literal null, the refresh flag as true or false, and the arguments as JSON.
            SimplePageBase.CloseModalFauxMasterPage.Value.Render(
                writer,
                new
                {
                    RedirectParentUrl = new LiteralControl(string.IsNullOrEmpty(options.RedirectParentUrl) ? "null" : HttpUtility.JavaScriptStringEncode(options.RedirectParentUrl, true)),
                    TriggerRefresh = options.TriggerRefresh ? "true" : "false",
                    Args = new LiteralControl(JavaScript.ToJson(options.CloseModalArgs))
                }
            );
        }
    }
}
