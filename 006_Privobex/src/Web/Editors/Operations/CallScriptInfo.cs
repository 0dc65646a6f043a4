using System.Collections.Generic;

namespace Privobex.Web.Editors.Operations;

public sealed class CallScriptInfo
{
    public CallScriptInfo(string name, IEnumerable<CallScriptArgument> parameters)
    {
        this.Name = name;
        // Stored as given and not copied, so a lazy sequence is enumerated again on each read.
        this.Parameters = parameters;
    }

    public string Name { get; }
    public IEnumerable<CallScriptArgument> Parameters { get; }
}
