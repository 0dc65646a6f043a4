/*
 * Builds a web form for editing the persistent properties of an extension type, found by
 * reflection. GetEditorInternal creates either the editor named by the type's
 * CustomEditorAttribute or a plain ExtensionEditor, then calls Initialize. Initialize stores the
 * type and constructs an EditorControlContainer, whose constructor calls CreateEditorControl; that
 * call picks a PropertyEditor for each qualifying property through GetPropertyEditor.
 * BindToInstance and WriteToInstance then pass an object to every collected property editor in
 * turn. Before the form is rendered or a post is processed, the container gathers every editor's
 * raw value once and gives each editor a read-only configuration built from those values.
 */
using Privobex.Extensibility.Credentials;
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Reflection;
using Privobex.Documentation;
using Privobex.Extensibility;
using Privobex.Otter.Extensibility;
using Privobex.Otter.Extensions;
using Privobex.Otter.Web.Controls.Extensions.PropertyEditors;
using Privobex.Serialization;
using Privobex.Web;
using Privobex.Web.ClientResources;
using Privobex.Web.Controls;
using Privobex.Web.Controls.SimpleHtml;

namespace Privobex.Otter.Web.Controls.Extensions
{
    /// <summary>
    /// Its constructor is internal, so instances come from GetEditorInternal or from subclasses
    /// such as RaftRepositoryEditor and UserDirectoryEditor.
    /// </summary>
    [EditorBrowsable(EditorBrowsableState.Never)]
    [Undisclosed]
    public class ExtensionEditor
    {
        /// <summary>
        /// Set by Initialize so that a second Initialize call on the same instance throws.
        /// </summary>
        private bool initialized;
        /// <summary>
        /// Filled only by CreateEditorControl and kept in property order. BindToInstance,
        /// WriteToInstance and the container's value snapshot all walk this list, so before
        /// Initialize they do nothing.
        /// </summary>
        private List<PropertyEditor> propertyEditors = new List<PropertyEditor>();

        protected Type ExtensionType { get; private set; }
        /// <summary>
        /// Null accepts any type. Initialize uses IsSubclassOf, so when a subclass returns a base
        /// type here, that base type itself is rejected and only types derived from it pass.
        /// </summary>
        internal virtual Type ExpectedExtensionType
        {
            get { return null; }
        }
        /// <summary>
        /// When true, an extension with no editable properties gets an empty form instead of the
        /// "no editable options" field.
        /// </summary>
        internal virtual bool HideNoPropertiesMessage
        {
            get { return false; }
        }
        public ISimpleControl EditorControl { get; private set; }

        internal ExtensionEditor()
        { }

