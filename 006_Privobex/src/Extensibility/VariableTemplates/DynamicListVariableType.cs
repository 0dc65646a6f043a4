#nullable enable
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using Privobex.Web.Editors;

namespace Privobex.Extensibility.VariableTemplates;

/// <summary>
/// A list type whose values an extension looks up when the user is prompted.
/// </summary>
[Serializable]
public abstract class DynamicListVariableType : VariableTemplateType
{
    public abstract Task<IEnumerable<string>> EnumerateListValuesAsync(VariableTemplateContext context);
}
