/*
 * Abstract base for editors of credential extensions: it sets the expected extension type to
 * ResourceCredentials and exposes the shared editor lookup through GetEditor.
 */
using Privobex.Extensibility.Credentials;
using System;

namespace Privobex.Otter.Web.Controls.Extensions
{
    public abstract class CredentialsEditor : ExtensionEditor
    {
        protected CredentialsEditor()
        {
        }

        internal override Type ExpectedExtensionType => typeof(ResourceCredentials);

        public static ExtensionEditor GetEditor(Type type)
        {
            return ExtensionEditor.GetEditorInternal(type);
        }
    }
}
