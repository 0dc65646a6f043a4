/*
 * Marks a class or property with one editor type, at most once per target and not inherited.
 */
using System;

namespace Privobex.Otter.Web.Controls.Extensions
{
    [AttributeUsage(AttributeTargets.Class | AttributeTargets.Property, AllowMultiple = false, Inherited = false)]
    public class CustomEditorAttribute : Attribute
    {
        /// <summary>
        /// Stores the given type unchecked, so null is accepted.
        /// </summary>
        public CustomEditorAttribute(Type editorType) { this.EditorType = editorType; }

        public Type EditorType { get; }
    }
}
