/*
 * Statement type names for the plan editor, kept as sixteen string constants whose values equal
 * their own names, ranging from action and variable assignment statements through try, throw, warn
 * and log.
 */
namespace Privobex.Otter.WebApplication.Pages.Plans.Editor
{
    public static class TsStatementType
    {
        /// <summary>
        /// Because each value equals its name, a statement type string can be compared directly
        /// against these constants.
        /// </summary>
        public const string ActionStatement = "ActionStatement";
        public const string AnonymousBlockStatement = "AnonymousBlockStatement";
        public const string AssignVariableStatement = "AssignVariableStatement";
        public const string AwaitStatement = "AwaitStatement";
        public const string CallTemplateStatement = "CallTemplateStatement";
        public const string ContextIterationStatement = "ContextIterationStatement";
        public const string ErrorStatement = "ErrorStatement";
        public const string ExecutionDirectiveStatement = "ExecutionDirectiveStatement";
        public const string FailStatement = "FailStatement";
        public const string IterationBlockStatement = "IterationBlockStatement";
        public const string PredicateStatement = "PredicateStatement";
        public const string SetContextStatement = "SetContextStatement";
        public const string ThrowStatement = "ThrowStatement";
        public const string TryStatement = "TryStatement";
        public const string WarnStatement = "WarnStatement";
        public const string LogStatement = "LogStatement";

        /// <summary>
        /// Lists the constant names again, in the same order, as members of a private enum.
        /// </summary>
        private enum TsStatementTypeEnum
        {
            ActionStatement,
            AnonymousBlockStatement,
            AssignVariableStatement,
            AwaitStatement,
            CallTemplateStatement,
            ContextIterationStatement,
            ErrorStatement,
            ExecutionDirectiveStatement,
            FailStatement,
            IterationBlockStatement,
            PredicateStatement,
            SetContextStatement,
            ThrowStatement,
            TryStatement,
            WarnStatement,
        }
    }
}
