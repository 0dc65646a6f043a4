using Privobex.Otter.WebApplication;

namespace Privobex.Otter.WebApplication.Pages.OtterScriptEditor
{
    /// <summary>
    /// Contains const string values that define the allowed types of OtterScript Statements that are supported by
    /// the OtterScript Visual Editor (OSVE)
    /// </summary>
    /// <remarks>
    /// The underlying string values form part of the public API contract and must remain stable.
    /// Adding new statement types should add a new entry as one of the const <see langword="string"/>s.
    /// NEVER remove statement types, in order to avoid unwanted errors, instead keep old ones unused
    /// while adding a suffix to the name e.g. NormalStatement_moved</remarks>
    public static class OsveStatementType
    {
        /// <summary>
        /// Each value is its own name; renaming a constant would change the stored string and break
        /// saved scripts.
        /// </summary>
        public const string ActionStatement = nameof(ActionStatement);
        public const string AssignVariableStatement = nameof(AssignVariableStatement);
        public const string AwaitStatement = nameof(AwaitStatement);
        public const string CallTemplateStatement = nameof(CallTemplateStatement);
        public const string ErrorStatement = nameof(ErrorStatement);
        public const string FailStatement = nameof(FailStatement);
        public const string ThrowStatement = nameof(ThrowStatement);
        public const string WarnStatement = nameof(WarnStatement);
        public const string NormalStatement = nameof(NormalStatement);
        public const string LogStatement = nameof(LogStatement);
        public const string BreakStatement = nameof(BreakStatement);
        public const string ContinueStatement = nameof(ContinueStatement);
        public const string ReturnStatement = nameof(ReturnStatement);
        /// <summary>
        /// NamedTemplate and the Block entries describe containers that hold further statements.
        /// </summary>
        public const string NamedTemplate = nameof(NamedTemplate);
        public const string GeneralBlock = nameof(GeneralBlock);
        public const string TryCatchBlock = nameof(TryCatchBlock);
        public const string ForEachBlock = nameof(ForEachBlock);
        public const string IfElseBlock = nameof(IfElseBlock);
        
    }
}
