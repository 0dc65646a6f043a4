/*
 * Script function that returns one property of a named secure resource as text. The resource is
 * resolved by name within the project in context. An optional resource type can be given to narrow
 * the lookup. The property is found among the resource type's persistent properties by
 * case-insensitive name. No access indicator is checked, and the value is turned into text only
 * through ToString.
 */
using System.ComponentModel;
using System.Security;
using Privobex.Documentation;
using Privobex.ExecutionEngine.Executer;
using Privobex.Extensibility;
using Privobex.Extensibility.SecureResources;
using Privobex.Extensibility.VariableFunctions;
using Privobex.Serialization;

namespace Privobex.Otter.Extensions.VariableFunctions.Credentials;

[ScriptAlias("SecureResourceProperty")]
[Description("the value of a specified secure resource property")]
[Example(
    """
    # InternalProGet is a ProGet Secure Resource

    set $host = $CredentialProperty(InternalProGet, ServerUrl);

    exec sometool.exe --host $host;
    """)]
[Note("This function should not be used when an alternative is available (such as a Resource property on an operation) since it removes "
    + "the convenience of Secure Resources. The primary use case is integrating with third-party tools that only accept resources "
    + "information as text, or for writing out values to configuration files.")
]
public sealed class SecureResourcePropertyVariableFunction : ScalarVariableFunction
{
    [VariableFunctionParameter(0)]
    [ScriptAlias("resource")]
    [Description("The name of the resource to read.")]
    public string? Resourcename { get; set; }

    [VariableFunctionParameter(1)]
    [ScriptAlias("property")]
    [Description("The name of the resource property to get.")]
    public string? PropertyName { get; set; }

    /// <summary>
    /// When the script omits this third argument, ResourceType stays null.
    /// </summary>
    [VariableFunctionParameter(2, Optional = true)]
    [ScriptAlias("type")]
    [Description("The type of the resource property to get.")]
    public SecureResourceType? ResourceType { get; set; }

    protected override object? EvaluateScalar(IVariableFunctionContext context)
    {
        // Only the project id goes into the context; the environment in context plays no part in
        // resolving resources.
        var resolutionContext = new ResourceResolutionContext(context.ProjectId);
        // When no type was given, GetValueOrDefault passes the enum's default value to TryCreate.
        var resource = SecureResource.TryCreate(this.ResourceType.GetValueOrDefault(), this.Resourcename!, resolutionContext);
        if (resource == null)
            throw new ExecutionFailureException($"""Could not find a Secure Resource named "{this.Resourcename}"; this error may occur if you renamed a resource, or the application in context does not match any existing resources. To resolve, edit this item, property, or operation's configuration, ensure a valid credential for the application in context is selected, and then save.""");

        // As with credentials, matching ignores case, and the first matching property wins.
        var prop = Persistence.GetPersistentProperties(resource.GetType(), true)
            .FirstOrDefault(p => string.Equals(p.Name, this.PropertyName, StringComparison.OrdinalIgnoreCase));
        if (prop == null)
            throw new ExecutionFailureException(true, $"""The specified resource property "{this.PropertyName}" was not found.""");

        // A property holding null yields null; any other value is returned through its ToString.
        return prop.GetValue(resource)?.ToString();
    }
}
