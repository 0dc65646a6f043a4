/*
 * Provides chainable extension methods on Element that set id, style, class and type, or add
 * entries to the data-bind attribute. Each method returns the same element, so editor markup can
 * be built in one expression. All Bind helpers go through AddDataBind, which joins entries as
 * comma-separated "key: value" pairs.
 */
using System.Runtime.CompilerServices;
using Privobex.Web.Controls;

namespace Privobex.Otter.WebApplication.Pages.OtterScriptEditor;

internal static class OsveStatementEditorExtensions
{

    public static TElement SetStyle<TElement>(this TElement element, string style) where TElement : Element
    {
        element.Style = style;
        return element;
    }
    
    public static TElement SetId<TElement>(this TElement element, string id) where TElement : Element
    {
        element.ID = id;
        return element;
    }
    
    public static TElement SetClass<TElement>(this TElement element, string classAttribute) where TElement : Element
    {
        element.Class = classAttribute;
        return element;
    }

    /// <summary>
    /// Overwrites any existing type attribute.
    /// </summary>
    public static TElement SetTypeAttribute<TElement>(this TElement element, string elementType) where TElement : Element
    {
        element.Attributes["type"] = elementType;
        return element;
    }
    
    
    public static TElement AddClass<TElement>(this TElement element, string classString) where TElement : Element
    {
        element.Classes.Add(classString);
        return element;
    }

    /// <summary>
    /// The first binding creates the attribute and later ones append after a comma. Example:
    /// BindVisible("IsOpen") then BindValue("Name") yields "visible: IsOpen, value: Name". Calling
    /// this twice with the same key adds a second entry rather than replacing the first.
    /// </summary>
    public static TElement AddDataBind<TElement>(this TElement element, string bindKey, string bindValue) where TElement : Element
    {
        if (!element.Attributes.ContainsKey("data-bind"))
        {
            element.Attributes.Add("data-bind", $"{bindKey}: {bindValue}");    
        }
        else
        {
            element.Attributes["data-bind"] += $", {bindKey}: {bindValue}";
        }

        return element;
    }

    public static TElement BindVisible<TElement>(this TElement element, string visible) where TElement : Element
    {
        return element.AddDataBind("visible", visible);
    }

    public static TElement BindValue<TElement>(this TElement element, string property) where TElement : Element
    {
        return element.AddDataBind("value", property);
    }

    public static TElement BindRequired<TElement>(this TElement element, string requiredExpression) where TElement : Element
    {
        return element.AddDataBind("osve_required", requiredExpression);
    }

    /// <summary>
    /// Builds an object literal with quoted Dic and Key. Example: BindArgumentValue("Server")
    /// yields osve_dicvalue: {'Dic': 'Arguments', 'Key': 'Server'}.
    /// </summary>
    public static TElement BindDicValue<TElement>(this TElement element, string dic, string key) where TElement : Element
    {
        return element.AddDataBind("osve_dicvalue", $"{{'Dic': '{dic}', 'Key': '{key}'}}");
    }

    public static TElement BindArgumentValue<TElement>(this TElement element, string value) where TElement : Element
    {
        return element.BindDicValue("Arguments", value);
    }

    public static TElement BindClick<TElement>(this TElement element, string click) where TElement : Element
    {
        return element.AddDataBind("click", click);
    }

    public static TElement BindDraggable<TElement>(this TElement element, string scope) where TElement : Element
    {
        return element.AddDataBind("ahdraggable", $" {{ scope: '{scope}' }}");
    }

    /// <summary>
    /// scope is emitted quoted, while handleDrop is left unquoted so it is read as an expression;
    /// tolerance is always 'pointer'.
    /// </summary>
    public static TElement BindDroppable<TElement>(this TElement element, string scope, string handleDrop) where TElement : Element
    {
        return element.AddDataBind("ahdroppable", $" {{ scope: '{scope}', handleDrop: {handleDrop}, tolerance: 'pointer' }}");
    }

    /// <summary>
    /// name is quoted as a template name, while forEach is left unquoted as an expression.
    /// </summary>
    public static TElement BindTemplate<TElement>(this TElement element, string name, string forEach) where TElement : Element
    {
        return element.AddDataBind("template", $" {{ name: '{name}', foreach: {forEach} }}");
    }
}
