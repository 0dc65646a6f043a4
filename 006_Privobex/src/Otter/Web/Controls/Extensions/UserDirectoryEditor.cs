/*
 * Base editor for UserDirectory extension types. Its GetEditor goes straight to the shared
 * factory.
 */
using Privobex.Extensibility.UserDirectories;
using System;
using Privobex.Web.Controls;

namespace Privobex.Otter.Web.Controls.Extensions
{
    public abstract class UserDirectoryEditor : ExtensionEditor
    {
        protected UserDirectoryEditor()
        {
        }

        /// <summary>
        /// Initialize accepts only types derived from UserDirectory.
        /// </summary>
        internal override Type ExpectedExtensionType => typeof(UserDirectory);

        public static ExtensionEditor GetEditor(Type type)
        {
            return GetEditorInternal(type);
        }
    }
}
