/*
 * A Web Forms text box that builds its own ASP.NET validators as child controls and can also draw
 * itself without a page. OnInit ensures child controls, and CreateChildControls turns the
 * Required, Type, ValidationExpression and ServerValidate settings into validator children; after
 * that, those settings refuse changes. Render draws the box through TextBox, while WriteHtml
 * writes the input or textarea by hand, and both end with PostRender's placeholder and
 * autocomplete script. ValidationResults carries a validity flag and message and converts to and
 * from bool.
 */
using System;
using System.Collections.Generic;
using System.Web.UI;
using System.Web.UI.WebControls;
using static Privobex.PrivobexLib.Util;
using Privobex.Web;
using Privobex.Web.ClientResources;

namespace Privobex.Web.Controls
{
    public class ValidatingTextBox : TextBox, ISimpleValidatorEx, IMandatoryClientIdPolicyContainer, ISimplePostControl, ISimpleControl
    {
        private bool required;
        private string validationExpression;
        private ValidationDataType type;
        private ValidatorDisplay validatorDisplay;
        private string validatorText;
        /// <summary>
        /// Set once CreateChildControls has built the validators. From then on, the validator
        /// settings and the ServerValidate event refuse changes, since the existing children would
        /// not see them.
        /// </summary>
        private bool childControlsCreated;
        /// <summary>
        /// Backs the public ServerValidate event. It is attached to a CustomValidator child and is
        /// also raised directly by ISimpleValidator.Validate.
        /// </summary>
        private event ServerValidateEventHandler serverValidate;

        public ValidatingTextBox()
        {
            // The validators show "*" by default and take up space only when displayed.
            this.ValidatorText = "*";
            this.ValidatorDisplay = ValidatorDisplay.Dynamic;
            ControlDefaulter.InitializeControl(this);
        }

        public event ServerValidateEventHandler ServerValidate
        {
            add
            {
                // Handlers added after the CustomValidator exists would never reach it, so
                // subscribing that late throws.
                if (this.childControlsCreated)
                    throw new InvalidOperationException("This event may only be subscribed to before child controls have been created.");

                this.serverValidate += value;
            }
            remove 
            {
                this.serverValidate -= value;
            }
        }

        public string DefaultText { get; set; }
        public string ValidatorText
        {
            get { return this.validatorText; }
            set
            {
                if (this.childControlsCreated)
                    throw new InvalidOperationException("This property may only be set before child controls have been created.");

                this.validatorText = value;
            }
        }
        public ValidatorDisplay ValidatorDisplay
        {
            get { return this.validatorDisplay; }
            set
            {
                if (this.childControlsCreated)
                    throw new InvalidOperationException("This property may only be set before child controls have been created.");

                this.validatorDisplay = value;
            }
        }

        public bool Required
        {
            get { return this.required; }
            set 
            {
                if (this.childControlsCreated)
                    throw new InvalidOperationException("This property may only be set before child controls have been created.");

                this.required = value; 
            }
        }
        public string ValidationExpression
        {
            get { return this.validationExpression; }
            set
            {
                if (this.childControlsCreated)
                    throw new InvalidOperationException("This property may only be set before child controls have been created.");

                this.validationExpression = value;
            }
        }
        public ValidationDataType Type
        {
            get { return this.type; }
            set
            {
                if (this.childControlsCreated)
                    throw new InvalidOperationException("This property may only be set before child controls have been created.");

                this.type = value;
            }
        }

        public IEnumerable<string> AutoCompleteValues { get; set; }

        /// <summary>
        /// Maps a validator type to a delegate that sets defaults on new validators of that type.
        /// Writers replace the whole dictionary under the lock instead of changing it in place, so
        /// CreateValidator reads it without locking and sees a complete map.
        /// </summary>
        private static Dictionary<Type, Delegate> setValidatorPropertiesDelegates = new Dictionary<Type, Delegate>();
        private static readonly Object ValidatorUpdateLock = new object();
        /// <summary>
        /// Registering again for the same TValidator replaces the earlier delegate, and a null
        /// delegate throws ArgumentNullException.
        /// </summary>
        public static void SetValidatorDefaultProperties<TValidator>(Action<TValidator> setValidatorPropertiesDelegate)
            where TValidator : BaseValidator
        {
            if (setValidatorPropertiesDelegate == null)
                throw new ArgumentNullException("setValidatorPropertiesDelegate");

            lock (ValidatorUpdateLock)
                setValidatorPropertiesDelegates = new Dictionary<Type, Delegate>(setValidatorPropertiesDelegates)
                {
                    [typeof(TValidator)] = setValidatorPropertiesDelegate
                };
        }

