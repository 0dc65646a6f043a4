/*
 * Base editor for RaftRepository extension types, adding an optional environment id. GetEditor
 * builds the editor through the shared factory, then sets EnvironmentId only when the result is a
 * RaftRepositoryEditor.
 */
using Privobex.Extensibility.RaftRepositories;
using System;
using Privobex.Web.Controls;

namespace Privobex.Otter.Web.Controls.Extensions
{
    public abstract class RaftRepositoryEditor : ExtensionEditor
    {
        protected RaftRepositoryEditor()
        {
        }

        /// <summary>
        /// Initialize accepts only types derived from RaftRepository.
        /// </summary>
        internal override Type ExpectedExtensionType => typeof(RaftRepository);
        public int? EnvironmentId { get; private set; }

        public static ExtensionEditor GetEditor(Type type, int? environmentId)
        {
            var editor = GetEditorInternal(type);
            var repoEditor = editor as RaftRepositoryEditor;
            // When the type has no custom editor, the factory returns a plain ExtensionEditor, and
            // environmentId is not stored anywhere.
            if (repoEditor != null)
                repoEditor.EnvironmentId = environmentId;

            return editor;
        }
    }
}
