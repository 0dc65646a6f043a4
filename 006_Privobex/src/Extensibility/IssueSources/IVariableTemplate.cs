#nullable enable
using System.Collections.Generic;
using Privobex.Extensibility.VariableTemplates;

namespace Privobex.Extensibility.IssueSources;

/// <summary>
/// A variable a user is prompted for, and how its value is entered.
/// </summary>
public interface IVariableTemplate
{
    string Name { get; }
    string? Description { get; }
    string? InitialValue { get; }
    bool Required { get; }
    bool Sensitive { get; }
    /// <summary>
    /// The value of a checked checkbox (otherwise "true").
    /// </summary>
    string? ValueWhenChecked { get; }
    VariableTemplateType Type { get; }
    IReadOnlyList<string> ListValues { get; }
    bool ListMultiple { get; }
    bool ListRestrict { get; }
}