        /// <summary>
        /// The steps run in a fixed order. ExtensionType must be set before the container is built,
        /// because the container's constructor calls CreateEditorControl, which reads
        /// ExtensionType.
        /// </summary>
        protected virtual void Initialize(Type extensionType)
        {
            if (this.initialized)
                throw new InvalidOperationException("Already Initialized");
            if (extensionType == null)
                throw new ArgumentNullException("extensionType");
            // Rejects a type that does not derive from the expected extension base.
            if (this.ExpectedExtensionType != null && !extensionType.IsSubclassOf(this.ExpectedExtensionType))
                throw new ArgumentNullException(string.Format("{0} is not a {1}", extensionType, this.ExpectedExtensionType));

            this.initialized = true;
            this.ExtensionType = extensionType;
            this.EditorControl = new EditorControlContainer(this);
        }
        /// <summary>
        /// Checks run in a fixed order: a CustomEditorAttribute on the property, then the
        /// CredentialName special case, then SuggestibleValueAttribute, then exact type matches. A
        /// string property with SuggestibleValueAttribute therefore gets a
        /// SuggestablePropertyEditor rather than a StringPropertyEditor. Type matches are exact, so
        /// an int? or a List&lt;string&gt; property matches nothing and falls through to null.
        /// </summary>
        protected virtual PropertyEditor GetPropertyEditor(PropertyInfo propertyInfo)
        {
            var customEditorType = propertyInfo.GetCustomAttribute<CustomEditorAttribute>()?.EditorType;
            // The custom editor type needs a constructor that takes the PropertyInfo, and the
            // instance must be castable to PropertyEditor.
            if (customEditorType != null)
                return (PropertyEditor)Activator.CreateInstance(customEditorType, propertyInfo);

            // special cases first
            if (propertyInfo.Name == nameof(IHasCredentials.CredentialName)
                && propertyInfo.DeclaringType.ImplementsInterface(typeof(IHasCredentials)))
            {
                return new CredentialsPropertyEditor(propertyInfo);
            }
            else if (propertyInfo.GetCustomAttribute<SuggestibleValueAttribute>() != null)
            {
                return new SuggestablePropertyEditor(propertyInfo);
            }

            // scalar types
            else if (propertyInfo.PropertyType == typeof(bool))
            {
                return new BoolPropertyEditor(propertyInfo);
            }
            else if (propertyInfo.PropertyType == typeof(string))
            {
                return new StringPropertyEditor(propertyInfo);
            }
            else if (propertyInfo.PropertyType == typeof(System.Security.SecureString))
            {
                return new SecureStringPropertyEditor(propertyInfo);
            }
            else if (propertyInfo.PropertyType == typeof(string[]))
            {
                return new StringArrayPropertyEditor(propertyInfo);
            }
            else if (propertyInfo.PropertyType == typeof(int))
            {
                return new IntPropertyEditor(propertyInfo);
            }

            // enums
            else if (propertyInfo.PropertyType.IsEnum)
            {
                return new EnumPropertyEditor(propertyInfo);
            }

            // by default we don't render an editor
            else
            {
                return null;
            }
        }
        /// <summary>
        /// Each call appends to propertyEditors. Initialize calls it once, through the container.
        /// </summary>
        protected virtual ISimpleControl CreateEditorControl()
        {
            foreach (var p in Serialization.Persistence.GetPersistentProperties(this.ExtensionType, false))
            {
                // A property must be both readable and writable, because BindToInstance reads it
                // and WriteToInstance sets it.
                if (!p.CanRead || !p.CanWrite)
                    continue;

                // A property marked [Browsable(false)] is left off the form. A property without
                // the attribute is shown.
                var browsable = p.GetCustomAttribute<BrowsableAttribute>();
                if (browsable != null && !browsable.Browsable)
                    continue;

                // A null editor means no control could be chosen, and the property is silently
                // left out.
                var editor = this.GetPropertyEditor(p);
                if (editor != null)
                    this.propertyEditors.Add(editor);
            }

            var container = new SimpleVirtualCompositeControl();
            // For example, a type whose only persistent property is an int? gets no editors. It
            // then shows the "There are no editable options." field, unless
            // HideNoPropertiesMessage is true.
            if (propertyEditors.Count > 0)
                container.Controls.Add(this.propertyEditors.Select(e => e.GetFormField()));
            else if (!this.HideNoPropertiesMessage)
                container.Controls.Add(new SlimFormField("Options:", "There are no editable options."));

            return container;
        }

        /// <summary>
        /// Copies the instance's current values into the controls. It only has effect after
        /// Initialize has filled propertyEditors.
        /// </summary>
        public virtual void BindToInstance(object instance)
        {
            foreach (var e in this.propertyEditors)
                e.BindToControl(instance);
        }
        /// <summary>
        /// Writes each control's value back onto the instance. Individual editors may skip empty
        /// input and leave the existing value in place.
        /// </summary>
        public virtual void WriteToInstance(object instance)
        {
            foreach (var e in this.propertyEditors)
                e.WriteToInstance(instance);
        }
        /// <summary>
        /// Requires ExtensionType to have a public parameterless constructor.
        /// </summary>
        public virtual object CreateDefaultInstance()
        {
            return Activator.CreateInstance(this.ExtensionType);
        }

