using static Privobex.PrivobexLib.Util;

namespace Privobex.Web.Controls
{
    /// <summary>
    /// Knockout bindings added to an element's data-bind attribute.
    /// </summary>
    public static class KnockoutBindings
    {
        public static TElement AddDataBind<TElement>(this TElement element, string binding, string value) where TElement : Element
        {
            var current = element.Attributes["data-bind"];
            // Appends after ", " so bindings combine: BindVisible("ok") then BindClick("go") gives
            // "visible: ok, click: go".
            element.Attributes["data-bind"] = (string.IsNullOrEmpty(current) ? string.Empty : current + ", ") + binding + ": " + value;
            return element;
        }

        /// <summary>
        /// Expressions go into the binding verbatim as JavaScript. Only template names, groups and
        /// keys pass through ToJson and become string literals.
        /// </summary>
        public static TElement BindVisible<TElement>(this TElement element, string expression) where TElement : Element => element.AddDataBind("visible", expression);
        public static TElement BindValue<TElement>(this TElement element, string expression) where TElement : Element => element.AddDataBind("value", expression);
        public static TElement BindClick<TElement>(this TElement element, string expression) where TElement : Element => element.AddDataBind("click", expression);
        /// <summary>
        /// Binds the HTML required attribute, for example "attr: { required: isReq }".
        /// </summary>
        public static TElement BindRequired<TElement>(this TElement element, string expression) where TElement : Element => element.AddDataBind("attr", "{ required: " + expression + " }");
        public static TElement BindTemplate<TElement>(this TElement element, string templateName, string foreachExpression) where TElement : Element
        {
            return element.AddDataBind("template", "{ name: " + JavaScript.ToJson(templateName) + ", foreach: " + foreachExpression + " }");
        }
        public static TElement BindDraggable<TElement>(this TElement element, string group) where TElement : Element => element.AddDataBind("ah_draggable", JavaScript.ToJson(group));
        public static TElement BindDroppable<TElement>(this TElement element, string group, string onDrop) where TElement : Element
        {
            return element.AddDataBind("ah_droppable", "{ group: " + JavaScript.ToJson(group) + ", drop: " + onDrop + " }");
        }
        /// <summary>
        /// Binds the value to one entry of an observable dictionary of the view model.
        /// </summary>
        public static TElement BindDicValue<TElement>(this TElement element, string dictionary, string key) where TElement : Element
        {
            // Calls the dictionary as an observable, then indexes it. BindArgumentValue("Name")
            // gives "value: Arguments()[\"Name\"]".
            return element.AddDataBind("value", dictionary + "()[" + JavaScript.ToJson(key) + "]");
        }
        public static TElement BindArgumentValue<TElement>(this TElement element, string argumentName) where TElement : Element => element.BindDicValue("Arguments", argumentName);
    }
}
