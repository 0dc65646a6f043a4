#nullable enable
using System;
using System.ComponentModel;
using System.Linq;
using System.Reflection;
using System.Threading.Tasks;
using Privobex.Diagnostics;
using Privobex.Documentation;
using Privobex.ExecutionEngine;

namespace Privobex.Extensibility.Operations;

/// <summary>
/// Base of all operations. Messages the operation logs are raised through <see cref="MessageLogged"/>.
/// </summary>
public abstract class Operation : ILogSink
{
    public event EventHandler<LogMessageEventArgs>? MessageLogged;

    /// <summary>
    /// A completed task, for operations that finish synchronously.
    /// </summary>
    protected static Task Complete => Task.CompletedTask;

    /// <summary>
    /// Describes the operation of <paramref name="operationType"/> as <paramref name="statement"/> configures it.
    /// </summary>
    /// <param name="editorContext">What the description is shown in (an editor), available to the operation as <see cref="IComponentConfiguration.EditorContext"/>.</param>
    public static ExtendedRichDescription GetDescription(Type operationType, ActionStatement statement, object? editorContext = null)
    {
        ArgumentNullException.ThrowIfNull(statement);
        return GetDescription(operationType, new StatementConfiguration(operationType, statement, editorContext));
    }
    public static ExtendedRichDescription GetDescription(Type operationType, IOperationConfiguration config)
    {
        ArgumentNullException.ThrowIfNull(operationType);
        ArgumentNullException.ThrowIfNull(config);

        if (!typeof(Operation).IsAssignableFrom(operationType) || operationType.IsAbstract)
            throw new ArgumentException($"{operationType.FullName} is not an operation.", nameof(operationType));

        try
        {
            var operation = (Operation)Activator.CreateInstance(operationType)!;
            var description = operation.GetDescription(config);
            if (description != null)
                return description;
        }
        catch
        {
        }

        var name = operationType.GetCustomAttribute<DisplayNameAttribute>()?.DisplayName
            ?? ScriptAliasAttribute.GetPreferredScriptAlias(operationType)?.Alias
            ?? operationType.Name;
        return new ExtendedRichDescription(new RichDescription(name));
    }

    public virtual OperationProgress? GetProgress() => null;

    protected abstract ExtendedRichDescription GetDescription(IOperationConfiguration config);

    void ILogSink.Log(IMessage message)
    {
        var handler = this.MessageLogged;
        if (handler != null)
            handler(this, message as LogMessageEventArgs ?? new LogMessageEventArgs(message.Level, message.Message, message.Category, message.Details, message.ContextData));
    }

    /// <summary>
    /// The configuration type of an <see cref="EnsureOperation{TConfiguration}"/>, whose properties take the statement's
    /// arguments that the operation itself has no property for.
    /// </summary>
    internal static Type? TemplateType(Type operationType)
    {
        for (var t = operationType; t != null; t = t.BaseType)
        {
            if (t.IsGenericType && t.GetGenericTypeDefinition() == typeof(EnsureOperation<>))
                return t.GetGenericArguments()[0];
        }

        return null;
    }

    /// <summary>
    /// The arguments of a statement, read by property: named by a script alias, or else the first positional argument for the
    /// class's default property.
    /// </summary>
    private sealed class StatementConfiguration(Type operationType, ActionStatement statement, object? editorContext) : IOperationConfiguration
    {
        public object EditorContext => editorContext ?? statement;

        public ComponentConfigurationValue this[string propertyName]
        {
            get
            {
                var type = operationType;
                var property = type.GetProperty(propertyName);
                if (property == null && TemplateType(operationType) is Type templateType)
                {
                    type = templateType;
                    property = type.GetProperty(propertyName);
                }
                if (property == null)
                    return default;

                foreach (var alias in property.GetCustomAttributes<ScriptAliasAttribute>())
                {
                    var match = statement.Arguments.FirstOrDefault(a => string.Equals(a.Key, alias.Alias, StringComparison.OrdinalIgnoreCase));
                    if (match.Key != null)
                        return new ComponentConfigurationValue(match.Value);
                }

                var defaultProperty = type.GetCustomAttribute<DefaultPropertyAttribute>()?.Name;
                if (string.Equals(defaultProperty, propertyName, StringComparison.Ordinal) && statement.PositionalArguments.Count > 0)
                    return new ComponentConfigurationValue(statement.PositionalArguments[0]);

                return default;
            }
        }
    }
}
