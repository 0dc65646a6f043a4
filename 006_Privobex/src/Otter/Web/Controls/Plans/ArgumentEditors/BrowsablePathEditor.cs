/*
 * Renders one plan operation argument as a text input. Its data-bind attribute is a JSON object
 * that binds the value to the property name and adds a browsablePath binding. That binding carries
 * the path browser type, the current model data and the application id from the editor context.
 */
using System;
using System.Reflection;
using System.Web;
using Privobex.Otter.Extensibility;
using Privobex.Web;
using Privobex.Web.Controls;
using Privobex.Web.Controls.SimpleHtml;
using Privobex.Web.Handlers;
using static Privobex.PrivobexLib.Util;

namespace Privobex.Otter.Web.Controls.Plans.ArgumentEditors
{
        public sealed class BrowsablePathEditor : OperationArgumentEditor
        {
            private Type pathBrowserType;

            public BrowsablePathEditor(PropertyInfo property)
                : base(property)
            {
                // The browser type is read once, from BrowsablePathAttribute on the property, and
                // is only used later when BuildEditorHtml writes the markup.
                this.pathBrowserType = property.GetCustomAttribute<BrowsablePathAttribute>()?.PathBrowserType;
            }

            protected override ISimpleControl BuildEditorHtml()
            {
            // The property name and the DpContext expression are wrapped as JavaScriptLiteral
            // values, unlike the other values. The type is a plain string in the form
            // FullName,AssemblyName, for example Example.FileBrowser,ExampleLib, the same form
            // OperationEditor builds for suggestion providers.
            return new Element("input")
                {
                    Attributes =
                    {
                        ["type"] = "text",
                        ["data-bind"] = JavaScript.ToJson(
                            new
                            {
                                value = new JavaScript.JavaScriptLiteral(this.Property.Name),
                                browsablePath = new
                                {
                                    type = string.Format("{0},{1}", this.pathBrowserType.FullName, this.pathBrowserType.Assembly.GetName().Name),
                                    Properties = new JavaScript.JavaScriptLiteral("DpContext.FromModel($data).GetData()"),
                                    this.EditorContext?.ApplicationId
                                }
                            })
                    }
                };
            }
        }
}
