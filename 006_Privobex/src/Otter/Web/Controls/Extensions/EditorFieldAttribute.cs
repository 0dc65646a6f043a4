/*
 * Marks a property with an editor label, optional help text and an edit mode that defaults to
 * single-line, and defines those modes.
 */
using System;
namespace Privobex.Otter.Web.Controls.Extensions
{
    [AttributeUsage(AttributeTargets.Property, Inherited = true, AllowMultiple = false)]
    public sealed class EditorFieldAttribute : Attribute
    {
        public EditorFieldAttribute(string label)
        {
            Label = label;
            EditMode = FieldEditMode.Singleline;
        }

        /// <summary>
        /// Set only through the constructor, so the label can't be changed after construction.
        /// </summary>
        public string Label { get; private set; }
        public string HelpText { get; set; }
        public FieldEditMode EditMode { get; set; }
    }

    public enum FieldEditMode
    {
        Singleline,
        Multiline,
        Password
    }
}
