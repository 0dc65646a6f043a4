using System;

namespace Privobex.Otter.Web.Controls.Extensions
{
    /// <summary>
    /// Provides a custom configuration editor for ServerHost extensions.
    /// </summary>
    public abstract class ServerHostEditor : ExtensionEditor
    {
        protected ServerHostEditor()
        {
        }

        /// <summary>
        /// Names ServerHost as the base type this editor family edits; the shared ExtensionEditor
        /// logic uses it to match editors to host types.
        /// </summary>
        internal override Type ExpectedExtensionType => typeof(ServerHost);
        /// <summary>
        /// Gets an editor for the specified ServerHost extension type.
        /// </summary>
        /// <param name="type">ServerHost type.</param>
        public static ExtensionEditor GetEditor(Type type)
        {
            // Forwards to the shared lookup, so any host type, not only ServerHost types, is
            // passed through unchecked.
            return ExtensionEditor.GetEditorInternal(type);
        }
    }
}
