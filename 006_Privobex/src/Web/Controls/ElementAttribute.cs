/*
 * Name/value pair that, when passed as element content, sets an attribute instead of adding a
 * child.
 */
using System;
using System.Web;
using System.Web.UI;

namespace Privobex.Web.Controls
{
    public class ElementAttribute
    {
        public string Name { get; }
        public object Value { get; }
        
        public ElementAttribute(string name, object value)
        {
            if (string.IsNullOrEmpty(name))
                throw new ArgumentNullException("name");
            
            this.Name = name;
            this.Value = value;
        }

        /// <summary>
        /// A null value becomes an empty attribute value.
        /// </summary>
        protected internal virtual void SetOnAccessor(IAttributeAccessor attributeSource)
        {
            attributeSource.SetAttribute(this.Name, this.Value?.ToString() ?? string.Empty);
        }

        /// <summary>
        /// Formats as name="value" with the value attribute-encoded; a null value gives name="".
        /// </summary>
        public override string ToString()
        {
            return string.Format("{0}=\"{1}\"", this.Name, 
                HttpUtility.HtmlAttributeEncode((this.Value ?? string.Empty).ToString()));
        }
    }
}
