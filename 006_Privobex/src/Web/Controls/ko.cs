/*
 * Builds Knockout data-bind attributes and containerless Knockout comment blocks for
 * server-rendered elements. KoBind's factory methods each wrap a binding name and value in a
 * KoBindAttribute. When an element applies its attributes, each KoBindAttribute appends "name:
 * value" to whatever data-bind text is already there, so several bindings on one element merge
 * into a single comma-separated attribute. KoElement renders no tag at all; it writes its content
 * between an opening and a closing comment, and the opening comment carries the merged data-bind
 * text.
 */
using System;
using System.Collections.Generic;
using System.Web;
using System.Web.UI;
using Privobex.Web.DP;

namespace Privobex.Web.Controls
{
    // basically https://knockoutjs.com/documentation/binding-syntax.html
    // but with DP binding added

    public static class KoBind
    {
        /// <summary>
        /// Each factory passes its value through unchanged. At render time a string is written
        /// verbatim as the Knockout expression, and any other value is formatted by
        /// KoBindingExpression.Format.
        /// </summary>
        public static KoBindAttribute visible(object value) => new KoBindAttribute("visible", value);
        public static KoBindAttribute text(object value) => new KoBindAttribute("text", value);
        public static KoBindAttribute html(object value) => new KoBindAttribute("html", value);
        public static KoBindAttribute css(object value) => new KoBindAttribute("css", value);
        public static KoBindAttribute style(object value) => new KoBindAttribute("style", value);
        public static KoBindAttribute attr(object value) => new KoBindAttribute("attr", value);
        /// <summary>
        /// C# keywords need the @ prefix to serve as method names; the binding name written out has
        /// no @.
        /// </summary>
        public static KoBindAttribute @foreach(object value) => new KoBindAttribute("foreach", value);
        public static KoBindAttribute @if(object value) => new KoBindAttribute("if", value);
        public static KoBindAttribute ifnot(object value) => new KoBindAttribute("ifnot", value);
        public static KoBindAttribute with(object value) => new KoBindAttribute("with", value);
        public static KoBindAttribute component(object value) => new KoBindAttribute("component", value);
        public static KoBindAttribute click(object value) => new KoBindAttribute("click", value);
        public static KoBindAttribute @event(object value) => new KoBindAttribute("event", value);
        public static KoBindAttribute submit(object value) => new KoBindAttribute("submit", value);
        public static KoBindAttribute enable(object value) => new KoBindAttribute("enable", value);
        public static KoBindAttribute disable(object value) => new KoBindAttribute("disable", value);
        public static KoBindAttribute value(object value) => new KoBindAttribute("value", value);
        public static KoBindAttribute textInput(object value) => new KoBindAttribute("textInput", value);
        public static KoBindAttribute hasFocus(object value) => new KoBindAttribute("hasFocus", value);
        public static KoBindAttribute checkedValue(object value) => new KoBindAttribute("checkedValue", value);
        public static KoBindAttribute @checked(object value) => new KoBindAttribute("checked", value);
        public static KoBindAttribute options(object value) => new KoBindAttribute("options", value);
        public static KoBindAttribute selectedOptions(object value) => new KoBindAttribute("selectedOptions", value);
        public static KoBindAttribute uniqueName(object value) => new KoBindAttribute("uniqueName", value);
        public static KoBindAttribute template(object value) => new KoBindAttribute("template", value);
        // and non-ko
        public static KoBindAttribute DP(object value) => new KoBindAttribute("DP", value);
        public static KoBindAttribute dpvalue(object value) => new KoBindAttribute("dpvalue", value);

        /// <summary>
        /// These take the raw value; unlike the options overloads below, they do not encode a
        /// string as a JavaScript literal.
        /// </summary>
        public static KoBindAttribute optionsCaption(object value) => new KoBindAttribute("optionsCaption", value);
        public static KoBindAttribute optionsText(object value) => new KoBindAttribute("optionsText", value);
        public static KoBindAttribute optionsValue(object value) => new KoBindAttribute("optionsValue", value);

