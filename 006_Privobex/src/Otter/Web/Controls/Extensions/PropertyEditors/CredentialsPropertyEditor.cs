/*
 * Edits an IHasCredentials CredentialName property with a drop-down list of stored credentials.
 * The list holds a "Select..." entry, then the name of each credential whose legacy type name
 * matches the declaring type's credential type. That match is case-insensitive and uses the type's
 * script alias, or its name when there is no alias. An empty selection leaves the property
 * unchanged and is left out of the shared configuration.
 */
using Privobex.Extensibility;
using Privobex.Extensibility.Credentials;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using Privobex.Otter.Data;
using Privobex.Otter.Extensibility;
using Privobex.Web.Controls;

namespace Privobex.Otter.Web.Controls.Extensions.PropertyEditors
{
    internal sealed class CredentialsPropertyEditor : PropertyEditor
    {
        private CredentialsPicker EditorControl => (CredentialsPicker)base.EditorControl;

        public CredentialsPropertyEditor(PropertyInfo property)
            : base(property, new CredentialsPicker(property))
        {
        }

        protected internal override void BindToControl(object instance)
        {
            // A null property value gives a null selection.
            this.EditorControl.SelectedValue = this.Property.GetValue(instance)?.ToString();
        }
        protected internal override void WriteToInstance(object instance)
        {
            // The "Select..." entry has an empty value, so choosing it keeps whatever credential
            // name the instance already had.
            if (!string.IsNullOrEmpty(this.EditorControl.SelectedValue))
                this.Property.SetValue(instance, this.EditorControl.SelectedValue);
        }
        protected internal override string GetRawValue()
        {
            // An empty selection becomes null, so no CredentialName key is added to the
            // configuration snapshot.
            if (!string.IsNullOrEmpty(this.EditorControl.SelectedValue))
                return this.EditorControl.SelectedValue;
            else
                return null;
        }

        private sealed class CredentialsPicker : SelectList
        {
            private string credentialTypeName;

            public CredentialsPicker(PropertyInfo property)
            {
                if (property == null)
                    throw new ArgumentNullException(nameof(property));

                // Takes the first generic argument of the IHasCredentials<> interface found among
                // the declaring type's ancestors. For example, a declaring type implementing
                // IHasCredentials<FooCredentials> gives FooCredentials.
                var credType = property
                    .DeclaringType
                    .GetGenericArgumentsFromAncestor(typeof(IHasCredentials<>))
                    .FirstOrDefault();

                // Credentials are matched on this name, so a ScriptAliasAttribute changes which
                // stored credentials are listed.
                this.credentialTypeName = credType.GetCustomAttribute<ScriptAliasAttribute>()?.Alias ?? credType.Name;

                // The picker posts back on change only when the property carries
                // TriggerPostBackOnChangeAttribute.
                this.AutoPostBack = property.GetCustomAttribute<TriggerPostBackOnChangeAttribute>() != null;
            }

            protected override void Initialize()
            {
                base.Initialize();

                // The placeholder entry uses an empty string as its value; WriteToInstance and
                // GetRawValue treat that value as "nothing chosen".
                this.Items.Add(new SelectListItem("Select...", "", true));
                // The list shows credential names and also uses them as the option values, so the
                // property receives the credential's name.
                this.Items.AddRange(
                    from c in DB.Credentials_GetCredentials()
                    where string.Equals(c.LegacyResourceCredentialType_Name, this.credentialTypeName, StringComparison.OrdinalIgnoreCase)
                    select new SelectListItem(c.Credential_Name, c.Credential_Name)
                );
            }
        }
    }
}