        protected virtual TValidator CreateValidator<TValidator>()
            where TValidator : BaseValidator, new()
        {
            // Text, Display, ControlToValidate and CssClass are set before the registered defaults
            // run, so a default delegate can override any of them.
            var v = new TValidator();
            v.Text = this.ValidatorText;
            v.Display = this.ValidatorDisplay;
            v.ControlToValidate = this.ID;
            v.CssClass = "validating-textbox-error";

            var t = v.GetType();

            // Walks from the validator's own type up to BaseValidator, pushing each registered
            // delegate; popping then runs the most basic type's defaults first, so a derived
            // type's delegate overrides them. For a RequiredFieldValidator with delegates for both
            // types, BaseValidator's runs first and RequiredFieldValidator's second. The 10 is
            // only the initial capacity.
            var delegates = new Stack<Delegate>(10);
            while (typeof(BaseValidator).IsAssignableFrom(t))
            {
                var d = setValidatorPropertiesDelegates.GetValueOrDefault(t);
                if (d != null)
                    delegates.Push(d);
                
                t = t.BaseType;
            }

            while (delegates.Count > 0)
                delegates.Pop().DynamicInvoke(v);

            return v;
        }

        protected override void CreateChildControls()
        {
            // conditional required to avoid errors:
            // http://forums.asp.net/t/1401547.aspx/1?Warning+SPDisposeCheck++Type+System+Web+UI+WebControls+RequiredFieldValidator+at+time+of+disposition+was+not+disposed+properly
            if (this.Page == null)
                return;

            // Without a page no validators are built and the flag stays false, so the settings
            // remain open to change.
            this.childControlsCreated = true;

            // EnsureID gives the box an ID before CreateValidator copies it into
            // ControlToValidate.
            this.EnsureID();

            // only render the required field validator if we really need to, to save bytes
            if (this.Required)
                this.Controls.Add(this.CreateValidator<RequiredFieldValidator>());

            // String is the default type and needs no check. Any other type adds a DataTypeCheck
            // compare validator, so for Integer a posted "12a" fails.
            if (this.Type != ValidationDataType.String)
            {
                var val = this.CreateValidator<CompareValidator>();
                val.Type = this.Type;
                val.Operator = ValidationCompareOperator.DataTypeCheck;
                this.Controls.Add(val);
            }

            if (!string.IsNullOrEmpty(this.ValidationExpression))
            {
                var val = this.CreateValidator<RegularExpressionValidator>();
                val.ValidationExpression = this.ValidationExpression;
                this.Controls.Add(val);
            }
            
            // A CustomValidator is added only when ServerValidate handlers exist at this point,
            // and it receives the handlers subscribed so far.
            if (this.serverValidate != null)
            {
                var val = this.CreateValidator<CustomValidator>();
                val.ServerValidate += this.serverValidate;
                this.Controls.Add(val);
            }
        }

        protected override void OnInit(EventArgs e)
        {
            base.OnInit(e);

            // Building the validators here means every validator setting must be made before the
            // control is initialised.
            this.EnsureChildControls();
        }

        protected override void OnPreRender(EventArgs e)
        {
            if (this.Visible)
            {
                // Client resources are included only for a visible box that needs them: jQuery UI
                // for autocomplete and the defaulter for a placeholder.
                if (this.AutoCompleteValues != null)
                    this.IncludeClientResourceInPage(PrivobexLibCR.jqui);
                if (!string.IsNullOrWhiteSpace(this.DefaultText))
                    this.IncludeClientResourceInPage(PrivobexLibCR.inedojq_defaulter);
            }
            base.OnPreRender(e);
        }

