using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Globalization;
using System.Linq;
using System.Reflection;
using System.Security;
using System.Web;
using System.Web.UI;
using Privobex.Extensibility.Credentials;
using Privobex.Serialization;
using Privobex.Web.Controls;

namespace Privobex.Web.Editors;

/// <summary>
/// A form for the persistent properties of an extension type: one field per property, whose
/// values are copied from an instance (BindToInstance) and back to one (WriteToInstance).
/// </summary>
public sealed class ExtensionEditor
{
    private readonly List<PropertyField> fields;

    internal ExtensionEditor(Type extensionType)
    {
        ArgumentNullException.ThrowIfNull(extensionType);

        this.ExtensionType = extensionType;
        // Keeps public instance properties that can be read and written and are marked Persistent;
        // an inherited mark counts. Browsable(false) hides a property, and a property without a
        // Browsable attribute stays.
        this.fields = extensionType.GetProperties(BindingFlags.Public | BindingFlags.Instance)
            .Where(p => p.CanRead && p.CanWrite && p.IsDefined(typeof(PersistentAttribute), true))
            .Where(p => p.GetCustomAttribute<BrowsableAttribute>()?.Browsable != false)
            .Select(p => new PropertyField(p))
            .ToList();
        // The fields are children of the container, which writes them in the order they were
        // found.
        this.EditorControl = new EditorContainer(this.fields);
    }

    public Type ExtensionType { get; }
    public ISimpleControl EditorControl { get; }
    public CredentialResolutionContext EditorContext { get; set; } = CredentialResolutionContext.None;
    public int? EnvironmentId { get; init; }
    public Func<string> GetCredentialName { get; init; }

    public void BindToInstance(object instance)
    {
        foreach (var field in this.fields)
            field.Bind(instance);
    }
    /// <summary>
    /// Fields are written in order. A value that fails to convert stops the loop, and the
    /// properties before it stay set.
    /// </summary>
    public void WriteToInstance(object instance)
    {
        foreach (var field in this.fields)
            field.Write(instance);
    }

    private sealed class EditorContainer : Control, ISimpleControl
    {
        public EditorContainer(IEnumerable<PropertyField> fields)
        {
            foreach (var field in fields)
                this.Controls.Add(field);
        }

        public void WriteHtml(SlimHtmlTextWriter writer)
        {
            // A type with no editable properties gets a fixed message instead of an empty form.
            if (!this.HasControls())
            {
                writer.Write("<div class=\"form-field\">There are no editable options.</div>");
                return;
            }

            // The explicit cast throws if any child other than a PropertyField is added.
            foreach (PropertyField field in this.Controls)
                field.WriteHtml(writer);
        }
    }

    /// <summary>
    /// The label and input of one property: a check box for Boolean values, a list for enums, a
    /// password box for secure strings and passwords, a text area for multi-line text, and a text
    /// box otherwise.
    /// </summary>
    private sealed class PropertyField : Control, ISimplePostControl
    {
        private readonly PropertyInfo property;
        private string value;

        public PropertyField(PropertyInfo property) => this.property = property;

        /// <summary>
        /// Used as the input's id and name and as the label's target.
        /// </summary>
        public string Key { get; set; }

        private Type ValueType => Nullable.GetUnderlyingType(this.property.PropertyType) ?? this.property.PropertyType;
        /// <summary>
        /// A FieldEditMode attribute wins; otherwise SecureString values get a password box.
        /// </summary>
        private FieldEditMode EditMode => this.property.GetCustomAttribute<FieldEditModeAttribute>()?.EditMode
            ?? (this.ValueType == typeof(SecureString) ? FieldEditMode.Password : FieldEditMode.None);

        public void Bind(object instance)
        {
            var current = this.property.GetValue(instance);
            // Secure strings are never copied out for display. False becomes null like a missing
            // value, so the check box shows unchecked.
            this.value = current switch
            {
                null => null,
                SecureString => null,
                bool b => b ? "true" : null,
                _ => TypeDescriptor.GetConverter(this.ValueType).ConvertToInvariantString(current)
            };
        }

