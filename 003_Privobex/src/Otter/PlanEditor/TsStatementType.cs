/*
 * Names the plan editor's statement kinds as string constants. It also decides which statements
 * count as blocks, either from an execution-engine statement's runtime type or from one of these
 * kind names. The two IsBlock overloads cover different vocabularies: the type check lists seven
 * engine statement classes, while the name check accepts four of the constants.
 */
using System;
using Privobex.ExecutionEngine;

namespace Privobex.Otter.PlanEditor
{
    public static class TsStatementType
    {
        public const string ActionStatement = "ActionStatement";
        public const string AssignVariableStatement = "AssignVariableStatement";
        public const string AwaitStatement = "AwaitStatement";
        public const string CallTemplateStatement = "CallTemplateStatement";
        public const string ErrorStatement = "ErrorStatement";
        public const string FailStatement = "FailStatement";
        public const string ConflatedIterationStatement = "ConflatedIterationStatement";
        public const string PredicateStatement = "PredicateStatement";
        public const string ThrowStatement = "ThrowStatement";
        public const string TryStatement = "TryStatement";
        public const string WarnStatement = "WarnStatement";
        public const string NormalStatement = "NormalStatement";
        public const string LogStatement = "LogStatement";
        public const string ConflatedBlockStatement = "ConflatedBlockStatement";
        public const string NamedTemplate = "NamedTemplate";

        /// <summary>
        /// A null statement yields a null type, which matches none of the listed types, so the
        /// result is false.
        /// </summary>
        public static bool IsTsBlock(this Statement statement) => IsBlock(statement?.GetType());
        public static bool IsBlock(Type type)
        {
            // Types are compared for exact equality, so a class derived from one of these
            // statement types is not treated as a block.
            return type == typeof(SetContextStatement)
                || type == typeof(ExecutionDirectiveStatement)
                || type == typeof(AnonymousBlockStatement)
                || type == typeof(PredicateStatement)
                || type == typeof(TryStatement)
                || type == typeof(IterationBlockStatement)
                || type == typeof(ContextIterationStatement);
        }
        public static bool IsBlock(string tsTypeName)
        {
            // This is ordinal string equality, so any other constant, a differently cased name or
            // null returns false.
            return tsTypeName == ConflatedIterationStatement
                || tsTypeName == PredicateStatement
                || tsTypeName == TryStatement
                || tsTypeName == ConflatedBlockStatement;
        }
    }
}