        protected override void AddAttributesToRender(HtmlTextWriter writer)
        {
            // Number types get a keypress filter appended to any existing onkeypress script.
            // Character codes up to 31 (control keys) and digits 48 to 57 pass, and Double also
            // lets 46, the period, through, so typing "-" (45) is blocked in both modes.
            if (this.Type == ValidationDataType.Integer || this.Type == ValidationDataType.Double)
            {
                var oldVal = this.Attributes["onkeypress"];
                var val = oldVal + "var c = event.which || event.keyCode; return " + 
                    ((this.Type == ValidationDataType.Integer) ? "c <= 31 || (c >= 48 && c <= 57)" : "c <= 31 || c == 46 || (c >= 48 && c <= 57)") + ";";

                this.Attributes["onkeypress"] = val;
            }
            if (!string.IsNullOrWhiteSpace(this.DefaultText))
                this.Attributes["placeholder"] = this.DefaultText;


            // Without a page only Attributes is updated, and WriteHtml then copies those
            // attributes to the writer itself.
            if (this.Page != null)
                base.AddAttributesToRender(writer);
        }

        protected override void Render(HtmlTextWriter writer)
        {
            // An invisible box writes nothing, not even the PostRender script.
            if (!this.Visible)
                return;

            base.Render(writer);

            this.PostRender(writer);
        }

        private void PostRender(HtmlTextWriter writer)
        {
            List<string> dataList = null;
            // The values are copied into a list once, so the source is enumerated a single time
            // and its count can be checked.
            if (this.AutoCompleteValues != null)
                dataList = new List<string>(this.AutoCompleteValues);

            if (!string.IsNullOrWhiteSpace(this.DefaultText) || (dataList != null && dataList.Count > 0))
            {
                writer.Write("<script type=\"text/javascript\">");
                writer.Write("$(function(){");


                if (!string.IsNullOrWhiteSpace(this.DefaultText))
                    writer.Write("$('#{0}').inedojq_defaulter();", this.ClientID);

                if (dataList != null && dataList.Count > 0)
                {
                    writer.Write("$('#{0}').autocomplete(", this.ClientID);
                    // minLength 0, together with the focus handler's empty search, shows the whole
                    // list as soon as the box gets focus.
                    JavaScript.WriteJson(writer, new { source = dataList, minLength = 0 });
                    writer.Write(")"); // .autocomplete
                    writer.Write(".focus(function(){ $(this).autocomplete('search',''); });"); // .focus
                }

                writer.Write("});");
                writer.Write("</script>");
            }
        }

        string ISimpleValidatorEx.FieldName { get; set; }
        ValidationType ISimpleValidatorEx.Type
        {
            // The cast goes by numeric value, so ValidationType and ValidationDataType members
            // correspond where their numbers match.
            get { return (ValidationType)this.Type; }
            set { this.Type = (ValidationDataType)value; }
        }
        string ISimpleValidatorEx.Pattern
        {
            get { return this.ValidationExpression; }
            set { this.ValidationExpression = value; }
        }
        int? ISimpleValidatorEx.MaxLength
        {
            get { return this.MaxLength; }
            // A null maximum becomes 0, which TextBox treats as no limit.
            set { this.MaxLength = value ?? 0; }
        }
        Func<string, ValidationResults> ISimpleValidatorEx.ServerValidate { get; set; }
        string ISimpleValidatorEx.Value
        {
            get { return this.Text; }
            set { this.Text = value; }
        }
        string ISimplePostControl.Key { get; set; }
        /// <summary>
        /// The box requires a client ID unless this is set to false.
        /// </summary>
        public bool? IsIdRequired { get; set; }
        bool? IMandatoryClientIdPolicyContainer.IsIdRequired
        {
            // An unset IsIdRequired counts as true, so the box requires a client ID by default.
            get { return this.IsIdRequired ?? true; }
        }

        ValidationResults ISimpleValidator.Validate()
        {
            // The ServerValidate handlers run only when DoValidate passed, and they receive the
            // current Text. A failure replaces the result with one whose message is ValidatorText,
            // "*" by default.
            var results = this.DoValidate();
            if (results.IsValid)
            {
                var args = new ServerValidateEventArgs(this.Text, true);
                this.serverValidate?.Invoke(this, args);
                if (!args.IsValid)
                    results = new ValidationResults(false, this.ValidatorText);
            }

            // The results are stored in the inedojq-validationresults attribute so they are
            // rendered with the box.
            this.Attributes["inedojq-validationresults"] = JavaScript.ToJson(results);

            return results;
        }
        void ISimplePostControl.SetValue(string value)
        {
            this.Text = value;
        }
        void ISimplePostControl.ProcessValidPost()
        {
        }
        void ISimpleControl.WriteHtml(HtmlTextWriter writer)
        {
            this.WriteHtml(writer);
        }