        public void Write(object instance)
        {
            var type = this.ValueType;
            object converted;
            if (type == typeof(bool))
            {
                // An unchecked box posts nothing, so anything other than "true" means false.
                converted = this.value == "true";
            }
            else if (string.IsNullOrEmpty(this.value))
            {
                // An empty password keeps the stored secret instead of clearing it.
                if (type == typeof(SecureString) && this.property.GetValue(instance) != null)
                    return;
                // Empty input gives the default for plain value types (0 for int, false for bool)
                // and null for nullable and reference types.
                converted = type.IsValueType && Nullable.GetUnderlyingType(this.property.PropertyType) == null ? Activator.CreateInstance(type) : null;
            }
            else if (type == typeof(SecureString))
            {
                var secure = new SecureString();
                foreach (var c in this.value)
                    secure.AppendChar(c);
                // The secure string is made read-only before it is stored on the instance.
                secure.MakeReadOnly();
                converted = secure;
            }
            else
            {
                try
                {
                    // Invariant culture matches Bind, so 1.5 reads the same whatever the server's
                    // culture.
                    converted = TypeDescriptor.GetConverter(type).ConvertFromString(null, CultureInfo.InvariantCulture, this.value);
                }
                catch (Exception ex)
                {
                    // A bad value becomes a 400 response that names the field's label.
                    throw new HttpException(400, $"Invalid value for {this.GetLabel()}: {ex.Message}", ex);
                }
            }

            this.property.SetValue(instance, converted);
        }

        public void SetValue(string value) => this.value = value;
        public void ProcessValidPost()
        {
        }

        public void WriteHtml(SlimHtmlTextWriter writer)
        {
            writer.WriteStartTag("div");
            writer.WriteClassAttribute("form-field");

            writer.WriteStartTag("label");
            writer.WriteAttribute("for", this.Key);
            writer.WriteEncodedText(this.GetLabel() + ":");
            writer.WriteEndTag();

            var type = this.ValueType;
            if (type == typeof(bool))
            {
                writer.WriteStartTag("input");
                writer.WriteAttribute("type", "checkbox");
                // The box posts "true" only when checked, which is what Write tests for.
                writer.WriteAttribute("value", "true");
                this.WriteNameAttributes(writer);
                if (this.value == "true")
                    writer.WriteAttribute("checked", "checked");
                writer.WriteEndTag();
            }
            else if (type.IsEnum)
            {
                writer.WriteStartTag("select");
                this.WriteNameAttributes(writer);
                foreach (var name in Enum.GetNames(type))
                {
                    writer.WriteStartTag("option");
                    writer.WriteAttribute("value", name);
                    // Case is ignored, so a stored value that differs only in case still selects
                    // its name.
                    if (string.Equals(name, this.value, StringComparison.OrdinalIgnoreCase))
                        writer.WriteAttribute("selected", "selected");
                    writer.WriteEncodedText(name);
                    writer.WriteEndTag();
                }
                writer.WriteEndTag();
            }
            else if (this.EditMode == FieldEditMode.Multiline)
            {
                writer.WriteStartTag("textarea");
                this.WriteNameAttributes(writer);
                writer.WriteAttribute("rows", "4");
                writer.WriteEncodedText(this.value);
                writer.WriteEndTag();
            }
            else
            {
                writer.WriteStartTag("input");
                writer.WriteAttribute("type", this.EditMode == FieldEditMode.Password ? "password" : "text");
                this.WriteNameAttributes(writer);
                // A password box is never filled, so posting it empty keeps the stored secret.
                if (this.EditMode != FieldEditMode.Password)
                    writer.WriteAttribute("value", this.value);
                writer.WriteEndTag();
            }

            var description = this.property.GetCustomAttribute<DescriptionAttribute>()?.Description;
            if (!string.IsNullOrEmpty(description))
            {
                writer.WriteStartTag("div");
                writer.WriteClassAttribute("help-text");
                writer.WriteEncodedText(description);
                writer.WriteEndTag();
            }

            writer.WriteEndTag();
        }

        private void WriteNameAttributes(SlimHtmlTextWriter writer)
        {
            // The id matches the label's for attribute; the name is the posted key.
            writer.WriteAttribute("id", this.Key);
            writer.WriteAttribute("name", this.Key);
        }

        /// <summary>
        /// Uses DisplayName when present, and the property name otherwise.
        /// </summary>
        private string GetLabel() => this.property.GetCustomAttribute<DisplayNameAttribute>()?.DisplayName ?? this.property.Name;
    }
}
