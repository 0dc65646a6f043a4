using System;

namespace Privobex.Web.Editors;

public static class SecureResourceEditor
{
    /// <summary>
    /// The editor of a secure resource type; getCredentialName reads the credential chosen for
    /// the resource on the same form.
    /// </summary>
    public static ExtensionEditor GetEditor(Type type, Func<string> getCredentialName) => new(type) { GetCredentialName = getCredentialName };
}