        protected virtual void WriteHtml(HtmlTextWriter writer)
        {
            // AddAttributesToRender runs first to put the keypress filter and placeholder into
            // Attributes, which the code below copies to the writer.
            this.AddAttributesToRender(writer);
            this.AddValidatorAttribute();

            // The id is written as ClientID and the name comes from the ISimplePostControl key, so
            // the posted value arrives under that key.
            if (!string.IsNullOrEmpty(this.ID) || !string.IsNullOrEmpty(this.ClientID))
                this.Attributes["id"] = this.ClientID;

            this.Attributes["name"] = ((ISimplePostControl)this).Key;

            if (this.TextMode != TextBoxMode.MultiLine && this.TextMode != TextBoxMode.Password)
                this.Attributes["value"] = this.Text;

            // A multi-line box writes its text as encoded textarea content. This method sets no
            // value attribute for a password box, and any other mode writes Text as the value.
            if (this.TextMode == TextBoxMode.MultiLine)
            {
                foreach (string key in this.Attributes.Keys)
                    writer.AddAttribute(key, this.Attributes[key]);

                writer.RenderBeginTag("textarea");
                writer.WriteEncodedText(this.Text);
                writer.RenderEndTag(); // </textarea>
            }
            else
            {
                if (this.TextMode == TextBoxMode.Password)
                {
                    this.Attributes["type"] = "password";
                }
                else
                {
                    this.Attributes["type"] = "text";
                    this.Attributes["value"] = this.Text;
                }

                foreach (string key in this.Attributes.Keys)
                    writer.AddAttribute(key, this.Attributes[key]);

                writer.RenderBeginTag("input");
                writer.RenderEndTag(); // </input>
            }

            // PostRender runs here too, so the placeholder and autocomplete scripts also follow
            // the page-less output.
            this.PostRender(writer);
        }
    }

    public struct ValidationResults
    {
        /// <summary>
        /// Stores invalid rather than valid, so default(ValidationResults) is valid with a null
        /// message.
        /// </summary>
        bool invalid;
        public ValidationResults(bool isValid)
            : this(isValid, null)
        {
        }

        public ValidationResults(bool isValid, string message)
        {
            this.invalid = !isValid;
            this.Message = message;
        }

        public bool IsValid
        {
            get { return !this.invalid; }
            set { this.invalid = !value; }
        }
        public string Message { get; private set; }

        // implicit conversions allow this to be idiomatically similar to aggregation methods like All() and Any() which
        // just return bool, because if the return value is not used (just checking for error) then you're only dealing
        // with bool (which the compiler is happy to optimize). If the message is then used, then we can
        // create an object instance to hold it. This also makes validation just a bit less verbose.

        /// <summary>
        /// Provides a not operator.
        /// </summary>
        public static ValidationResults operator !(ValidationResults value)
        {
            // The negated bool converts back through the implicit operator and drops the message,
            // so !new ValidationResults(false, "x") is valid with a null message.
            return !value.IsValid;
        }
        /// <summary>
        /// Provides a truth operator.
        /// </summary>
        public static bool operator true(ValidationResults value)
        {
            return value.IsValid;
        }
        /// <summary>
        /// Provides a falsity operator.
        /// </summary>
        public static bool operator false(ValidationResults value)
        {
            return !value.IsValid;
        }
        /// <summary>
        /// Converts the specified value to ValidationResults.
        /// </summary>
        public static implicit operator ValidationResults(bool value)
        {
            // Lets a validator simply return true or false, giving a result with no message.
            return new ValidationResults(value);
        }
        /// <summary>
        /// Converts the specified value to Boolean.
        /// </summary>
        public static implicit operator bool(ValidationResults value)
        {
            return value.IsValid;
        }
    }
}