        /// <summary>
        /// This is the single factory path, which RaftRepositoryEditor.GetEditor and
        /// UserDirectoryEditor.GetEditor both use.
        /// </summary>
        internal static ExtensionEditor GetEditorInternal(Type type)
        {
            if (type == null)
                throw new ArgumentNullException("type");

            var customEditorType = type.GetCustomAttribute<CustomEditorAttribute>()?.EditorType;
            // A custom editor type must derive from ExtensionEditor and have a public
            // parameterless constructor. Its ExpectedExtensionType check then runs inside
            // Initialize.
            var editor = customEditorType == null ? new ExtensionEditor() : (ExtensionEditor)Activator.CreateInstance(customEditorType);
            editor.Initialize(type);

            return editor;
        }

        #region Editor Control Container

        /// <summary>
        /// Read-only view over the raw-value snapshot. A missing property name yields a value
        /// wrapping null rather than throwing, and EditorContext is always null.
        /// </summary>
        private sealed class ComponentConfiguration : IComponentConfiguration
        {
            private readonly IReadOnlyDictionary<string, string> dict;

            public ComponentConfiguration(IReadOnlyDictionary<string, string> dict)
            {
                this.dict = dict;
            }

            ComponentConfigurationValue IComponentConfiguration.this[string propertyName] => new ComponentConfigurationValue(this.dict.GetValueOrDefault(propertyName));
            object IComponentConfiguration.EditorContext => null;
        }

        /// <summary>
        /// The control handed out as EditorControl. It forwards rendering, child lookup and client
        /// resources to the built control, and it hooks post and render to run the value snapshot
        /// first.
        /// </summary>
        private sealed class EditorControlContainer : ISimpleControlContainer, ISimpleControl, ISimplePostListener, ISimpleClientResourceConsumer
        {
            private ExtensionEditor editor;
            private ISimpleControl control;

            /// <summary>
            /// Ensures the snapshot is built only once per container, whichever of ProcessPost or
            /// WriteHtml runs first.
            /// </summary>
            private bool processedAllValues;

            public EditorControlContainer(ExtensionEditor editor)
            {
                this.editor = editor;
                this.control = this.editor.CreateEditorControl();
            }

            /// <summary>
            /// The dictionary is filled completely before any editor is notified, so every editor
            /// sees all the values. Editors whose GetRawValue returns null get no key at all.
            /// </summary>
            private void EnsureProcessAllValues()
            {
                if (this.processedAllValues)
                    return;

                var raw = new Dictionary<string, string>();
                foreach (var editor in this.editor.propertyEditors)
                {
                    var value = editor.GetRawValue();
                    if (value != null)
                        raw.Add(editor.Property.Name, value);
                }

                // Each editor gets its own ComponentConfiguration, but all of them wrap the same
                // dictionary.
                foreach (var editor in this.editor.propertyEditors)
                    editor.ProcessAllValues(new ComponentConfiguration(raw));

                this.processedAllValues = true;
            }

            /// <summary>
            /// Running the snapshot here means editors such as the suggestion box have their
            /// configuration during post handling, not only when the form is rendered.
            /// </summary>
            void ISimplePostListener.ProcessPost(IList<ValidationResults> validationResults, ISimplePostControl postbackTrigger)
            {
                this.EnsureProcessAllValues();
            }
            void ISimpleControl.WriteHtml(SlimHtmlTextWriter writer)
            {
                this.EnsureProcessAllValues();
                this.control.WriteHtml(writer);
            }
            IEnumerable<ISimpleControl> ISimpleControlContainer.GetChildControls()
            {
                // If the built control is itself a container, its children are exposed directly;
                // otherwise the control is the only child.
                return (this.control as ISimpleControlContainer)?.GetChildControls() ?? new[] { this.control };
            }
            IEnumerable<ClientResource> ISimpleClientResourceConsumer.GetClientResources()
            {
                return (this.control as ISimpleClientResourceConsumer)?.GetClientResources() ?? Enumerable.Empty<ClientResource>();
            }
        }
        #endregion
    }
}
