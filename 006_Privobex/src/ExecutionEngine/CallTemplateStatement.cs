#nullable enable
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;

namespace Privobex.ExecutionEngine;

/// <summary>
/// A call of a named template: call Namespace::Name (Arg: value, Output =&gt; $variable);
/// </summary>
public sealed class CallTemplateStatement : Statement
{
    public CallTemplateStatement(QualifiedName templateName, IEnumerable<KeyValuePair<string, string>>? arguments, IEnumerable<KeyValuePair<string, RuntimeVariableName>>? outArguments = null)
    {
        this.QualifiedTemplateName = templateName ?? throw new ArgumentNullException(nameof(templateName));
        // Uses the same maps as ActionStatement: keys ignore case and later duplicates win.
        this.Arguments = ActionStatement.ToMap(arguments);
        this.OutArguments = ActionStatement.ToMap(outArguments);
    }
    /// <summary>
    /// The name is parsed by QualifiedName.Parse. A name without a namespace is looked up first in
    /// enclosing blocks, then through the host.
    /// </summary>
    public CallTemplateStatement(string templateName, IEnumerable<KeyValuePair<string, string>>? arguments, IEnumerable<KeyValuePair<string, RuntimeVariableName>>? outArguments = null)
        : this(QualifiedName.Parse(templateName), arguments, outArguments)
    {
    }

    public QualifiedName QualifiedTemplateName { get; }
    public string TemplateName => this.QualifiedTemplateName.FullName;
    public ReadOnlyDictionary<string, string> Arguments { get; }
    public ReadOnlyDictionary<string, RuntimeVariableName> OutArguments { get; }

    /// <summary>
    /// Written like an action call, with "call " before the template name.
    /// </summary>
    private protected override void WriteStatement(ScriptWriter writer) => ActionStatement.WriteCall(writer, "call " + this.TemplateName, this.Arguments, this.OutArguments);
}