        /// <summary>
        /// The caption is encoded as a double-quoted JavaScript string so Knockout reads it as
        /// text, not as an expression: "Pick one" becomes optionsCaption: "Pick one". The options
        /// value itself stays an expression.
        /// </summary>
        public static IEnumerable<KoBindAttribute> options(object value, string optionsCaptionToEncode)
        {
            return new[]
            {
                new KoBindAttribute("options", value),
                new KoBindAttribute("optionsCaption", HttpUtility.JavaScriptStringEncode(optionsCaptionToEncode, true))
            };
        }
        /// <summary>
        /// Text and value are property names that Knockout reads from each option, so they are
        /// quoted as string literals too: "Name" and "Id" give optionsText: "Name", optionsValue:
        /// "Id".
        /// </summary>
        public static IEnumerable<KoBindAttribute> options(object value, string optionsTextToEncode, string optionsValueToEncode, string optionsCaptionToEncode = null)
        {
            var attributes = new List<KoBindAttribute>
            {
                new KoBindAttribute("options", value),
                new KoBindAttribute("optionsText", HttpUtility.JavaScriptStringEncode(optionsTextToEncode, true)),
                new KoBindAttribute("optionsValue", HttpUtility.JavaScriptStringEncode(optionsValueToEncode, true))
            };
            // A null or empty caption adds no optionsCaption binding, unlike the two-argument
            // overload, which always adds one.
            if (!string.IsNullOrEmpty(optionsCaptionToEncode))
            {
                attributes.Add(new KoBindAttribute("optionsCaption", HttpUtility.JavaScriptStringEncode(optionsCaptionToEncode, true)));
            }
            return attributes;
        }
    }

    /// <summary>
    /// This represents a knockout binding attribute, these are written out to the data-bind attribute
    /// which can accept multiple bindings, comma-deliminated.
    /// </summary>
    /// <example>
    /// <![CDATA[ new SimpleElement("input", KoBind.click("myOnClickFunction"), KoBind.visible("isVisible")) ]]>
    /// will write out as:
    /// <![CDATA[ <input data-bind="click: myOnClickFunction, visible: isVisible"> ]]>
    /// </example>
    /// <seealso cref="http://knockoutjs.com/documentation/binding-syntax.html"/>
    public class KoBindAttribute : ElementAttribute
    {
        public KoBindAttribute(string name, object value) : base(name, value) { }
        /// <summary>
        /// Leaves Value null; SetOnAccessor then writes only the name if the formatted value is
        /// null or whitespace.
        /// </summary>
        public KoBindAttribute(string name) : base(name, null) { }

        /// <summary>
        /// Appends this binding to the element's existing data-bind text rather than replacing it.
        /// For example, existing "visible: isVisible" plus click("onClick") gives "visible:
        /// isVisible, click: onClick"; with no existing text the result is just "click: onClick".
        /// </summary>
        protected internal override void SetOnAccessor(IAttributeAccessor attributeSource)
        {
            var existing = attributeSource.GetAttribute("data-bind");
            var val = this.Value as string ?? KoBindingExpression.Format(this.Value);

            var attribValue = new System.Text.StringBuilder();
            if (!string.IsNullOrWhiteSpace(existing))
                attribValue.Append(string.Format("{0}, ", existing));
            attribValue.Append(this.Name);
            // A null or whitespace value writes the binding name alone, with no colon.
            if (!string.IsNullOrWhiteSpace(val))
                attribValue.Append(string.Format(": {0}", val));

            attributeSource.SetAttribute("data-bind", attribValue.ToString());
        }
    }
    /// <summary>
    /// Renders as a Knockout containerless binding with no real tag: an opening comment holding the
    /// data-bind text, then the indented content, then a matching closing comment.
    /// </summary>
    public sealed class KoElement : Element
    {
        public KoElement() : base("ko") { }
        public KoElement(params object[] content) : base("ko", content) { }
        public KoElement(object content) : base("ko", content) { }

        protected override void AddAttributesToRender(HtmlTextWriter writer)
        {
            // Writes the raw data-bind value rather than name="value", because it goes inside the
            // comment text.
            writer.Write(this.Attributes["data-bind"]);
        }
        protected override void Write(HtmlTextWriter writer, Action<HtmlTextWriter> innerStrategy)
        {
            // Indents the opening comment to the writer's current level, one tab per indent step.
            writer.Write(new string('\t', writer.Indent));
            writer.Write(string.Format("<!-- {0} ", this.ElementType));
            AddAttributesToRender(writer);
            writer.Write(" -->");
            writer.WriteLine();

            // Content is written one level deeper. The indent is restored before the closing
            // comment so that it lines up with the opening one.
            writer.Indent++;
            innerStrategy(writer);
            writer.Indent--;

            writer.WriteLine(string.Format("<!-- /{0} -->", this.ElementType));
        }
    }
}
