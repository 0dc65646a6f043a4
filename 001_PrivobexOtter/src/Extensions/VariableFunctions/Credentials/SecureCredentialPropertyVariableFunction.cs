/*
 * Script function that returns one property of a named credential as plain text. The credential is
 * resolved within the project and environment in context. The property is found among the
 * credential type's persistent properties by case-insensitive name. If that property is marked
 * encrypted, the stored credential record must have its function-access indicator set to true, or
 * the call fails. The value is then converted to a string, with secure strings and byte arrays
 * decoded to text.
 */
using System.ComponentModel;
using System.Reflection;
using System.Security;
using Privobex.Data;
using Privobex.Documentation;
using Privobex.ExecutionEngine.Executer;
using Privobex.Extensibility;
using Privobex.Extensibility.Credentials;
using Privobex.Extensibility.VariableFunctions;
using Privobex.Otter.Data;
using Privobex.Serialization;

namespace Privobex.Otter.Extensions.VariableFunctions.Credentials;

[ScriptAlias("SecureCredentialProperty")]
[ScriptAlias("CredentialProperty")]
[ScriptAlias("GetCredentialProperty")]
[Description("the decrypted plain text value of a specified credentials property")]
[Example(
    """
    # HDarsUser is a Username & Password Credentials with 'Allow encrypted properties...' checked

    set $username = $SecureCredentialProperty(HDarsUser, Username);
    set $password = $SecureCredentialProperty(HDarsUser, Password);

    Log-Debug Executing sometool.exe -user $username -pass *****;
    Exec sometool.exe -user $username -pass $password;

    """)]
[Note("This function should not be used when an alternative is available (such as a Credentials property on an operation) since it removes "
    + "the benefits and security provided by Secure Credentials. The primary use case is integrating with third-party tools that only accept "
    + "credentials as text, or for writing out environment-restricted values to configuration files.")
]
public sealed class SecureCredentialPropertyVariableFunction : ScalarVariableFunction
{
    [VariableFunctionParameter(0)]
    [ScriptAlias("credential")]
    [Description("The name of the credential to read.")]
    public string? CredentialName { get; set; }

    [VariableFunctionParameter(1)]
    [ScriptAlias("property")]
    [Description("The name of the credential property to get. If the property is encrypted, the credential itself must be configured to allow the value to be extracted, " +
        "otherwise the function call will fail at run time.")]
    public string? PropertyName { get; set; }

    protected override object? EvaluateScalar(IVariableFunctionContext context)
    {
        // The same context is used to create the credential and, later, to look up its stored
        // record, so both lookups see the same project and environment.
        var resolutionContext = new CredentialResolutionContext(context.ProjectId, context.EnvironmentId);
        var creds = SecureCredentials.TryCreate(this.CredentialName!, resolutionContext);
        if (creds == null)
            throw new ExecutionFailureException($"""Could not find a Secure Credentials named "{this.CredentialName}"; this error may occur if you renamed a credential, or the application or environment in context does not match any existing credentials. To resolve, edit this item, property, or operation's configuration, ensure a valid credential for the application/environment in context is selected, and then save.""");

        // Names are compared ignoring case, so "password" matches a property named "Password". If
        // several properties match, the first one is used.
        var prop = Persistence.GetPersistentProperties(creds.GetType(), true)
            .FirstOrDefault(p => string.Equals(p.Name, this.PropertyName, StringComparison.OrdinalIgnoreCase));
        if (prop == null)
            throw new ExecutionFailureException(true, $"""The specified credential property "{this.PropertyName}" was not found.""");

        // Only properties whose PersistentAttribute is marked Encrypted need the access check. All
        // other values are returned without consulting the stored record.
        if (prop.GetCustomAttribute<PersistentAttribute>()!.Encrypted)
        {
            // The id is found by exact, case-sensitive name among the credentials visible in the
            // context. If no name matches, a null id is passed on, and a null record or a null
            // indicator ends up rejected by the check below.
            var storedCred = DB.Credentials_GetCredential(
                SDK.GetCredentials(resolutionContext)
                    .FirstOrDefault(c => c.Name == this.CredentialName)?.Id
                )?.AllowFunctionAccess_Indicator;

            // Only an indicator of true lets the value through; null and false are both rejected.
            if (storedCred == null || storedCred == false)
            {
                throw new ExecutionFailureException(true, $"""The specified credential property "{this.PropertyName}" is marked as encrypted and the "{this.CredentialName}" credential is not configured to allow access to encrypted values.""");
            }
        }

        return ConvertValue(prop.GetValue(creds));
    }

    private string? ConvertValue(object? value)
    {
        // A SecureString is unprotected and returned as an ordinary string.
        if (value is SecureString secureString) return AH.Unprotect(secureString);
        if (value is byte[] bytes)
        {
            var s = PrivobexLib.UTF8Encoding.GetString(bytes);
            // The array the property returned is zeroed once the string has been decoded from it.
            Array.Clear(bytes);
            return s;
        }

        // Any other value uses its ToString, and a null value stays null.
        return value?.ToString();
    }
}
